/*
 * Holds one directory entry's metadata as FileSystemIterator fills it: times, byte size, full
 * path, name and attributes.
 */
using System;
using System.IO;

namespace RalraRex.Utilities
{
	public class Info
	{
		public DateTime CreatedDate { get; set; }
		public DateTime ModifiedDate { get; set; }
		public long Size { get; set; }
		public string Path { get; set; }
		public string FileName { get; set; }
		public bool IsDirectory { get; set; }
		public FileAttributes FileAttributes { get; set; }
	}
}
