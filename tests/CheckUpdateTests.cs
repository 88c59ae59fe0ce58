using System;
using System.Diagnostics;
using System.IO;
using CheckUpdate;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>Program.CheckUpdate asks the server named by [urls] checkUpdate in the app config.</summary>
    public class CheckUpdateTests
    {
        [Fact]
        public void CheckUpdateTellsANewVersionFromTheLatestAndFromNoServer()
        {
            string package = "";
            using (ServerRun run = new ServerRun("5.1.0.0"))
            {
                Assert.True(Program.CheckUpdate(run.Msp, "hp", "5.0.0.1", ref package));
                Assert.StartsWith("http://127.0.0.1:", package);
                Assert.Contains("5.1.0.0", package);

                Assert.True(Program.CheckUpdate(run.Msp, "hp", "5.1.0.0", ref package));
                Assert.Equal("", package);
            }
            package = "";
            Assert.False(Program.CheckUpdate("eservicesds", "hp", "5.0.0.1", ref package));
        }

        [Fact]
        public void WithNoConfigBesideItAProductKeyWithoutAppPathIsPassedOver()
        {
            string exe = Path.Combine(ServerRun.Root, "001_CheckUpdate", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
            string dir = Path.Combine(Path.GetTempPath(), "cu" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(exe))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WOW6432Node\DorvaTec\EvsaVik5\NoPath").Close();
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo("xvfb-run", "-a mono CheckUpdate.exe") { WorkingDirectory = dir, UseShellExecute = false }))
                {
                    Assert.True(process.WaitForExit(60000));
                    Assert.Equal(0, process.ExitCode);
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node\DorvaTec\EvsaVik5\NoPath");
                Directory.Delete(dir, true);
            }
        }
    }
}
