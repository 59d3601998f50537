/*
 * Declares a class whose constructor and Recurse method both have empty bodies.
 */
namespace CyteRix.FileSystem
{
	public class FileSystemRecurser
	{
		public FileSystemRecurser()
		{
		}

		public void Recurse()
		{
		}
	}
}
