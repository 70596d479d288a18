/*
 * Starts a local background engine and opens its web page in the browser. Main reads two flags and
 * checks that the install folder and the engine path contain no reparse points. It then finds the
 * engine executable and starts it, unless a headless check was asked for or the port already
 * answers. Next it writes a JSON status receipt under .runtime, and last it opens the studio URL.
 * Any exception turns into exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace OctovaultXNative
{
    internal static class LaunchHost
    {
        // Allowed root is directory containing exe
        private static readonly string InstallRoot = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        /// <summary>
        /// StudioPort is a const, so its value is fixed when this static field is initialized even
        /// though it is declared below.
        /// </summary>
        private static readonly string StudioUrl = "http://127.0.0.1:" + StudioPort;
        private const int StudioPort = 7865;

        /// <summary>
        /// Walks from the full path up through each ancestor until GetDirectoryName yields null at
        /// the root, throwing if any existing component has the ReparsePoint attribute; components
        /// that do not exist yet are skipped.
        /// </summary>
        private static void EnsureNotReparsePoint(string path) {
            string current = Path.GetFullPath(path);
            while (!string.IsNullOrEmpty(current)) {
                if (File.Exists(current) || Directory.Exists(current)) {
                    FileAttributes attributes = File.GetAttributes(current);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) {
                        throw new InvalidOperationException("Symbolic links or junctions are not supported for OCTOvaultX runtime paths.");
                    }
                }
                current = Path.GetDirectoryName(current);
            }
        }

        /// <summary>
        /// A connect that completes within 350 ms counts as listening; a timeout returns false, and
        /// a refused connection makes EndConnect throw, which the catch also turns into false.
        /// </summary>
        private static bool IsPortListening(int port) {
            try {
                using (TcpClient client = new TcpClient()) {
                    IAsyncResult result = client.BeginConnect("127.0.0.1", port, null, null);
                    bool success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(350));
                    if (!success) {
                        return false;
                    }
                    client.EndConnect(result);
                    return true;
                }
            } catch {
                return false;
            }
        }

        private static string ResolveEngineExecutable() {
            // Priority 1: bundled in same folder (compiled build)
            string localExe = Path.Combine(InstallRoot, "octovaultx.exe");
            if (File.Exists(localExe)) {
                return localExe;
            }
            // Priority 2: runtime subfolder fallback
            string runtimeExe = Path.Combine(InstallRoot, "runtime", "octovaultx.exe");
            if (File.Exists(runtimeExe)) {
                return runtimeExe;
            }
            throw new FileNotFoundException("Could not locate compiled octovaultx.exe engine in installation folder.");
        }

        /// <summary>
        /// Returns 0 when an existing listener is reused, otherwise the new process id.
        /// </summary>
        private static int StartBackgroundEngineIfNeeded(string engineExe) {
            // If port 7865 is already listening, do not launch duplicate.
            if (IsPortListening(StudioPort)) {
                return 0;
            }

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = engineExe;
            psi.Arguments = "--serve --port " + StudioPort;
            psi.WorkingDirectory = InstallRoot;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;

            Process p = Process.Start(psi);

            // Quick wait for listener to bind; an engine that never binds is a failed start.
            for (int i = 0; i < 20; i++) {
                if (IsPortListening(StudioPort)) {
                    // A null process is recorded as pid 0, the same value used when no engine was
                    // launched.
                    return p != null ? p.Id : 0;
                }
                Thread.Sleep(150);
            }
            throw new InvalidOperationException("The background engine did not start listening on port " + StudioPort + ".");
        }

        private static void WriteRuntimeReceipt(int pid, bool headlessCheck) {
            string dir = Path.Combine(InstallRoot, ".runtime");
            // The root is checked before the directory is created and the directory after, so a
            // .runtime that already exists as a link is rejected before the receipt is written.
            EnsureNotReparsePoint(InstallRoot);
            Directory.CreateDirectory(dir);
            EnsureNotReparsePoint(dir);

            string file = Path.Combine(dir, "studio-launch-status.json");
            // Built by concatenation; only the pid, the flag, the fixed URL and the round-trip ISO
            // 8601 timestamp vary, and none of them contain quotes.
            string json = "{\n" +
                          "  \"product\": \"OCTOvaultX Studio\",\n" +
                          "  \"version\": \"1.0\",\n" +
                          "  \"ready\": true,\n" +
                          "  \"headlessCheck\": " + (headlessCheck ? "true" : "false") + ",\n" +
                          "  \"consoleFreeWinExe\": true,\n" +
                          "  \"enginePid\": " + pid + ",\n" +
                          "  \"studioUrl\": \"" + StudioUrl + "\",\n" +
                          "  \"timestampUtc\": \"" + DateTime.UtcNow.ToString("o") + "\"\n" +
                          "}\n";
            // UTF8Encoding(false) writes the receipt without a byte-order mark.
            File.WriteAllText(file, json, new UTF8Encoding(false));
        }

        [STAThread]
        private static int Main(string[] args) {
            bool headlessCheck = false;
            bool noBrowser = false;
            // Arguments must match exactly and unknown ones are ignored; --headless-check also
            // implies --no-browser.
            for (int i = 0; i < args.Length; i++) {
                if (args[i] == "--headless-check") {
                    headlessCheck = true;
                    noBrowser = true;
                } else if (args[i] == "--no-browser") {
                    noBrowser = true;
                }
            }

            try {
                EnsureNotReparsePoint(InstallRoot);
                string engineExe = ResolveEngineExecutable();
                EnsureNotReparsePoint(engineExe);

                int pid = 0;
                // In a headless check no engine starts, so the receipt records pid 0 and only path
                // checks and executable lookup are exercised.
                if (!headlessCheck) {
                    pid = StartBackgroundEngineIfNeeded(engineExe);
                }

                WriteRuntimeReceipt(pid, headlessCheck);

                if (!noBrowser) {
                    // Mono does not hand a URL to the desktop's handler itself, so on Unix xdg-open
                    // gets it.
                    ProcessStartInfo psi = Environment.OSVersion.Platform == PlatformID.Unix
                        ? new ProcessStartInfo("xdg-open", StudioUrl) : new ProcessStartInfo(StudioUrl);
                    // Shell execution lets a bare URL open in its default handler instead of being
                    // run as a program file.
                    psi.UseShellExecute = true;
                    Process.Start(psi);
                }

                return 0;
            } catch (Exception ex) {
                // Runs with --headless-check or --no-browser get no dialog, only exit code 1.
                if (!headlessCheck && !noBrowser) {
                    System.Windows.Forms.MessageBox.Show(
                        "OCTOvaultX Studio could not start its background engine:\r\n\r\n" + ex.Message,
                        "OCTOvaultX Studio",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
                return 1;
            }
        }
    }
}
