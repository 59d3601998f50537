using System.IO;
using System.Runtime.InteropServices;

namespace RalraRex.Utilities
{
	/// <summary>
	/// One directory entry as kernel32's FindFirstFileW/FindNextFile report it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct WIN32_FIND_DATAW
	{
		/// <summary>
		/// Field order and sizes mirror the native struct, and sequential layout depends on that.
		/// </summary>
		public FileAttributes dwFileAttributes;
		public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
		public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
		public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
		/// <summary>
		/// The size is split into two 32-bit halves: size = high * 2^32 + low, so high 1 and low 0
		/// is 4294967296 bytes.
		/// </summary>
		public uint nFileSizeHigh;
		public uint nFileSizeLow;
		public uint dwReserved0;
		public uint dwReserved1;
		/// <summary>
		/// 260 is MAX_PATH characters, held inline; 14 holds the short 8.3 name.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string cFileName;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
		public string cAlternateFileName;
	}
}
