/*
 * Installs an application payload that is embedded as manifest resources into a new local folder,
 * either unattended from the command line or through a setup dialog. Main reads the options and
 * then calls Install directly for an explicit destination, or runs InstallForm, whose background
 * worker calls the same Install. Install validates the destination and reads a tab-separated
 * manifest of hash, size and relative path. It checks the embedded ZIP against that manifest, then
 * extracts and hashes every file into a uniquely named staging sibling of the target. It can then
 * run the payload's upgrade tool against a previous installation that FindPreviousDestination
 * located, and finally renames staging to the target. Launch optionally starts the installed
 * launcher afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace OctovaultXSetup
{
    /// <summary>
    /// One manifest row: a '/'-separated relative path that has passed SafeRelative, a 64-digit
    /// lowercase hex SHA-256, and a byte size between 0 and 134217728.
    /// </summary>
    internal sealed class PayloadEntry
    {
        public string Path;
        public string Hash;
        public long Size;
    }

    internal static class Program
    {
        internal const string Version = "1.0-Free";
        internal const string EditionTitle = "OCTOvaultX Free 1.0";
        internal const string EditionSubtitle = "OCTOvaultX Free 1.0 • Out-of-the-Box Manual Shield, Tab Restore & 3-Tab Ghost Preview.";
        
        /// <summary>
        /// Versioned folder under local application data, ending in "releases" and then Version, so
        /// the default target ends in "releases\1.0-Free".
        /// </summary>
        internal static string DefaultDestination
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PriveRen", "OCTOvaultX", "releases", Version);
            }
        }

        /// <summary>
        /// Returns 0 on success and also for --help, which prints nothing; any exception returns 1.
        /// A message box appears only in GUI mode, so an unattended run reports failure through the
        /// exit code alone.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            bool noLaunch = false;
            bool explicitTarget = false;
            string target = null;
            string upgradeFrom = null;
            bool closePrevious = false;
            bool guiMode = args.Length == 0;

            try
            {
                // An option that takes a value consumes the next argument only when one exists, so
                // a trailing "--extract-to" with no folder falls through to the unknown-option
                // error.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--no-launch") noLaunch = true;
                    else if (args[i] == "--extract-to" && i + 1 < args.Length)
                    {
                        if (explicitTarget) throw new ArgumentException("Only one destination is allowed.");
                        target = args[++i];
                        explicitTarget = true;
                    }
                    else if (args[i] == "--upgrade-from" && i + 1 < args.Length)
                    {
                        if (upgradeFrom != null) throw new ArgumentException("Only one prior installation is allowed.");
                        upgradeFrom = args[++i];
                    }
                    else if (args[i] == "--close-previous") closePrevious = true;
                    else if (args[i] == "--help") { return 0; }
                    else throw new ArgumentException("Unknown or incomplete installer option: " + args[i]);
                }

                // An explicit destination never shows the form; upgradeFrom and closePrevious are
                // honoured only on this path.
                if (explicitTarget)
                {
                    string dest = Install(target, null, upgradeFrom, closePrevious);
                    if (!noLaunch) Launch(dest);
                    return 0;
                }

                // With arguments but no --extract-to, only runs that include --no-launch reach the
                // dialog, so "--no-launch" alone opens the form with the launch box unchecked.
                if (args.Length > 0 && !noLaunch)
                    throw new ArgumentException("Use --extract-to with an explicit new folder for unattended installation.");

                // Set before Application.Run so that exceptions escaping the form are shown to the
                // user rather than only returned as exit code 1.
                guiMode = true;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new InstallForm(noLaunch));
                return 0;
            }
            catch (Exception ex)
            {
                if (guiMode)
                    MessageBox.Show(ex.Message, "OCTOvaultX 1.0 Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Returns the input unchanged or throws. It rejects blank or rooted paths, paths over 200
        /// characters, backslashes, colons, control and wildcard characters, and any '/'-separated
        /// segment that is empty, "." or "..", ends in a dot or space, or is a reserved device name
        /// with or without an extension. For example "runtime/OCTOvaultX-Upgrade.exe" passes, while
        /// "a//b" fails on its empty segment and "nul.txt" or "COM1" fail as device names.
        /// </summary>
        internal static string SafeRelative(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > 200 ||
                path.StartsWith("/") || path.Contains("\\") || Regex.IsMatch(path, "[:\\x00-\\x1f<>\"|?*]"))
                throw new InvalidDataException("Unsafe payload path.");

            foreach (string part in path.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") ||
                    Regex.IsMatch(part, "^(con|prn|aux|nul|com[1-9]|lpt[1-9])(?:\\.|$)", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Unsafe payload path segment.");
            }
            return path;
        }

        /// <summary>
        /// Returns the full path without a trailing separator, or throws. It refuses UNC paths,
        /// drive roots, over-long paths, unusual segments, existing folders or files, and ancestors
        /// that are links.
        /// </summary>
        private static string ValidateDestination(string value)
        {
            // Where the system has no drive letters, a path rooted at "/" takes the place of "X:\".
            bool driveLetters = Path.VolumeSeparatorChar == ':';
            // A "\\server\share" path is refused by the prefix test, and the regex also requires a
            // drive letter followed by a separator, so a drive-relative "C:folder" is refused.
            if (string.IsNullOrWhiteSpace(value) || !Path.IsPathRooted(value) || value.StartsWith("\\\\") ||
                !Regex.IsMatch(value, driveLetters ? "^[A-Za-z]:[\\\\/]" : "^/"))
                throw new InvalidOperationException("Choose an absolute folder on a local drive.");

            // Example: "C:\" becomes "C:" (length 2) and "/" becomes "" (length 0), and both are
            // refused, so a drive root is never the target. A colon after index 1 would select an
            // alternate data stream.
            string full = Path.GetFullPath(value).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (full.Length < 4 || full.Length > 210 || full.IndexOf(':', 2) >= 0)
                throw new InvalidOperationException("Choose a shorter, ordinary local destination folder.");

            // Skips the "X:\" (or "/") prefix, so "D:\Apps\Vault" yields "Apps" and "Vault", and
            // each is checked like a payload segment.
            string[] parts = full.Substring(driveLetters ? 3 : 1).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Each folder name on the way to the target must pass the same segment rules as
            // payload paths, so a device name or a name ending in a dot anywhere in the chain is
            // refused.
            foreach (string part in parts) SafeRelative(part);

            // The target must not exist at all; Install checks this again just before its final
            // rename.
            if (Directory.Exists(full) || File.Exists(full))
                throw new InvalidOperationException("The destination folder already exists. Nothing was changed. Choose a new folder; OCTOvaultX Setup never overwrites an earlier installation or saved work.");

            // Only the parent chain is checked here, because the target itself was just shown not
            // to exist.
            CheckAncestors(Path.GetDirectoryName(full));
            return full;
        }

        /// <summary>
        /// Walks from the given folder up to the drive root and throws at the first existing level
        /// that is a reparse point. Levels that do not exist yet are skipped, which lets Install
        /// call this before and after it creates the parent folder.
        /// </summary>
        private static void CheckAncestors(string folder)
        {
            for (DirectoryInfo cursor = new DirectoryInfo(folder); cursor != null; cursor = cursor.Parent)
                if (cursor.Exists && cursor.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    throw new InvalidOperationException("A destination ancestor is a junction or symbolic link. Choose an ordinary local folder.");
        }

        /// <summary>
        /// Resource names are matched exactly; a missing resource is reported as a payload error
        /// rather than as a null stream.
        /// </summary>
        private static Stream GetResourceStream(string name)
        {
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name);
            if (stream == null) throw new InvalidDataException("The embedded installer payload (" + name + ") is missing.");
            return stream;
        }

        /// <summary>
        /// Parses each non-empty line as hash, size and path separated by tabs. Paths are keyed
        /// case-insensitively, so "A.txt" and "a.txt" count as duplicates. Individual sizes may
        /// reach 128 MiB and the total 512 MiB (0x20000000 bytes). Five named files must be
        /// present. The raw text is also returned so Install can copy it into the installation
        /// unchanged.
        /// </summary>
        private static Dictionary<string, PayloadEntry> ReadManifest(out string manifestText)
        {
            using (Stream stream = GetResourceStream("payload.manifest"))
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                manifestText = reader.ReadToEnd();

            Dictionary<string, PayloadEntry> manifest = new Dictionary<string, PayloadEntry>(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files, and the skip
            // below ignores blank and trailing lines.
            foreach (string raw in manifestText.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] fields = line.Split('\t');
                long size;
                if (fields.Length != 3 || !Regex.IsMatch(fields[0], "^[a-f0-9]{64}$") || !long.TryParse(fields[1], out size) || size < 0 || size > 134217728)
                    throw new InvalidDataException("Invalid payload manifest entry.");
                string path = SafeRelative(fields[2]);
                if (manifest.ContainsKey(path)) throw new InvalidDataException("Duplicate payload path in manifest.");
                manifest.Add(path, new PayloadEntry { Path = path, Hash = fields[0], Size = size });
                // Each size is capped at 134217728, so this long sum stays far from overflow.
                total += size;
            }
            if (manifest.Count == 0 || total > 0x20000000 ||
                !manifest.ContainsKey("octovaultx.exe") || !manifest.ContainsKey("OCTOvaultX-Studio.exe") || !manifest.ContainsKey("runtime/OCTOvaultX-Upgrade.exe") ||
                !manifest.ContainsKey("octovaultx_dashboard.html") || !manifest.ContainsKey(".octovaultx-install.json"))
                throw new InvalidDataException("Incomplete or invalid OCTOvaultX payload manifest.");
            return manifest;
        }

        /// <summary>
        /// Best effort: any failure to create the folder or write the file is swallowed, so a
        /// logging problem never replaces the install result or error.
        /// </summary>
        private static void WriteDiagnosticsLog(string folder, List<string> lines)
        {
            try
            {
                Directory.CreateDirectory(folder);
                string logPath = Path.Combine(folder, "install-diagnostics.log");
                File.WriteAllLines(logPath, lines, new UTF8Encoding(false));
            }
            catch { }
        }

        /// <summary>
        /// The optional progress callback receives a percentage and a message; in GUI mode it runs
        /// on the worker thread. Returns the final target path.
        /// </summary>
        internal static string Install(string requested, Action<int, string> progress, string upgradeFrom = null, bool closePrevious = false)
        {
            string target = ValidateDestination(requested);
            string releasesParent = Path.GetDirectoryName(target);
            // The staging folder shares the target's parent, so the final Directory.Move is a
            // rename on the same volume. The "N" GUID format adds 32 hex digits, giving a name
            // such as "1.0-Free.installing-" followed by those digits.
            string staging = target + ".installing-" + Guid.NewGuid().ToString("N");
            List<string> diagLog = new List<string>();
            diagLog.Add("OCTOvaultX 1.0 Setup Diagnostics Log");
            diagLog.Add("TimestampUtc: " + DateTime.UtcNow.ToString("o"));
            diagLog.Add("TargetFolder: " + target);

            string manifestText;
            // Read before the try block, so manifest errors propagate as thrown, before any folder
            // has been created, without the wrapping message.
            Dictionary<string, PayloadEntry> manifest = ReadManifest(out manifestText);
            
            try
            {
                using (Stream zipStream = GetResourceStream("payload.zip"))
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read, false))
                {
                    HashSet<string> archiveNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // First pass, before anything is written: every entry must pass SafeRelative,
                    // appear once, be listed in the manifest and declare the listed uncompressed
                    // size. Folder entries ending in '/' produce an empty segment and are refused,
                    // so the ZIP may hold files only.
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        string rel = SafeRelative(entry.FullName);
                        PayloadEntry expected;
                        if (!archiveNames.Add(rel) || !manifest.TryGetValue(rel, out expected) || expected.Size != entry.Length)
                            throw new InvalidDataException("Unexpected, duplicate, or incorrectly sized ZIP entry: " + rel);
                    }
                    // Every archive name is unique and listed, so equal counts mean the archive
                    // and manifest hold exactly the same set of paths.
                    if (archiveNames.Count != manifest.Count)
                        throw new InvalidDataException("The embedded payload ZIP is missing required files.");

                    Directory.CreateDirectory(releasesParent);
                    CheckAncestors(releasesParent);
                    
                    if (Directory.Exists(staging) || File.Exists(staging))
                        throw new IOException("The unique staging path already exists.");
                    Directory.CreateDirectory(staging);
                    // The trailing separator stops a sibling such as "staging2" from passing the
                    // prefix test for "staging".
                    string stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;

                    int counter = 0;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // The first pass proved that every entry name is a manifest key. Because
                        // lookups ignore case, expected.Path, not the entry name, decides the
                        // on-disk spelling.
                        PayloadEntry expected = manifest[entry.FullName];
                        string outPath = Path.GetFullPath(Path.Combine(staging, expected.Path.Replace('/', Path.DirectorySeparatorChar)));
                        if (!outPath.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Payload escaped its isolated staging directory.");
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath));
                        
                        // CreateNew throws if the file already exists, so extraction never
                        // overwrites anything, including duplicates that differ only in case.
                        using (Stream inStream = entry.Open())
                        using (FileStream fs = new FileStream(outPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        using (SHA256 sha = SHA256.Create())
                        {
                            byte[] buffer = new byte[81920];
                            int read;
                            long bytesRead = 0;
                            // The byte count is enforced while streaming, so an entry that yields
                            // more data than its declared size stops at the first excess buffer
                            // instead of filling the disk.
                            while ((read = inStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                bytesRead += read;
                                if (bytesRead > expected.Size) throw new InvalidDataException("Extracted file exceeds expected size: " + expected.Path);
                                fs.Write(buffer, 0, read);
                                sha.TransformBlock(buffer, 0, read, null, 0);
                            }
                            sha.TransformFinalBlock(new byte[0], 0, 0);
                            // BitConverter gives uppercase pairs such as "AB-01"; removing the
                            // dashes and lowering case matches the manifest's lowercase 64-digit
                            // format.
                            string hex = BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
                            if (bytesRead != expected.Size || hex != expected.Hash)
                                throw new InvalidDataException("SHA-256 checksum verification failed: " + expected.Path);
                        }
                        diagLog.Add("VerifiedFile: " + expected.Path + " (" + expected.Size + " bytes, SHA256=" + expected.Hash + ")");
                        counter++;
                        // Extraction maps onto 0–94 percent with integer division; for example
                        // file 3 of 50 gives 3*94/50 = 5. Migration reports 96 and completion 100.
                        // Count is never zero, since ReadManifest rejects an empty manifest.
                        if (progress != null) progress(counter * 94 / manifest.Count, "Verified " + counter + " of " + manifest.Count + " files…");
                    }

                    // The manifest is kept beside the installed files under a fixed name, byte for
                    // byte as embedded, without a BOM.
                    File.WriteAllText(Path.Combine(staging, "OCTOVAULTX-PAYLOAD-MANIFEST.tsv"), manifestText, new UTF8Encoding(false));

                    // Migration runs against staging before the rename, so if it fails or times
                    // out the target folder is never created.
                    if (upgradeFrom != null)
                    {
                        if (progress != null) progress(96, "Preserving and verifying saved license & vault settings…");
                        RunUpgradeMigration(upgradeFrom, staging, closePrevious);
                        diagLog.Add("UpgradeMigratedFrom: " + upgradeFrom);
                    }

                    diagLog.Add("Status: SUCCESS");
                    // The success log is written inside staging so that it moves into the
                    // installation with everything else.
                    WriteDiagnosticsLog(staging, diagLog);

                    // The ancestor and existence checks are repeated right before the rename
                    // because the parent chain or the target may have changed during extraction
                    // and migration.
                    CheckAncestors(releasesParent);
                    if (Directory.Exists(target) || File.Exists(target)) throw new IOException("The destination folder appeared during installation. Existing files were preserved.");
                    Directory.Move(staging, target);
                    if (progress != null) progress(100, "Installed & verified");
                    return target;
                }
            }
            catch (Exception ex)
            {
                // The staging folder is left in place with the error logged inside it, and the
                // path of that log is added to the wrapped message. Errors from before staging
                // existed carry no log path.
                diagLog.Add("Status: ERROR - " + ex.Message);
                if (Directory.Exists(staging))
                {
                    WriteDiagnosticsLog(staging, diagLog);
                }
                string logMsg = Directory.Exists(staging) ? "\nDiagnostics log retained safely at: " + Path.Combine(staging, "install-diagnostics.log") : "";
                throw new InvalidOperationException("Installation stopped safely: " + ex.Message + logMsg + "\nNo existing installation or saved work was overwritten.", ex);
            }
        }

        /// <summary>
        /// Tries fixed version folder names in order, skipping the current Version, and returns the
        /// first whose ".runtime" folder and install marker exist. The marker must not be a reparse
        /// point, must be at most 128 KiB, and must parse as a JSON object with the expected
        /// product value and a non-empty version. Any exception just skips that candidate, and null
        /// means none qualified.
        /// </summary>
        internal static string FindPreviousDestination(string releasesRoot)
        {
            string[] candidates = new string[] { Version, "1.0", "0.9", "0.8", "0.5", "0.1" };
            foreach (string candidate in candidates)
            {
                if (string.Equals(candidate, Version, StringComparison.OrdinalIgnoreCase)) continue;
                
                string candidatePath = Path.Combine(releasesRoot, candidate);
                string markerPath = Path.Combine(candidatePath, ".octovaultx-install.json");
                try
                {
                    if (!Directory.Exists(Path.Combine(candidatePath, ".runtime")) || !File.Exists(markerPath))
                        continue;
                    // Checking from ".runtime" upward also covers the candidate folder and the
                    // releases root for links.
                    CheckAncestors(Path.Combine(candidatePath, ".runtime"));
                    if ((File.GetAttributes(markerPath) & FileAttributes.ReparsePoint) != 0 || new FileInfo(markerPath).Length > 131072L)
                        continue;
                    
                    Dictionary<string, object> marker = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(markerPath));
                    object product;
                    object version;
                    if (marker != null && marker.TryGetValue("product", out product) && Convert.ToString(product) == "OCTOvaultX" &&
                        marker.TryGetValue("version", out version) && !string.IsNullOrEmpty(Convert.ToString(version)))
                        return candidatePath;
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Scans the disk on every read; InstallForm reads it once, when its fields are
        /// initialised.
        /// </summary>
        internal static string PreviousDestination
        {
            get
            {
                string releasesRoot = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PriveRen", "OCTOvaultX", "releases");
                return FindPreviousDestination(releasesRoot);
            }
        }

        /// <summary>
        /// Runs the upgrade tool from the new, already hash-verified folder. Paths are wrapped in
        /// double quotes, so the old path is refused if it contains a quote or line break. The new
        /// folder comes from a validated target whose segments cannot contain a quote. Waits up to
        /// 120000 ms (two minutes), kills the process on timeout, and treats any non-zero exit code
        /// as failure.
        /// </summary>
        private static void RunUpgradeMigration(string oldFolder, string newFolder, bool closePrevious)
        {
            string oldFull = Path.GetFullPath(oldFolder);
            if (oldFull.Contains("\"") || oldFull.Contains("\r") || oldFull.Contains("\n"))
                throw new InvalidOperationException("Invalid previous installation path.");
            string args = "-SourceInstallation \"" + oldFull + "\" -DestinationInstallation \"" + newFolder + "\"" + (closePrevious ? " -ClosePrevious" : "");
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = Path.Combine(newFolder, "runtime", "OCTOvaultX-Upgrade.exe"),
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (Process p = Process.Start(psi))
            {
                if (!p.WaitForExit(120000))
                {
                    try { p.Kill(); } catch {}
                    throw new InvalidOperationException("Saved-data migration timed out. The previous installation remains intact.");
                }
                if (p.ExitCode != 0)
                    throw new InvalidOperationException("Saved-data migration stopped safely. The previous installation remains intact.");
            }
        }

        /// <summary>
        /// Starts the launcher with the installation as its working directory and does not wait for
        /// it.
        /// </summary>
        internal static void Launch(string target)
        {
            string launcher = Path.Combine(target, "OCTOvaultX-Studio.exe");
            if (!File.Exists(launcher)) throw new IOException("The installed OCTOvaultX-Studio.exe launcher is missing.");
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = launcher,
                WorkingDirectory = target,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process.Start(psi);
        }
    }

    /// <summary>
    /// Single-window front end for Program.Install; the installing flag blocks a second run and
    /// blocks closing while the worker is busy.
    /// </summary>
    internal sealed class InstallForm : Form
    {
        private readonly TextBox destination = new TextBox();
        private readonly Button install = new Button();
        private readonly Button browse = new Button();
        private readonly CheckBox launch = new CheckBox();
        private readonly CheckBox migrate = new CheckBox();
        private readonly CheckBox eulaAccept = new CheckBox();
        private readonly Label status = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// Evaluated once when the form is built; the migrate checkbox and its note both rely on
        /// this value.
        /// </summary>
        private readonly string previousDestination = Program.PreviousDestination;
        private bool installing;

        internal InstallForm(bool noLaunch)
        {
            Text = "OCTOvaultX Free 1.0 — Setup";
            ClientSize = new Size(650, 565);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10F);
            BackColor = Color.FromArgb(248, 246, 240);

            Label heading = new Label { Text = "Your local AI brain time-machine.", Location = new Point(28, 24), Size = new Size(595, 40), Font = new Font("Georgia", 22F), ForeColor = Color.FromArgb(15, 45, 37) };
            Label edition = new Label { Text = Program.EditionSubtitle, Location = new Point(30, 76), Size = new Size(590, 32), ForeColor = Color.FromArgb(28, 25, 23), UseMnemonic = false };
            Label note = new Label { Text = "100% Local-First Custody: Your conversations, SQLite brains, and vaults stay strictly on your own drives and personal Google Cloud mount. Existing folders and saved work are never overwritten.", Location = new Point(30, 118), Size = new Size(590, 52), ForeColor = Color.FromArgb(120, 53, 15) };
            Label destinationLabel = new Label { Text = "Install into a new folder", Location = new Point(30, 188), Size = new Size(560, 24), Font = new Font("Segoe UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(28, 25, 23) };
            
            destination.Text = Program.DefaultDestination;
            destination.Location = new Point(30, 216);
            destination.Size = new Size(488, 27);
            
            browse.Text = "Browse...";
            browse.Location = new Point(527, 214);
            browse.Size = new Size(93, 31);
            // A fixed subfolder name is appended to the chosen folder, so the selected folder is
            // only a parent; if that subfolder already exists, ValidateDestination still refuses
            // it.
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "Choose a parent folder. A new OCTOvaultX-1.0-Free folder will be created inside.";
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        destination.Text = Path.Combine(dialog.SelectedPath, "OCTOvaultX-1.0-Free");
                }
            };

            migrate.Text = "Keep my saved license, vault settings, and backups from previous versions";
            migrate.Location = new Point(30, 265);
            migrate.Size = new Size(590, 26);
            // The box starts checked even when disabled; InstallClicked only honours it when it is
            // enabled.
            migrate.Enabled = previousDestination != null;
            migrate.Checked = true;

            Label migrateNote = new Label { Text = (previousDestination != null ? "Previous installation detected (" + Path.GetFileName(previousDestination) + "). Saved settings will be verified with SHA-256." : "Your existing vault settings and backups in your user profile are automatically preserved."), Location = new Point(30, 294), Size = new Size(590, 26), ForeColor = Color.FromArgb(80, 98, 94) };

            launch.Text = "Open OCTOvaultX Studio after installation";
            launch.Checked = !noLaunch;
            launch.Location = new Point(30, 328);
            launch.Size = new Size(590, 28);

            eulaAccept.Text = "I accept the 4-Pillar Legal Exemption Shield & EULA ($0.00 Free / $9.99 Pro Liability Cap)";
            eulaAccept.Checked = true;
            // The edition, agreement and status texts hold a literal "&", which would otherwise
            // mark a mnemonic and vanish.
            eulaAccept.UseMnemonic = false;
            eulaAccept.Location = new Point(30, 360);
            eulaAccept.Size = new Size(590, 28);
            // The agreement box gates the button only while idle, so toggling it mid-install
            // cannot re-enable Install.
            eulaAccept.CheckedChanged += delegate { if (!installing) install.Enabled = eulaAccept.Checked; };

            progress.Location = new Point(30, 412);
            progress.Size = new Size(590, 14);
            
            status.Location = new Point(30, 438);
            status.Size = new Size(425, 80);
            status.UseMnemonic = false;
            status.Text = "Ready to install. Existing folders and saved work will never be overwritten.";
            
            install.Text = "Install OCTOvaultX";
            install.Location = new Point(464, 444);
            install.Size = new Size(156, 44);
            install.BackColor = Color.FromArgb(31, 111, 92);
            install.ForeColor = Color.White;
            install.FlatStyle = FlatStyle.Flat;
            install.Click += InstallClicked;

            Controls.AddRange(new Control[] { heading, edition, note, destinationLabel, destination, browse, migrate, migrateNote, launch, eulaAccept, progress, status, install });
            // Closing is cancelled while the worker runs, so a half-built staging folder is not
            // abandoned mid-run.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (installing) e.Cancel = true;
            };
        }

        private void InstallClicked(object sender, EventArgs eventArgs)
        {
            // The destination and prior folder are copied into locals on the UI thread, so the
            // worker delegate never reads controls. closePrevious is passed as prior != null, so
            // every migration from the dialog also asks the tool to close the previous
            // installation.
            if (installing)
                return;
            string path = destination.Text;
            string prior = (migrate.Enabled && migrate.Checked) ? previousDestination : null;
            installing = true;
            install.Enabled = false;
            browse.Enabled = false;
            destination.Enabled = false;
            launch.Enabled = false;
            migrate.Enabled = false;
            
            status.Text = "Verifying isolated destination & SHA-256 payload…";
            // Started from the UI thread, BackgroundWorker raises ProgressChanged and
            // RunWorkerCompleted back on that thread, which is why those handlers update controls
            // directly.
            BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true };
            worker.DoWork += delegate(object s, DoWorkEventArgs e)
            {
                // An exception thrown by Install arrives as e.Error in RunWorkerCompleted instead
                // of crashing the worker thread.
                e.Result = Program.Install(path, delegate(int percent, string text)
                {
                    worker.ReportProgress(percent, text);
                }, prior, prior != null);
            };
            
            worker.ProgressChanged += delegate(object s, ProgressChangedEventArgs e)
            {
                progress.Value = e.ProgressPercentage;
                status.Text = (string)e.UserState;
            };
            
            worker.RunWorkerCompleted += delegate(object s, RunWorkerCompletedEventArgs e)
            {
                // On error the inputs are re-enabled for another attempt; Install comes back only
                // if the agreement is still checked, and migrate only if a previous installation
                // was found.
                installing = false;
                if (e.Error != null)
                {
                    status.Text = "Installation stopped safely.";
                    install.Enabled = eulaAccept.Checked;
                    browse.Enabled = true;
                    destination.Enabled = true;
                    launch.Enabled = true;
                    migrate.Enabled = (previousDestination != null);
                    MessageBox.Show(this, e.Error.Message, "OCTOvaultX 1.0 Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                
                status.Text = launch.Checked ? "Installed & verified. Launching OCTOvaultX Studio (http://127.0.0.1:7865)…" : "Installed & verified. Launch anytime via OCTOvaultX-Studio.exe.";
                install.Text = "Close";
                install.Enabled = true;
                // The original handler is detached so that the relabelled button now only closes
                // the form.
                install.Click -= InstallClicked;
                install.Click += delegate { Close(); };
                
                if (launch.Checked)
                {
                    // A launch failure does not undo the installation; it is reported as
                    // information with a pointer to the launcher in the installed folder.
                    try { Program.Launch((string)e.Result); }
                    catch (Exception launchEx)
                    {
                        MessageBox.Show(this, "Installation succeeded. You can open OCTOvaultX-Studio.exe directly from the installation folder.\n" + launchEx.Message, "OCTOvaultX 1.0", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
            };
            worker.RunWorkerAsync();
        }
    }
}
