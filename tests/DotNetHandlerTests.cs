/*
 * Drives DotNetHandler.exe end to end through mono and checks exit codes, standard output,
 * gacutil's listing and the keys under ClassesRoot. The tests share the machine's GAC and
 * registry, so the ones that install or register also undo it, in a finally block where an
 * assertion could otherwise leave state behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace DotNetHandler.Tests
{
    /// <summary>
    /// Runs DotNetHandler.exe under mono, one process per run, as a user would.
    /// </summary>
    public class DotNetHandlerTests
    {
        static string dir = AppDomain.CurrentDomain.BaseDirectory;
        static string exe = Path.Combine(dir, "DotNetHandler.exe");
        static string fixture = Path.Combine(dir, "Fixture.dll");
        /// <summary>
        /// This is the GUID that Fixture.Visible carries in its GuidAttribute, so registration
        /// writes exactly this key.
        /// </summary>
        static string clsidKey = "CLSID\\{0f6a3c51-7d2e-4b8a-9c11-5a2b3c4d5e6f}";

        private static int run(string program, out string output, params string[] args)
        {
            // Wraps every argument in quotes, so {"a", "b c"} becomes "a" "b c" and paths with
            // spaces stay whole.
            ProcessStartInfo info = new ProcessStartInfo(program, "\"" + string.Join("\" \"", args) + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Unix exit statuses are one byte, so a program returning -5 is seen as 251; the
                // sbyte cast turns it back into -5 to match the asserted codes.
                return unchecked((sbyte)process.ExitCode);
            }
        }

        private static int handler(params string[] args)
        {
            string output;
            return handler(out output, args);
        }

        private static int handler(out string output, params string[] args)
        {
            string[] all = new string[args.Length + 1];
            all[0] = exe;
            args.CopyTo(all, 1);
            return run("mono", out output, all);
        }

        private static bool inGac()
        {
            string output;
            run("gacutil", out output, "-l", "Fixture");
            // gacutil's exit code is ignored; only a full name listed in the output counts as
            // installed.
            return output.Contains("Fixture, Version=");
        }

        private static string inprocValue(string name)
        {
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(clsidKey + "\\InprocServer32"))
            {
                // This is null both when no InprocServer32 key exists and when the key lacks the
                // named value.
                return key == null ? null : (string)key.GetValue(name);
            }
        }

        [Fact]
        public void GacInstallThenRemove()
        {
            Assert.Equal(0, handler("-gi", fixture));
            Assert.True(inGac());
            Assert.Equal(0, handler("-gu", fixture));
            Assert.False(inGac());
        }

        [Fact]
        public void GacFailuresReturnTheirCodes()
        {
            string output;
            // DotNetHandler.exe itself serves as an assembly without a strong name; -6 is expected
            // from removing a Fixture the GAC does not hold.
            Assert.Equal(-5, handler(out output, "-gi", exe));
            Assert.Contains("without a strong name", output);
            Assert.Equal(-6, handler("-gu", fixture));
        }

        [Fact]
        public void ArgumentRules()
        {
            string output;
            // -1 marks a bad command line: an option with no path, two conflicting options, or a
            // surplus argument; -2 marks a bare file name or a file that does not exist.
            Assert.Equal(-1, handler("-verbose"));
            Assert.Equal(-1, handler("-gi", "-gu", fixture));
            Assert.Equal(-1, handler("-ri", "-ru", fixture));
            Assert.Equal(-1, handler(out output, "-verbose", fixture, exe));
            Assert.Contains("Unknown argument " + exe, output);
            Assert.Equal(-2, handler("Fixture.dll"));
            Assert.Equal(-2, handler(Path.Combine(dir, "Missing.dll")));
        }

        [Fact]
        public void RegisterThenUnregister()
        {
            Assert.Equal(0, handler("-ri", fixture));
            Assert.Equal("Fixture.Visible", inprocValue("Class"));
            Assert.StartsWith("Fixture, Version=", inprocValue("Assembly"));
            // Registering alone records the file location as a file URI; the GAC variant below
            // leaves CodeBase out.
            Assert.Equal(new Uri(fixture).AbsoluteUri, inprocValue("CodeBase"));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Fixture.Hidden"));
            Assert.Equal(0, handler("-ru", fixture));
            Assert.Null(Registry.ClassesRoot.OpenSubKey(clsidKey));
            Assert.Null(Registry.ClassesRoot.OpenSubKey("Fixture.Visible"));
        }

        [Fact]
        public void RegisterWithGacInstallWritesNoCodeBase()
        {
            try
            {
                Assert.Equal(0, handler("-ri", "-gi", fixture));
                Assert.Equal("Fixture.Visible", inprocValue("Class"));
                Assert.Null(inprocValue("CodeBase"));
                Assert.True(inGac());
            }
            finally
            {
                // Undoes both steps even after a failed assertion, so later tests see neither the
                // registration nor the GAC entry.
                handler("-ru", "-gu", fixture);
            }
        }

        [Fact]
        public void AssemblyWithoutComTypesFails()
        {
            Assert.Equal(-3, handler("-ri", exe));
            Assert.Equal(-4, handler("-ru", exe));
        }
    }
}
