/*
 * Serves the web UI's tag combination list under ui-api/tags through TagCombinationListService.
 * The actions read the current list, read the editable source settings, and post changes. Each GET
 * asserts EditTagCombinationLists through the authorizer before touching the service, while the
 * POST first returns early when ModifyNotAllowed is authorized. Posting selects a File, Service or
 * Manual source, and only Manual saves a parsed list.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.TagCombinationLists;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using static Oblatix.ManicTime.Shared.Tags.TagsParser;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Handlers.WebSite;

[Route("ui-api/tags")]
public class TagsController : Controller
{
    private readonly TagCombinationListService _tagCombinationListService;
    private readonly IAuthorizer _authorizer;
    private readonly IUris _uris;
    private readonly IAuthorizationService _authorizationService;
    private readonly IObservable<TagCombinationListFileUpdateCheckComplete> _tagCombinationListFileUpdateCheckCompleteObservable;

    public TagsController(
        TagCombinationListService tagCombinationListService,
        IAuthorizer authorizer,
        IUris uris,
        IAuthorizationService authorizationService,
        IObservable<TagCombinationListFileUpdateCheckComplete> tagCombinationListFileUpdateCheckCompleteObservable)
    {
        _tagCombinationListService = tagCombinationListService;
        _authorizer = authorizer;
        _uris = uris;
        _authorizationService = authorizationService;
        _tagCombinationListFileUpdateCheckCompleteObservable = tagCombinationListFileUpdateCheckCompleteObservable;
    }

    [Authorize]
    [HttpGet]
    [Route("")]
    public async Task<object> Get(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, cancellationToken);
        var document = await _tagCombinationListService.GetAsync(cancellationToken);

        var result = new TagsHandler_Tags();
        // With no stored document the result keeps its defaults: AreTagsDefined false, LastUpdate
        // DateTime.MinValue and ManualTags null.
        if (document != null)
        {
            result.ManualTags = document.TagCombinations;
            // The stored UTC time is shifted into the server machine's local time zone.
            result.LastUpdate = document.UpdatedUtcTime.ToLocalTime();
            // AreTagsDefined is true only when at least one combination exists.
            result.AreTagsDefined = result.ManualTags.Any();
        }

        return result;
    }

    [Authorize]
    [HttpGet]
    [Route("editTags")]
    public async Task<object> EditTags(CancellationToken cancellationToken)
    {
        await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, cancellationToken);

        var sourceSettings = await _tagCombinationListService.GetSourceSettingsAsync(cancellationToken);
        var result = new TagsHandler_EditTags
        {
            SourceType = sourceSettings.SourceType,
            FileLocation = sourceSettings.SourceFilePath,
            TagCombinationListUrl = _uris.TagCombinationList()
        };

        // ManualTags is filled only for a Manual source; File and Service sources leave it null
        // and rely on SourceType and FileLocation.
        if (sourceSettings.SourceType == TagCombinationListSourceType.Manual)
        {
            var document = await _tagCombinationListService.GetAsync(cancellationToken);
            if (document == null)
            {
                result.ManualTags = new string[0];
            }
            else
            {
                // Prefers UnparsedTagCombinations when present, otherwise falls back to the parsed
                // TagCombinations.
                result.ManualTags = document.UnparsedTagCombinations ?? document.TagCombinations;
            }
        }

        return result;
    }

    [Authorize]
    [HttpPost]
    [Route("editTags")]
    public async Task EditTags(
        string inputType,
        string fileLocation,
        string manualTags)
    {
        // If the ModifyNotAllowed operation is authorized, the request ends silently, saving
        // nothing and reporting no error.
        var isCloud = await _authorizer.IsAuthorizedAsync(Operation.ModifyNotAllowed, CancellationToken.None);
        if (isCloud)
        {
            return;
        }

        await _authorizer.AssertAuthorizationAsync(Operation.EditTagCombinationLists, CancellationToken.None);

        // A null or unrecognized inputType falls back to Manual; Enum.TryParse here is
        // case-sensitive, so "File" selects File but "file" becomes Manual.
        if (!Enum.TryParse(inputType, out TagCombinationListSourceType sourceType))
        {
            sourceType = TagCombinationListSourceType.Manual;
        }

        // Any non-Manual source also needs the IsNotCloud policy to succeed for the current user,
        // otherwise the request throws.
        if (sourceType != TagCombinationListSourceType.Manual && !(await _authorizationService.AuthorizeAsync(User, "IsNotCloud")).Succeeded)
        {
            throw new InvalidOperationException("Only manual tag type is supported.");
        }

        if (sourceType == TagCombinationListSourceType.File)
        {
            // The event starts unset and is signaled from the observable callback when a file
            // update check completes.
            using var fileUpdateCheckWaiter = new ManualResetEvent(initialState: false);
            // Subscribing before SetSourceSettingsAsync means a check that completes during that
            // call still signals the event; disposing the subscription stops listening once the
            // wait is over.
            using (_tagCombinationListFileUpdateCheckCompleteObservable.SafeSubscribe(_ => fileUpdateCheckWaiter.SafeSet()))
            {
                await _tagCombinationListService.SetSourceSettingsAsync(TagCombinationListSourceSettings.File(fileLocation), CancellationToken.None);

                // It could take a while for file update check to find file change and call this event again.
                await fileUpdateCheckWaiter.WaitOneAsync(TimeSpan.FromSeconds(3), CancellationToken.None);
            }
        }
        else if (sourceType == TagCombinationListSourceType.Service)
        {
            // Switching to Service only changes the source setting; no list is saved here.
            await _tagCombinationListService.SetSourceSettingsAsync(TagCombinationListSourceSettings.Service, CancellationToken.None);
        }
        else
        {
            // The source is set to Manual before the list parsed from the posted manualTags text
            // is saved.
            await _tagCombinationListService.SetSourceSettingsAsync(TagCombinationListSourceSettings.Manual, CancellationToken.None);
            await _tagCombinationListService.SaveAsync(LineParser.ParseTagCombinationLists(manualTags), CancellationToken.None);
        }
    }
}
