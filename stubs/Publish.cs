// Stand-in for the .NET Framework class System.EnterpriseServices.Internal.Publish, compiled in
// where that class isn't available (Mono leaves it unimplemented). It hands the work to Mono's
// gacutil, so the assembly really lands in, or leaves, Mono's global assembly cache.
using System.Diagnostics;

namespace System.EnterpriseServices.Internal
{
    internal class Publish
    {
        public void GacInstall(string AssemblyPath)
        {
            runGacutil("-i", AssemblyPath);
        }

        /// <summary>
        /// Removes the assembly whose full name the file at AssemblyPath carries.
        /// </summary>
        public void GacRemove(string AssemblyPath)
        {
            runGacutil("-us", AssemblyPath);
        }

        /// <summary>
        /// Prints nothing on success; a non-zero exit throws with gacutil's output as the message.
        /// </summary>
        private static void runGacutil(string option, string path)
        {
            ProcessStartInfo info = new ProcessStartInfo("gacutil", option + " \"" + path + "\"");
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("gacutil " + option + " failed:\n" + output);
            }
        }
    }
}
