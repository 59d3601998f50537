// Part of the vendor transport stand-in (see ALTANIXClient.cs): the repair tool download. The
// server stand-in hands out the repair tool's stand-in program, RepairTool.exe beside this library.
using System;
using System.IO;

namespace EvveLio
{
    public partial class ALTANIXClient
    {
        public byte[] getRepairTool()
        {
            return File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(new Uri(typeof(ALTANIXClient).Assembly.CodeBase).LocalPath), "RepairTool.exe"));
        }
    }
}
