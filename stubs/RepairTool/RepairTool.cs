// Stand-in for the repair tool program that the server hands out (another program of the product,
// not in this repository). It repairs nothing: each run adds the repair type it was started with to
// RepairTool.log beside itself, says so, and exits 0.
using System;
using System.IO;

static class RepairTool
{
    static int Main(string[] args)
    {
        string line = DateTime.UtcNow.ToString("o") + " repair " + string.Join(" ", args);
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RepairTool.log"), line + Environment.NewLine);
        Console.WriteLine("repair tool stand-in, nothing repaired: " + line);
        return 0;
    }
}
