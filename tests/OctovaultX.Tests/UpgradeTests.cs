/*
 * Checks upgrading from an earlier installation. Setup given --upgrade-from copies the old
 * .runtime data, logs the source path, and with --close-previous ends the engine the old studio
 * started. Migrating from a folder that is no installation must exit 1 and leave no target. It
 * must instead keep one "new.installing-*" staging folder whose log reports the error.
 * FindPreviousDestination is checked to pick the right earlier release among sibling folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using OctovaultXSetup;
using Xunit;

namespace OctovaultX.Tests
{
    /// <summary>
    /// Shares the collection with StudioTests because it also starts an engine on port 7865.
    /// </summary>
    [Collection("Studio port 7865")]
    public class UpgradeTests
    {
        [Fact]
        public void UpgradeMigratesSavedDataAndClosesThePreviousEngine()
        {
            string folder = Run.NewFolder();
            string old = Program.Install(Path.Combine(folder, "old"), null);
            Assert.Equal(0, Run.Mono(Path.Combine(old, "OCTOvaultX-Studio.exe"), "--no-browser"));
            Dictionary<string, object> receipt = StudioTests.Receipt(old);
            // A settings file written into the old .runtime stands for user data that migration
            // must carry into the new one.
            File.WriteAllText(Path.Combine(old, ".runtime", "vault-settings.json"), "{\"vault\":\"mine\"}");
            string target = Path.Combine(folder, "new");
            try
            {
                Assert.Equal(0, Run.Mono(Run.Setup, "--extract-to", target, "--upgrade-from", old, "--close-previous", "--no-launch"));
                Assert.Equal("{\"vault\":\"mine\"}", File.ReadAllText(Path.Combine(target, ".runtime", "vault-settings.json")));
                Assert.Contains("UpgradeMigratedFrom: " + old, File.ReadAllText(Path.Combine(target, "install-diagnostics.log")));
                // Ending the engine can lag, so this polls for up to 5 seconds until
                // GetProcessById throws ArgumentException, meaning the pid is gone; each found
                // Process is disposed.
                Assert.True(SpinWait.SpinUntil(() =>
                {
                    try { Process.GetProcessById((int)receipt["enginePid"]).Dispose(); return false; }
                    catch (ArgumentException) { return true; }
                }, 5000), "the previous engine still runs");
            }
            finally { StudioTests.EndEngine(receipt); }
        }

        [Fact]
        public void FailedMigrationLeavesNoTarget()
        {
            string folder = Run.NewFolder();
            string old = Directory.CreateDirectory(Path.Combine(folder, "old")).FullName;
            string target = Path.Combine(folder, "new");
            // The old folder is empty, with no install record or .runtime, so migration fails.
            Assert.Equal(1, Run.Mono(Run.Setup, "--extract-to", target, "--upgrade-from", old, "--no-launch"));
            Assert.False(Directory.Exists(target));
            // Assert.Single also demands exactly one staging folder matching the target name plus
            // ".installing-".
            string staging = Assert.Single(Directory.GetDirectories(folder, "new.installing-*"));
            Assert.Contains("Status: ERROR", File.ReadAllText(Path.Combine(staging, "install-diagnostics.log")));
        }

        [Fact]
        public void FindPreviousDestinationTakesTheFirstValidEarlierRelease()
        {
            string releases = Run.NewFolder();
            // Creates a release folder with .runtime and an install record naming product and
            // version.
            Action<string, string> release = (version, product) =>
            {
                Directory.CreateDirectory(Path.Combine(releases, version, ".runtime"));
                File.WriteAllText(Path.Combine(releases, version, ".octovaultx-install.json"), "{\"product\":\"" + product + "\",\"version\":\"" + version + "\"}");
            };
            release(Program.Version, "OCTOvaultX");
            release("1.0", "Other");
            Directory.CreateDirectory(Path.Combine(releases, "0.9"));
            File.WriteAllText(Path.Combine(releases, "0.9", ".octovaultx-install.json"), "{\"product\":\"OCTOvaultX\",\"version\":\"0.9\"}");
            release("0.8", "OCTOvaultX");
            release("0.5", "OCTOvaultX");
            // The current version, a different product and 0.9 without .runtime are all skipped,
            // so 0.8 is chosen ahead of 0.5.
            Assert.Equal(Path.Combine(releases, "0.8"), Program.FindPreviousDestination(releases));
        }
    }
}
