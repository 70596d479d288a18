/*
 * Launches built programs under the mono runtime with each argument wrapped in double quotes,
 * waits up to 150 seconds, then returns the exit code, or kills the process and throws
 * TimeoutException. It also makes a fresh, uniquely named folder under the system temp path for
 * each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace OctovaultX.Tests
{
    /// <summary>Starts the built programs under Mono as a user would, and gives each test its own temp folder.</summary>
    internal static class Run
    {
        /// <summary>
        /// Resolved from a type in the setup assembly, so tests launch the same build they
        /// reference.
        /// </summary>
        internal static readonly string Setup = typeof(OctovaultXSetup.Program).Assembly.Location;

        internal static int Mono(string exe, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false
            };
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(150000)) { p.Kill(); throw new TimeoutException(exe); }
                return p.ExitCode;
            }
        }

        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "octovaultx-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
