/*
 * Exercises the setup program in two ways. It runs the unattended extract through mono and checks
 * every written file against the manifest embedded in the setup assembly, by SHA-256 hash and byte
 * length. It also calls Install and SafeRelative directly to check which destinations and relative
 * paths are refused. Each test works in its own temp folder and asserts that failures leave
 * nothing behind in or beside the target.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using OctovaultXSetup;
using Xunit;

namespace OctovaultX.Tests
{
    public class SetupTests
    {
        [Fact]
        public void UnattendedInstallExtractsTheVerifiedPayloadIntoANewFolder()
        {
            string target = Path.Combine(Run.NewFolder(), "OCTOvaultX");
            Assert.Equal(0, Run.Mono(Run.Setup, "--extract-to", target, "--no-launch"));

            string manifest = File.ReadAllText(Path.Combine(target, "OCTOVAULTX-PAYLOAD-MANIFEST.tsv"));
            // The manifest written into the target must equal the embedded "payload.manifest"
            // resource text, so the installer copies it unchanged.
            using (StreamReader embedded = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("payload.manifest")))
                Assert.Equal(embedded.ReadToEnd(), manifest);
            // Each line is tab separated: column 0 is lowercase hex SHA-256, column 1 is byte
            // length, and column 2 is the forward-slash path relative to the target.
            // RemoveEmptyEntries drops the empty piece after a trailing newline.
            string[][] lines = manifest.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToArray();
            // Sorting case-insensitively makes the check independent of manifest order, and the
            // expected list fixes exactly five payload files, so adding a file means updating it.
            Assert.Equal(new[] { ".octovaultx-install.json", "OCTOvaultX-Studio.exe", "octovaultx.exe", "octovaultx_dashboard.html", "runtime/OCTOvaultX-Upgrade.exe" },
                lines.Select(l => l[2]).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));
            foreach (string[] line in lines)
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(target, line[2]));
                using (SHA256 sha = SHA256.Create())
                    Assert.Equal(line[0], BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant());
                Assert.Equal(long.Parse(line[1]), bytes.Length);
            }
            Assert.EndsWith("Status: SUCCESS", File.ReadAllText(Path.Combine(target, "install-diagnostics.log")).TrimEnd());
            // The parent must hold only the target, so no staging or other leftover folder
            // survives a successful install.
            Assert.Equal(new[] { target }, Directory.GetDirectories(Path.GetDirectoryName(target)));
        }

        [Fact]
        public void InstallIntoAnExistingFolderChangesNothing()
        {
            string target = Directory.CreateDirectory(Path.Combine(Run.NewFolder(), "OCTOvaultX")).FullName;
            File.WriteAllText(Path.Combine(target, "saved-work.txt"), "mine");
            // An existing target makes setup exit 1, and the asserts below show it neither adds
            // nor alters anything there or beside it.
            Assert.Equal(1, Run.Mono(Run.Setup, "--extract-to", target, "--no-launch"));
            Assert.Equal(new[] { Path.Combine(target, "saved-work.txt") }, Directory.GetFileSystemEntries(target));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "saved-work.txt")));
            Assert.Equal(new[] { target }, Directory.GetDirectories(Path.GetDirectoryName(target)));
        }

        [Fact]
        public void OptionErrorsExitWithOne()
        {
            string folder = Run.NewFolder();
            // Rejected here: an unknown option, a repeated --extract-to, --close-previous on its
            // own, and --extract-to with no value after it.
            Assert.Equal(1, Run.Mono(Run.Setup, "--bogus"));
            Assert.Equal(1, Run.Mono(Run.Setup, "--extract-to", Path.Combine(folder, "a"), "--extract-to", Path.Combine(folder, "b"), "--no-launch"));
            Assert.Equal(1, Run.Mono(Run.Setup, "--close-previous"));
            Assert.Equal(1, Run.Mono(Run.Setup, "--no-launch", "--extract-to"));
            // None of the refused runs may create the "a" or "b" folders.
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void DestinationRules()
        {
            string folder = Run.NewFolder();
            // A relative path and "/ab" throw InvalidOperationException, while a reserved device
            // name and a trailing dot throw InvalidDataException; none may write anything.
            Assert.Throws<InvalidOperationException>(() => Program.Install("relative/OCTOvaultX", null));
            Assert.Throws<InvalidOperationException>(() => Program.Install("/ab", null));
            Assert.Throws<InvalidDataException>(() => Program.Install(Path.Combine(folder, "nul"), null));
            Assert.Throws<InvalidDataException>(() => Program.Install(Path.Combine(folder, "vault."), null));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void SafeRelativeRefusesUnsafePaths()
        {
            // A plain forward-slash relative path comes back unchanged.
            Assert.Equal("runtime/OCTOvaultX-Upgrade.exe", Program.SafeRelative("runtime/OCTOvaultX-Upgrade.exe"));
            // Refused cases: empty, rooted, backslash, drive-style colon, dot-dot and empty
            // segments, trailing slash, wildcard and control characters, a reserved device name
            // even with an extension, a trailing space, and a 201-character path.
            foreach (string path in new[] { "", "/etc/passwd", "runtime\\x.exe", "c:x", "a/../b", "a//b", "runtime/", "a?b", "tab\there", "com1.txt", "trail ", new string('a', 201) })
                Assert.Throws<InvalidDataException>(() => Program.SafeRelative(path));
        }
    }
}
