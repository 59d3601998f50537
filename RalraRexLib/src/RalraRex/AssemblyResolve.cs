using System;
using System.IO;
using System.Reflection;

namespace RalraRex
{
    public static class AssemblyResolve
    {
        /// <summary>
        /// Loads an assembly the runtime could not find from the program's own folder, or returns
        /// null to let the failure stand.
        /// </summary>
        public static Assembly GlobalAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), name + ".dll");
                if (File.Exists(path))
                {
                    return Assembly.LoadFrom(path);
                }
            }
            catch (Exception ex)
            {
                RalraRex.Utilities.Logger.logException(ex, RalraRex.Utilities.Logger.LogFile.CORE);
            }
            return null;
        }
    }
}
