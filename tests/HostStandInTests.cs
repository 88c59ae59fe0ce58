using System;
using System.IO;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>Utilities' own classes running on the kernel32 and WMI stand-ins.</summary>
    public class HostStandInTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "ini" + Guid.NewGuid().ToString("N"));

        public HostStandInTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        [Fact]
        public void IniFileWritesAndReadsBackThroughBackslashPath()
        {
            IniFile ini = new IniFile(dir + "\\Config.ini");
            ini.Write("product", "name", "EvsaVik");
            ini.Write("work", "delay", 7);
            ini.Write("PRODUCT", "Name", "Renamed");

            Assert.Equal("Renamed", ini.Read("Product", "NAME", "x"));
            Assert.Equal(7, ini.Read("work", "delay", 5));
            Assert.Equal("fallback", ini.Read("product", "missing", "fallback"));
            Assert.Equal(3, ini.Read("nosection", "delay", 3));
            Assert.Single(File.ReadAllLines(Path.Combine(dir, "Config.ini")), l => l.StartsWith("name=", StringComparison.OrdinalIgnoreCase));
        }

        [Fact]
        public void IniFileWriteDoesNotCreateTheFolder()
        {
            IniFile ini = new IniFile(dir + "\\missing\\Config.ini");
            ini.Write("message", "id", "5");
            Assert.False(Directory.Exists(Path.Combine(dir, "missing")));
            Assert.Equal("0", ini.Read("message", "id", "0"));
        }

        [Fact]
        public void WmiHelperReadsTheMachineDataFile()
        {
            string data = Path.Combine(dir, "machine.ini");
            File.WriteAllText(data, "[Win32_Bios]\nSerialNumber=5CD01\n\nSerialNumber=X2\n\n[Win32_OperatingSystem]\nCaption=Microsoft Windows 11 Pro\nCurrentTimeZone=480\n");
            Environment.SetEnvironmentVariable("WMI_DATA", data);
            try
            {
                Assert.Equal("5CD01X2", WMIHelper.GetSN());
                Assert.Equal("Microsoft Windows 11 Pro", WMIHelper.GetWinCaption());
            }
            finally
            {
                Environment.SetEnvironmentVariable("WMI_DATA", null);
            }
        }
    }
}
