/*
 * Serves the current user's cached client settings as JSON, looked up by the user id in the
 * request store, with the cache entry's ETag used for conditional GETs: a client whose
 * If-None-Match equals that tag gets a 304 with no body.
 */
using System.Collections.Generic;
using Autofac;
using Oblatix.ManicTime.Server.ClientSettings;
using Oblatix.ManicTime.Server.Handlers.Api;
using Oblatix.ManicTime.Server.Host;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Shared.Databases.Timelines;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

[Route("api/clientsettings")]
[Authorize]
public class V3ClientSettingsController : Controller
{
    private readonly IUris _uris;
    private readonly ClientSettingsCache _clientSettingsCache;
    private readonly RequestStore _requestStore;

    public V3ClientSettingsController(IUris uris, ClientSettingsCache clientSettingsCache, RequestStore requestStore)
    {
        _uris = uris;
        _clientSettingsCache = clientSettingsCache;
        _requestStore = requestStore;
    }
        
    [HttpGet]
    [ApiVersion(MajorVersions.Version3)]
    public object Get()
    {
        var cachedClientSettings = _clientSettingsCache.Get(_requestStore.User.UserId);
        // The header is set before the comparison, so the 304 and the full response both carry the
        // current ETag.
        HttpContext.Response.Headers[HeaderNames.ETag] = cachedClientSettings.Etag;

        // A request with no If-None-Match header, or with a stale tag, falls through and gets the
        // full settings body.
        if (HttpContext.Request.Headers[HeaderNames.IfNoneMatch] == cachedClientSettings.Etag)
        {
            return new StatusCodeResult(304);
        }

        // Date-like strings are not turned into dates, null members are written out rather than
        // dropped, and entity values go through EntityValuesConverter.
        var serializerSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Include,
            Converters = new List<JsonConverter>
            {
                new EntityValuesConverter()
            }
        };
            
        return Json(V3ClientSettingsResource.Create(_uris, cachedClientSettings.Content), serializerSettings);
    }
}
