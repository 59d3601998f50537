/*
 * Walks a directory tree depth-first with the Win32 FindFirstFileW and FindNextFile calls, passing
 * each file to a callback as an Info and asking another callback whether to enter each subfolder.
 * A stop flag passed by reference and an optional ManualResetEvent let the caller cancel or pause
 * the walk between entries. convertFileTime turns native FILETIME stamps into local DateTime
 * values.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace RalraRex.Utilities
{
	public class FileSystemIterator
	{
		public delegate bool FolderGoNoGo(string folderPath);
		/// <summary>
		/// Returning false stops listing the rest of the current directory; the parent level
		/// carries on.
		/// </summary>
		public delegate bool ProcessFileHandler(Info fileInfo);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATAW lpFindFileData);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATAW lpFindFileData);

		[DllImport("kernel32.dll")]
		static extern bool FindClose(IntPtr hFindFile);

		public static bool RecurseFileSystem(string directory,
												 ProcessFileHandler fileHandler,
												 FolderGoNoGo dirGoNoGo, 
												 ManualResetEvent pauseHandle,
												 ref bool stopFlag)
		{			
			// -1 is the handle value FindFirstFileW returns on failure, so finally closes only a
			// real handle.
			IntPtr findHandle = new IntPtr(-1);

			try
			{
				WIN32_FIND_DATAW data;
				findHandle = FindFirstFileW(directory + @"\*", out data);
				if(findHandle != new IntPtr(-1))
				{
					do
					{
						//Check if stop flag or pause flag are set
						if(stopFlag)
							return false;
						// WaitOne blocks while the event is reset, pausing the walk; a null handle
						// means no pausing.
						if(pauseHandle != null)
							pauseHandle.WaitOne();
						
						// Skipping "." and ".." prevents endless recursion; continue in a do-while
						// still runs FindNextFile.
						if(data.cFileName == "." || data.cFileName == "..")
							continue;
						
						// Avoids a doubled separator when directory already ends in a backslash,
						// as with "C:\".
						string fullpath = directory + (directory.EndsWith(@"\") ? "" : @"\") + data.cFileName;
						bool isDirectory = false;
						bool result = true;
						// Directories never reach fileHandler; they are skipped, walked, or end
						// this level.
						if ((data.dwFileAttributes & FileAttributes.Directory) != 0)
						{
							isDirectory = true;
							
							//Recurse subdirectories
							if(!dirGoNoGo(fullpath))
								continue;
							
							result = RecurseFileSystem(fullpath, fileHandler, dirGoNoGo, pauseHandle, ref stopFlag);
							// A false from the nested call means it saw the stop flag, so this
							// level returns too.
							if(result)
								continue;
							return true;
						}						

						try
						{
							// A handler that throws is ignored and result stays true, so the walk
							// goes on. Size joins the two 32-bit halves: high 1 and low 5 give
							// 4294967301.
							result = fileHandler(new Info
							{
								CreatedDate = convertFileTime(data.ftCreationTime),
								ModifiedDate = convertFileTime(data.ftLastWriteTime),
								IsDirectory = isDirectory,
								Path = fullpath,
								Size = data.nFileSizeLow + data.nFileSizeHigh * 4294967296L,
								FileName = data.cFileName,
								FileAttributes = data.dwFileAttributes
							});
						}
						catch(Exception) {}
						
						if(!result)
							return true;
					}
					while(FindNextFile(findHandle, out data));
				}
			}
			catch {}
			finally
			{
				if(findHandle != new IntPtr(-1))
					FindClose(findHandle);
			}
			return true;
		}

		/**
		 * Converts the system's FILETIME structure into a .NET DateTime
		 * */
		public static DateTime convertFileTime(System.Runtime.InteropServices.ComTypes.FILETIME filetime)
		{
			// The low half is cast to uint because a negative int would sign-extend and corrupt
			// the high bits.
			long highPart = filetime.dwHighDateTime;
			highPart = highPart << 32;
			long highandLow = highPart + (uint)filetime.dwLowDateTime;
			// FILETIME counts 100-nanosecond ticks since 1601 UTC.
			DateTime result = DateTime.FromFileTimeUtc(highandLow);
			return result.ToLocalTime(); //change from UTC time to local time
		}
	}
}
