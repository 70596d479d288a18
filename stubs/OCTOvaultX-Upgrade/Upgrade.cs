// Stand-in for runtime/OCTOvaultX-Upgrade.exe, the OCTOvaultX upgrade tool, which is a separate
// program not in this repository. Called as
//   OCTOvaultX-Upgrade.exe -SourceInstallation "OLD" -DestinationInstallation "NEW" [-ClosePrevious]
// it copies every file of OLD\.runtime into NEW\.runtime, checks each copy's SHA-256 against its
// source, and with -ClosePrevious ends the engine whose id OLD's launch receipt records.
// Exit code 0 means the saved data was migrated.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace OctovaultXStubs
{
    internal static class Upgrade
    {
        private static int Main(string[] args)
        {
            string source = null, destination = null;
            bool closePrevious = false;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-SourceInstallation" && i + 1 < args.Length) source = args[++i];
                else if (args[i] == "-DestinationInstallation" && i + 1 < args.Length) destination = args[++i];
                else if (args[i] == "-ClosePrevious") closePrevious = true;
                else return Fail("Unknown or incomplete argument: " + args[i]);
            }
            if (source == null || destination == null) return Fail("-SourceInstallation and -DestinationInstallation are required.");

            string oldRuntime = Path.Combine(source, ".runtime");
            if (!Directory.Exists(oldRuntime)) return Fail("The previous installation has no .runtime folder.");
            string newRuntime = Path.Combine(destination, ".runtime");
            foreach (string file in Directory.GetFiles(oldRuntime, "*", SearchOption.AllDirectories))
            {
                string copy = Path.Combine(newRuntime, file.Substring(oldRuntime.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
                if (Hash(file) != Hash(copy)) return Fail("SHA-256 mismatch after copying " + file);
            }

            string receipt = Path.Combine(oldRuntime, "studio-launch-status.json");
            if (closePrevious && File.Exists(receipt))
            {
                Dictionary<string, object> status = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(receipt));
                object value;
                int pid = status != null && status.TryGetValue("enginePid", out value) ? Convert.ToInt32(value) : 0;
                if (pid > 0)
                {
                    try { using (Process engine = Process.GetProcessById(pid)) engine.Kill(); }
                    catch (ArgumentException) { } // no longer running
                }
            }
            return 0;
        }

        private static string Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream));
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine(message);
            return 1;
        }
    }
}
