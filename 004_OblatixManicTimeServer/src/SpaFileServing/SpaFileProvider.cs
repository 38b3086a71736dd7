/*
 * Serves SPA files from a physical folder but rewrites index.html so that its base href matches
 * the request's PathBase. Other files pass through unchanged. For index.html, the file is read
 * once with the first character of its base href value removed and that position saved; a
 * SpaIndexFileInfo then inserts the PathBase there. Results are cached per PathBase.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Primitives;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.SpaFileServing
{
	public class SpaFileProvider : IFileProvider
	{
		private readonly IHttpContextAccessor _httpContextAccessor;
		private readonly PhysicalFileProvider _fileProvider;

		private string _indexFileContent;
		private int _indexFilePathBasePosition;

		/// <summary>
		/// Holds up to 1000 rewritten index files, one for each distinct PathBase.
		/// </summary>
		private readonly LruCache<string, IFileInfo> _indexFileInfoCache = new LruCache<string, IFileInfo>(1000);


		public SpaFileProvider(string root, IHttpContextAccessor httpContextAccessor)
		{
			_httpContextAccessor = httpContextAccessor;
			_fileProvider = new PhysicalFileProvider(root);
		}


		public IFileInfo GetFileInfo(string subpath)
		{
			var fileInfo = _fileProvider.GetFileInfo(subpath); // test (does exist and is it index.html)

			// Any file that is missing or not named index.html, in any folder, is returned as the
			// physical provider gave it.
			if (!(fileInfo.Exists && fileInfo.Name == "index.html"))
				return fileInfo;

			return CreateIndexFileInfo(fileInfo);
		}


		public IDirectoryContents GetDirectoryContents(string subpath)
		{
			throw new NotSupportedException();
		}


		public IChangeToken Watch(string filter)
		{
			throw new NotSupportedException();
		}


		private IFileInfo CreateIndexFileInfo(IFileInfo info)
		{
			void ensureIndexFileContentLoaded()
			{
				// Loaded once and kept for the provider's lifetime, so later edits to index.html
				// do not reach rewritten responses.
				if (_indexFileContent != null)
					return;

				using (Stream stream = info.CreateReadStream())
				{
					using (var reader = new StreamReader(stream))
					{
						var originalFile = reader.ReadToEnd();
						// Points just past the opening quote. Removing one character there turns
						// <base href="/"> into <base href=">, ready for "/app/" to be inserted.
						_indexFilePathBasePosition = originalFile.IndexOf("<base href=\"", StringComparison.Ordinal) + "<base href=\"".Length;
						_indexFileContent = originalFile.Remove(_indexFilePathBasePosition, 1);
					}
				}
			}


			var pathBase = (string)_httpContextAccessor.HttpContext.Request.PathBase;

			// Requests served from the root get the unmodified physical file.
			if (String.IsNullOrEmpty(pathBase) || pathBase == "/")
			{
				return info;
			}

			// ensure that pathBase ends with "/"
			if (!pathBase.EndsWith("/"))
				pathBase += "/";

			// check if we already have prepared content for this pathBase
			if (_indexFileInfoCache.TryGetValue(pathBase, out IFileInfo spaIndexFile))
				return spaIndexFile;

			ensureIndexFileContentLoaded();

			spaIndexFile = new SpaIndexFileInfo(info.Name, _indexFileContent, pathBase, _indexFilePathBasePosition);
			_indexFileInfoCache[pathBase] = spaIndexFile;

			return spaIndexFile;
		}
	}
}
