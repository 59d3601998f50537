using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace RalraRex.Tests
{
    /// <summary>
    /// Runs UnRegisterExtensions.exe as its users do: a copy of the program in a scratch folder
    /// (it deletes its own folder), the host stand-ins of stubs/bin on PATH.
    /// </summary>
    public class UninstallHelperTests
    {
        /// <summary>
        /// One line per registered extension. After unregistering, each registrations file should
        /// be empty.
        /// </summary>
        const string Extensions = "LogicNP.EZShellExtensions.dll\nMPCBContextMenu.dll\nMPCBIconOverlays.dll\n";

        class Run
        {
            public string ProgramDir, ToolDir;
            public string Output;
            public List<string> OpenedUrls = new List<string>();
            public string Registrations(string bits) { return File.ReadAllText(Path.Combine(ToolDir, "RegisterExtensionDotNet20_" + bits + ".registrations")); }
        }

        internal static string RepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "RalraRex.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        static Process Start(string file, string args, string workDir, Dictionary<string, string> env)
        {
            // UseShellExecute must be false for output redirection and for the
            // EnvironmentVariables set below.
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = workDir };
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        static Run RunHelper(params string[] args)
        {
            var run = new Run();
            string scratch = Path.Combine(Path.GetTempPath(), "unreg-" + Guid.NewGuid().ToString("N"));
            run.ProgramDir = Path.Combine(scratch, "program");
            run.ToolDir = Path.Combine(scratch, "tools");
            // ~updates is created so that a test can check whether the helper removed it.
            Directory.CreateDirectory(Path.Combine(run.ProgramDir, "~updates"));
            Directory.CreateDirectory(run.ToolDir);
            // The helper deletes its own folder, so it runs from a scratch copy together with the
            // dll it loads.
            foreach (string f in new[] { "UnRegisterExtensions.exe", "InstMgr.dll" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, f), Path.Combine(run.ProgramDir, f));
            // "-a" keeps the execute bits, and "/." copies the folder's contents, including hidden
            // files.
            Process.Start("cp", "-a " + Path.Combine(RepoRoot(), "stubs", "bin") + "/. " + run.ToolDir).WaitForExit();
            File.WriteAllText(Path.Combine(run.ToolDir, "RegisterExtensionDotNet20_x86.registrations"), Extensions);
            File.WriteAllText(Path.Combine(run.ToolDir, "RegisterExtensionDotNet20_x64.registrations"), Extensions);

            var env = new Dictionary<string, string> {
                { "PATH", run.ToolDir + ":" + Environment.GetEnvironmentVariable("PATH") },
                { "MONO_HELP_VIEWER", Path.Combine(run.ToolDir, "help-viewer") },
                { "HELP_VIEWER_LOG", Path.Combine(scratch, "opened-urls.txt") },
                { "MONO_IOMAP", "all" } };
            // Every argument is quoted, so one with spaces still arrives as a single argument.
            string quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
            using (var p = Start("mono", Path.Combine(run.ProgramDir, "UnRegisterExtensions.exe") + " " + quoted, scratch, env))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // while the test waits on it.
                run.Output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
            }
            string log = Path.Combine(scratch, "opened-urls.txt");
            // With no log file, no URL was opened.
            if (File.Exists(log)) run.OpenedUrls = File.ReadAllLines(log).ToList();
            return run;
        }

        [Fact]
        public void UninstallKillsServiceUnregistersOpensQuestionnaireAndDeletesProgram()
        {
            string serviceDir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(serviceDir);
            // A copy of sleep named like the service gives the helper a running process by that
            // name to kill. Its 120-second run outlives the test unless the helper kills it.
            File.Copy("/bin/sleep", Path.Combine(serviceDir, "RalraRex"));
            Process.Start("chmod", "+x " + Path.Combine(serviceDir, "RalraRex")).WaitForExit();
            using (var service = Start(Path.Combine(serviceDir, "RalraRex"), "120", serviceDir, null))
            {
                Run run = RunHelper("http://site.example", "uninstall-survey", "true");

                Assert.True(service.WaitForExit(5000));
                Assert.Equal("", run.Registrations("x86"));
                Assert.Equal("", run.Registrations("x64"));
                // The opened URL is the base URL, a '/', and the page name.
                Assert.Equal(new[] { "http://site.example/uninstall-survey" }, run.OpenedUrls);
                Assert.False(Directory.Exists(run.ProgramDir));
            }
        }

        [Fact]
        public void PartnerCodeOpensPartnerPageClearsUpdatesAndKeepsProgramWithLog()
        {
            Run run = RunHelper("http://site.example", "uninstall-survey", "false", "3");

            Assert.Equal(new[] { "http://ep.vendor.example/?i=0;0;1;3&v=0&t=dotnet;0&p=uninstall" }, run.OpenedUrls);
            Assert.False(Directory.Exists(Path.Combine(run.ProgramDir, "~updates")));
            string debug = File.ReadAllText(Path.Combine(run.ProgramDir, "debug.txt"));
            Assert.Contains("Unregistered MPCBIconOverlays.dll", debug);
            Assert.Contains("Explorer restarted", debug);
        }

        [Fact]
        public void SilentSwitchAnywhereOpensNothingAndKeepsArgumentPositions()
        {
            // "/S" is removed wherever it appears, so the remaining arguments keep the same
            // positions as in the first test.
            Run run = RunHelper("http://site.example", "/S", "uninstall-survey", "true", "3");

            Assert.Empty(run.OpenedUrls);
            Assert.False(Directory.Exists(run.ProgramDir));
        }

        [Fact]
        public void OneArgumentOpensNoQuestionnaire()
        {
            Run run = RunHelper("http://site.example");

            Assert.Empty(run.OpenedUrls);
            Assert.True(File.Exists(Path.Combine(run.ProgramDir, "UnRegisterExtensions.exe")));
        }

        [Fact]
        public void UnparsableDeleteFilesKeepsProgram()
        {
            // "yes" does not parse as a boolean, so the program folder is kept.
            Run run = RunHelper("http://site.example", "uninstall-survey", "yes");

            Assert.Equal(new[] { "http://site.example/uninstall-survey" }, run.OpenedUrls);
            Assert.True(File.Exists(Path.Combine(run.ProgramDir, "UnRegisterExtensions.exe")));
        }

        [Theory]
        [InlineData("5")]
        [InlineData("7")]
        public void RestartOrOutOfRangeCodeOpensNothing(string code)
        {
            Run run = RunHelper("http://site.example", "uninstall-survey", "false", code);

            Assert.Empty(run.OpenedUrls);
        }
    }
}
