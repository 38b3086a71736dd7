/*
 * In-memory index.html whose content is the stored text with pathBase inserted at the saved
 * position; nothing is read from disk.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Extensions.FileProviders;

namespace Oblatix.ManicTime.Server.SpaFileServing
{
	public class SpaIndexFileInfo : IFileInfo
	{
		private readonly string _content;
		private readonly string _pathBase;
		private readonly int _pathBasePosition;

		private const string PathBaseKeyword = "{PathBase}";


		public SpaIndexFileInfo(string name, string content, string pathBase, int pathBasePosition)
		{
			_content = content;
			_pathBase = pathBase;
			_pathBasePosition = pathBasePosition;

			// Inserting pathBase adds exactly its UTF-8 bytes, so this equals the byte length
			// CreateReadStream produces.
			Length = Encoding.UTF8.GetByteCount(content) + Encoding.UTF8.GetByteCount(pathBase);
			Name = name;
			// Set to construction time, not the physical file's modification time.
			LastModified = DateTimeOffset.Now;
		}


		public bool Exists => true;

		public long Length { get; }

		public string PhysicalPath => null;

		public string Name { get; }

		public DateTimeOffset LastModified { get; }

		public bool IsDirectory => false;


		/// <summary>
		/// Builds a new stream on each call.
		/// </summary>
		public Stream CreateReadStream() => new MemoryStream(Encoding.UTF8.GetBytes(_content.Insert(_pathBasePosition, _pathBase)));
	}
}
