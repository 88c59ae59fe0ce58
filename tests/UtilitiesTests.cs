using System;
using System.IO;
using Microsoft.Win32;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>Utilities' settings, server calls, machine facts and helpers on the stand-ins.</summary>
    public class UtilitiesTests
    {
        [Fact]
        public void AppConfigReadsEachSettingOrItsDefault()
        {
            using (ServerRun run = new ServerRun(extraConfig: "\r\n[PN]\r\nmodel=true\r\n"))
            {
                AppConfig config = AppConfig.GetInstance();
                Assert.Equal(run.Msp, config.GetMsp());
                Assert.Equal("5.0.0.1", config.GetVersion());
                Assert.EndsWith("/directUpdate", config.GetCheckUpdateUrl());
                Assert.True(config.ModelxPN());

                config.Initialize(Path.Combine(run.Dir, "missing.ini"));
                Assert.Equal("zh-CN", config.GetLanguageLocale());
                Assert.Equal(43200, config.GetTokenLife());
                Assert.Equal("https://ms5.evsavik.example/push", config.GetQueryPushMessageUrl());
                Assert.True(config.IsEulaEnabled());
                Assert.False(config.ModelxPN());
                Assert.False(config.IsCellularSupported());
            }
        }

        [Fact]
        public void UserConfigKeepsThePasswordEncryptedAndTheCellularFlagInTheRegistry()
        {
            using (ServerRun run = new ServerRun())
            {
                UserConfig user = UserConfig.GetInstance();
                user.Initialize(run.Dir + "\\User.ini");
                string name = "", password = "";
                Assert.False(user.GetAutoRegisterInfo(ref name, ref password));

                user.SetAutoRegisterInfo("HP_1", "secret");
                Assert.True(user.GetAutoRegisterInfo(ref name, ref password));
                Assert.Equal("secret", password);
                string stored = new IniFile(run.Dir + "\\User.ini").Read("autoregister", "password.5", "");
                Assert.Equal(8, Convert.FromBase64String(stored).Length);

                Assert.False(user.IsCellularAccepted());
                user.SetCellularAccepted(true);
                Assert.True(user.IsCellularAccepted());
                Assert.Equal(1, Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\DorvaTec\WinAppMgmt", "Cellular", 0));
            }
        }

        [Fact]
        public void WebServerRegistersLogsInRefreshesAndLogsOut()
        {
            using (new ServerRun())
            {
                string error = "", code = "", token = "", id = "", commToken = "", ip = "", server = "", relay = "";
                int count = 0;
                Assert.True(WebServer.AutoRegister("HP_1", "pw&x+y", "eservicesds", "hp", "SN1", "PN1", "Model", "1705282200", ref error));
                Assert.False(WebServer.Login("HP_1", "pw", "eservicesds", "hp", "", ref token, ref id, ref commToken, ref ip, ref server, ref relay, ref count, "", ref code, ref error));
                Assert.True(WebServer.Login("HP_1", "pw&x+y", "eservicesds", "hp", "", ref token, ref id, ref commToken, ref ip, ref server, ref relay, ref count, "", ref code, ref error));
                Assert.Equal("200", code);
                Assert.Equal(1, count);

                string refreshed = token;
                Assert.True(WebServer.RefreshToken(ref refreshed, "HP_1", "eservicesds", "hp"));
                Assert.NotEqual(token, refreshed);
                Assert.False(WebServer.Logout(token));
                Assert.True(WebServer.Logout(refreshed));
            }
        }

        [Fact]
        public void WebServerAnswersTellEachCase()
        {
            using (ServerRun run = new ServerRun())
            {
                string error = "", code = "", token = "", id = "", commToken = "", ip = "", server = "", relay = "";
                int count = 0;
                WebServer.AutoRegister("HP_1", "pw", "eservicesds", "hp", "", "", "", "0", ref error);
                Assert.True(WebServer.AutoRegisterEx("HP_1", "pw", "eservicesds", "hp", "", "", "", "0", "", ref code, ref error));
                Assert.Equal("702", code);
                Assert.False(WebServer.AutoRegisterEx("", "pw", "eservicesds", "hp", "", "", "", "0", "", ref code, ref error));
                Assert.Equal("Register : 400", error);

                Assert.False(WebServer.Login("HP_1", "wrong", "eservicesds", "hp", "", ref token, ref id, ref commToken, ref ip, ref server, ref relay, ref count, "", ref code, ref error));
                Assert.False(WebServer.Login("HP_9", "pw", "eservicesds", "hp", "", ref token, ref id, ref commToken, ref ip, ref server, ref relay, ref count, "", ref code, ref error));

                bool notExist = false;
                Assert.True(WebServer.CopyAccount("HP_9", "pw", "HP_2", "pw2", "SN2", ref notExist, ref error));
                Assert.True(notExist);
                Assert.True(WebServer.CopyAccount("HP_1", "pw", "HP_2", "pw2", "SN2", ref notExist, ref error));
                Assert.False(notExist);

                Assert.True(WebServer.BindUWPUser("HP_2", "uwp_1", "hp", "uwp"));
                Assert.True(WebServer.BindUWPUser("HP_2", "uwp_1", "hp", "uwp"));
                Assert.False(WebServer.BindUWPUser("HP_9", "uwp_1", "hp", "uwp"));

                Assert.True(WebServer.UploadWinInstallTime("HP_2", "1705282200", ref error));
                Assert.False(WebServer.UploadWinInstallTime("HP_9", "1705282200", ref error));

                Assert.True(WebServer.Update("HP_2", "hp", "eservicesds", "HP_3", "hp", "eservicesds", "SN2", "PN", "Model", ref error));
                Assert.True(WebServer.Login("HP_3", "pw2", "eservicesds", "hp", "", ref token, ref id, ref commToken, ref ip, ref server, ref relay, ref count, "", ref code, ref error));

                Assert.True(WebServer.AdClick("HP_3", "http://127.0.0.1/ad?id=1", "hp", "eservicesds", "0"));
                Assert.Equal("http://127.0.0.1/ad?id=1", Base64.Decode("utf-8", run.Server.Records.Find(r => r.Key == "click").Value["ad_url"]));
            }
        }

        [Fact]
        public void WebServerUploadsAFileThatDownloadsAsATool()
        {
            using (ServerRun run = new ServerRun())
            {
                string file = run.Dir + "\\tool.cmd", back = Path.Combine(run.Dir, "back.cmd"), error = "";
                File.WriteAllText(file, "echo ok\r\n");
                string name = WebServer.UploadFile("c_HP_1", file, ref error);
                Assert.Equal("c_HP_1_tool.cmd", name);
                Assert.True(WebServer.DownloadCmdTool(name, back));
                Assert.Equal("echo ok\r\n", File.ReadAllText(back));
                Assert.False(WebServer.DownloadCmdTool("none", back));
            }
        }

        [Fact]
        public void WMIHelperGivesTheMachineFacts()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(ServerRun.Root, "stubs", "System.Management", "machine.ini"));
            using (ServerRun run = new ServerRun())
            {
                Assert.Equal("3C6D8PA#AB2", WMIHelper.GetPN());
                Assert.Equal("HP EliteBook 840 G8", WMIHelper.GetDeviceType());
                AppConfig.GetInstance().Initialize(run.ConfigFile.Replace("Config.ini", "PN.ini"));
                File.WriteAllText(run.ConfigFile.Replace("Config.ini", "PN.ini"), "[PN]\r\nmodel=1\r\n");
                Assert.Equal("HP EliteBook 840 G8", WMIHelper.GetPN());
                Assert.Equal("3C6D8PA#AB2", WMIHelper.GetDeviceType());

                Assert.Equal("HP", WMIHelper.GetManufacturer());
                Assert.Equal("00:E0:4C:68:00:01", WMIHelper.GetMacAddress());
                Assert.Equal(new[] { "00:E0:4C:68:00:01" }, WMIHelper.GetMacAddressList());
                Assert.Equal("1705282200", WMIHelper.GetWinInstallTime());
                Assert.Equal("20240115093000.000000+480", WMIHelper.GetWinInstallTimeString());
                Assert.Equal("10.0.22631", WMIHelper.GetWinVersion());
                Assert.Equal("480", WMIHelper.GetCurrentTimeZone());
            }
            Environment.SetEnvironmentVariable("WMI_DATA", null);
        }

        [Fact]
        public void WMIHelperFindsAnAddressOverriddenInTheDriverKey()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(ServerRun.Root, "stubs", "System.Management", "machine.ini"));
            const string adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}";
            using (RegistryKey driver = Registry.LocalMachine.CreateSubKey(adapters + @"\0001"))
            {
                driver.SetValue("ComponentId", @"pci\ven_8086&dev_15f3");
                Assert.False(WMIHelper.IsMacAddressDirty());
                driver.SetValue("NetworkAddress", "02E04C680002");
                Assert.True(WMIHelper.IsMacAddressDirty());
            }
            Registry.LocalMachine.DeleteSubKeyTree(adapters);
            Environment.SetEnvironmentVariable("WMI_DATA", null);
        }

        [Fact]
        public void CommonFindsACellularInterfaceThroughNetsh()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(ServerRun.Root, "stubs") + ":" + path);
            try
            {
                Assert.False(Common.IsCellularPresent());
                Environment.SetEnvironmentVariable("NETSH_MBN_INTERFACE", "Cellular");
                Assert.True(Common.IsCellularPresent());
            }
            finally
            {
                Environment.SetEnvironmentVariable("NETSH_MBN_INTERFACE", null);
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void HelpersReadXmlAndEncode()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<config><product name=\"EvsaVik\" version=\"5.0.0.1\"/></config>");
            Assert.Equal("5.0.0.1", Common.GetXmlString(file, "/config/product", "version"));
            File.Delete(file);

            Assert.Equal("e55982ac9f6f6d7c", PasswordHelper.Transform("secret"));
            Assert.Equal("RXZzYVZpaw==", Base64.Encode("utf-8", "EvsaVik"));
            Assert.Equal("EvsaVik", Base64.Decode("utf-8", "RXZzYVZpaw=="));
        }
    }
}
