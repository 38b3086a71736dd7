/*
 * Serves a plugin's index.html with its base href replaced by a path base that depends on the
 * request. The constructor reads and rewrites the original once to set Length, and each
 * CreateReadStream call does it again. Because PhysicalPath is null, content is served from memory
 * and not from a file on disk.
 */
using Microsoft.Extensions.FileProviders;
using System;
using System.IO;
using System.Text;

namespace Oblatix.ManicTime.Server.Plugins;

public class IndexFileInfo : IFileInfo
{
    private readonly string _pathBase;

    public IFileInfo OriginalFileInfo { get; }

    public bool Exists => true;

    public long Length { get; }

    public string PhysicalPath => null;

    public string Name => OriginalFileInfo.Name;

    public DateTimeOffset LastModified { get; }

    public bool IsDirectory => false;

    public IndexFileInfo(IFileInfo originalFileInfo, string pathBase)
    {
        _pathBase = pathBase;
        OriginalFileInfo = originalFileInfo;

        Length = Encoding.UTF8.GetByteCount(UpdatePathBase(ReadOriginalFileContent()));
        LastModified = DateTimeOffset.Now;
    }

    public Stream CreateReadStream()
    {
        var content = UpdatePathBase(ReadOriginalFileContent());
        return new MemoryStream(Encoding.UTF8.GetBytes(content));
    }

    private string ReadOriginalFileContent()
    {
        using var stream = OriginalFileInfo.CreateReadStream();
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }

    private string UpdatePathBase(string content)
    {
        // Example: with pathBase "/mt/plug/", <base href="/"> becomes <base href="/mt/plug/">. The
        // one character right after the opening quote is removed and the path base is inserted in
        // its place.
        var index = content.IndexOf("<base href=\"", StringComparison.Ordinal) + "<base href=\"".Length;
        return content.Remove(index, 1).Insert(index, _pathBase);
    }
}
