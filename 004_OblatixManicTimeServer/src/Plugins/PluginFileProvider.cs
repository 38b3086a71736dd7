/*
 * Maps static requests of the form /{pluginId}/{path} onto each enabled plugin's wwwroot folder.
 * GetFileInfo returns the requested file when it exists. Otherwise it falls back to the plugin's
 * index.html, wrapped so that its base href uses the request's path base plus the plugin id.
 * Per-plugin providers and wrapped index files are cached across requests.
 */
using Oblatix.ManicTime.Shared;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;

namespace Oblatix.ManicTime.Server.Plugins;

public class PluginFileProvider : IFileProvider, IDisposable
{
    /// <summary>
    /// Holds one provider per plugin id, matched case-insensitively and kept until Dispose.
    /// </summary>
    private readonly ConcurrentDictionary<string, PhysicalFileProvider> _fileProviders = new ConcurrentDictionary<string, PhysicalFileProvider>(StringComparer.OrdinalIgnoreCase);
    private readonly PluginStaticFileRootProvider _rootProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    /// <summary>
    /// Rewritten index files, keyed by upper-cased path base. An entry is reused only while the
    /// underlying file's length and timestamp are unchanged.
    /// </summary>
    private readonly LruCache<string, IndexFileInfo> _indexFileInfoCache = new LruCache<string, IndexFileInfo>(1000);

    public PluginFileProvider(
        PluginStaticFileRootProvider rootProvider,
        IHttpContextAccessor httpContextAccessor)
    {
        _rootProvider = rootProvider;
        _httpContextAccessor = httpContextAccessor;
    }

    public IDirectoryContents GetDirectoryContents(string subpath)
    {
        throw new NotSupportedException();
    }

    public IFileInfo GetFileInfo(string subpath)
    {
        var (pluginId, fileProvider, pathInPlugin) = GetOrCreateFileProvider(subpath);
        if (fileProvider == null)
        {
            return new NotFoundFileInfo(subpath);
        }

        // An empty in-plugin path, as for "/plug" or "/plug/", goes straight to index.html.
        if (pathInPlugin != string.Empty)
        {
            var fileInfo = fileProvider.GetFileInfo(pathInPlugin);
            if (fileInfo.Exists)
            {
                return fileInfo;
            }
        }

        // Any missing file falls back to index.html, so client-side routes inside the plugin still
        // load the page.
        var originalFileInfo = fileProvider.GetFileInfo("index.html");
        return originalFileInfo.Exists ? GetOrCreateIndexFileInfo(originalFileInfo, pluginId) : originalFileInfo;
    }

    public IChangeToken Watch(string filter)
    {
        throw new NotSupportedException();
    }

    private (string pluginId, PhysicalFileProvider provider, string pathInPlugin) GetOrCreateFileProvider(string subpath)
    {
        var splitSubpath = subpath.Split('/');
        // Example: "/plug/js/app.js" splits to ["", "plug", "js", "app.js"]. A subpath of "" or
        // "/" yields no plugin id and so returns not found.
        if (splitSubpath.Length == 1 || splitSubpath[1] == string.Empty)
        {
            return (null, null, null);
        }

        var pluginId = splitSubpath[1];
        if (!_fileProviders.TryGetValue(pluginId, out var fileProvider))
        {
            var pluginRootPath = _rootProvider.GetRoot(pluginId);
            if (!Directory.Exists(pluginRootPath))
            {
                return (null, null, null);
            }

            fileProvider = _fileProviders.GetOrAdd(pluginId, _ => new PhysicalFileProvider(pluginRootPath));
        }
        return (pluginId, fileProvider, string.Join('/', splitSubpath.Skip(2)));
    }

    private IFileInfo GetOrCreateIndexFileInfo(IFileInfo fileInfo, string plugin)
    {
        var pathBase = GetPathBase(plugin);
        if (pathBase == "/")
        {
            return fileInfo;
        }

        // Upper-casing lets path bases that differ only in case share one entry.
        var key = pathBase.ToUpperInvariant();
        if (_indexFileInfoCache.TryGetValue(key, out var existingFileInfo))
        {
            // A changed length or timestamp drops the stale wrapper and rebuilds it from the
            // current file.
            if (existingFileInfo.OriginalFileInfo.Length == fileInfo.Length && existingFileInfo.OriginalFileInfo.LastModified == fileInfo.LastModified)
            {
                return existingFileInfo;
            }
            _indexFileInfoCache.Remove(key);
        }

        var indexFileInfo = new IndexFileInfo(fileInfo, pathBase);
        _indexFileInfoCache[key] = indexFileInfo;
        return indexFileInfo;
    }

    /// <summary>
    /// Example: request PathBase "/mt" with plugin "plug" gives "/mt/plug/", and an empty PathBase
    /// gives "/plug/".
    /// </summary>
    private string GetPathBase(string plugin)
    {
        var pathBase = (string)_httpContextAccessor.HttpContext.Request.PathBase;
        if (string.IsNullOrEmpty(pathBase))
        {
            pathBase = "/";
        }
        else if (!pathBase.EndsWith("/"))
        {
            pathBase += "/";
        }

        if (plugin != null)
        {
            pathBase = pathBase + plugin + "/";
        }
        return pathBase;
    }

    /// <summary>
    /// Each provider is removed before it is disposed, so it is disposed at most once even if
    /// Dispose runs concurrently.
    /// </summary>
    public void Dispose()
    {
        foreach (var key in _fileProviders.Keys)
        {
            if (_fileProviders.TryRemove(key, out var fileProvider))
            {
                fileProvider?.Dispose();
            }
        }
    }
}
