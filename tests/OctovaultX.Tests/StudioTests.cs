using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using OctovaultXSetup;
using Xunit;

namespace OctovaultX.Tests
{
    /// <summary>Tests that start an engine share port 7865, so they run one at a time.</summary>
    [Collection("Studio port 7865")]
    public class StudioTests
    {
        internal static Dictionary<string, object> Receipt(string installation)
        {
            string path = Path.Combine(installation, ".runtime", "studio-launch-status.json");
            // JavaScriptSerializer gives small JSON numbers as int and booleans as bool, which is
            // why callers cast enginePid to int and compare against true and false.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        }

        internal static void EndEngine(Dictionary<string, object> receipt)
        {
            // GetProcessById throws ArgumentException when no process has that id, so an engine
            // that already ended is ignored. Callers run this in finally so a failed assertion
            // does not leave port 7865 bound for the next test.
            try { Process.GetProcessById((int)receipt["enginePid"]).Kill(); } catch (ArgumentException) { }
        }

        [Fact]
        public async Task StudioStartsTheEngineAndWritesItsReceipt()
        {
            string installation = Program.Install(Path.Combine(Run.NewFolder(), "OCTOvaultX"), null);
            Assert.Equal(0, Run.Mono(Path.Combine(installation, "OCTOvaultX-Studio.exe"), "--no-browser"));
            Dictionary<string, object> receipt = Receipt(installation);
            try
            {
                Assert.Equal(true, receipt["ready"]);
                Assert.Equal(false, receipt["headlessCheck"]);
                Assert.True((int)receipt["enginePid"] > 0);
                Assert.Equal("http://127.0.0.1:7865", receipt["studioUrl"]);
                // The root URL must serve exactly the installed dashboard file's text.
                using (HttpClient client = new HttpClient())
                    Assert.Equal(File.ReadAllText(Path.Combine(installation, "octovaultx_dashboard.html")),
                        await client.GetStringAsync("http://127.0.0.1:7865/"));
            }
            finally { EndEngine(receipt); }
        }

        [Fact]
        public void HeadlessCheckStartsNoEngineAndAMissingOrFailingEngineFails()
        {
            string installation = Program.Install(Path.Combine(Run.NewFolder(), "OCTOvaultX"), null);
            string studio = Path.Combine(installation, "OCTOvaultX-Studio.exe");
            Assert.Equal(0, Run.Mono(studio, "--headless-check"));
            Dictionary<string, object> receipt = Receipt(installation);
            Assert.Equal(true, receipt["headlessCheck"]);
            Assert.Equal(0, receipt["enginePid"]);

            // Removing .runtime first lets the later assertions prove that a failed launch does
            // not recreate it.
            Directory.Delete(Path.Combine(installation, ".runtime"), true);
            // An engine that exits at once, as the upgrade tool does on "--serve", never binds the port.
            File.Copy(Path.Combine(installation, "runtime", "OCTOvaultX-Upgrade.exe"), Path.Combine(installation, "octovaultx.exe"), true);
            Assert.Equal(1, Run.Mono(studio, "--no-browser"));
            Assert.False(Directory.Exists(Path.Combine(installation, ".runtime")));

            File.Delete(Path.Combine(installation, "octovaultx.exe"));
            // With no engine executable at all, the studio also exits 1 and writes no receipt.
            Assert.Equal(1, Run.Mono(studio, "--no-browser"));
            Assert.False(Directory.Exists(Path.Combine(installation, ".runtime")));
        }
    }
}
