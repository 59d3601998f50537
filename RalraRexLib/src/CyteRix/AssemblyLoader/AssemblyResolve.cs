using System;
using System.Windows.Forms;
using System.Reflection;

namespace CyteRix.AssemblyLoader
{
    public static class AssemblyResolve
    {
        /// <summary>
        /// Forwards to RalraRex.AssemblyResolve so both namespaces use one resolver.
        /// </summary>
        public static Assembly GlobalAssemblyResolve(object sender, ResolveEventArgs args)
        {
            return RalraRex.AssemblyResolve.GlobalAssemblyResolve(sender, args);
        }
    }
}
