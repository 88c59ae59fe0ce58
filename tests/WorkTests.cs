using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Utilities;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PLibrary's push-message work run as the host runs it: the host example in a process of its
    /// own, against the server stand-in and the sample machine of the WMI stand-in.
    /// </summary>
    public class WorkTests
    {
        static readonly string[] Fields = { "id", "ad_url", "account", "push_type", "begin_time", "end_time", "pc_type", "memory", "memory_hz", "hd", "hd_type", "cpu", "sn", "pn", "msp_code", "target_region", "target_city", "region", "city", "user_type", "name", "last_login_time", "register_time", "effective_time", "effective_end_time", "position", "width", "height", "pop_num" };

        // A message that passes every filter unless the settings ("field=value;...") change it.
        // PAST and FUTURE stand for Unix times a day before and after now.
        static string Message(int id, string settings)
        {
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
            var values = Fields.ToDictionary(f => f, f => "");
            values["id"] = id.ToString();
            values["ad_url"] = "http://127.0.0.1/ad/" + id;
            values["push_type"] = values["user_type"] = values["effective_time"] = values["position"] = "0";
            values["width"] = "400";
            values["height"] = "300";
            values["pop_num"] = "1";
            foreach (string pair in settings.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                values[pair.Split('=')[0]] = pair.Split('=')[1].Replace("PAST", (now - 86400).ToString()).Replace("FUTURE", (now + 86400).ToString());
            return "<think>" + string.Concat(values.Select(v => "<" + v.Key + ">" + v.Value + "</" + v.Key + ">")) + "</think>";
        }

        // Five messages for another msp lead to the case message, the sixth and last that one
        // run examines, so the result it stores is the case's own.
        static string Messages(string caseSettings)
        {
            return string.Concat(Enumerable.Range(1, 5).Select(i => Message(i, "msp_code=othermsp"))) + Message(6, caseSettings);
        }

        static IniFile RunHost(ServerRun run, int step, string userConfig)
        {
            string host = Path.Combine(ServerRun.Root, "002_PLibrary", "Host", "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48");
            foreach (string file in Directory.GetFiles(host))
                File.Copy(file, Path.Combine(run.Dir, Path.GetFileName(file)));
            Directory.CreateDirectory(run.UserConfigDir);
            File.WriteAllText(Path.Combine(run.UserConfigDir, "Config.ini"), userConfig.Replace("\n", "\r\n"));
            ProcessStartInfo start = new ProcessStartInfo("mono", "PLibraryHost.exe " + step) { WorkingDirectory = run.Dir, UseShellExecute = false };
            start.EnvironmentVariables["WMI_DATA"] = Path.Combine(ServerRun.Root, "stubs", "System.Management", "machine.ini");
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process process = Process.Start(start))
                Assert.True(process.WaitForExit(60000));
            return new IniFile(Path.Combine(run.UserConfigDir, "Config.ini"));
        }

        // The line Work.cs stores as the result for the check that follows the marker.
        static int LineAfter(string marker)
        {
            string[] lines = File.ReadAllLines(Path.Combine(ServerRun.Root, "002_PLibrary", "src", "Work.cs"));
            int i = Array.FindIndex(lines, l => l.Contains(marker));
            while (!lines[i].Contains("GetCurrentLineNumber()"))
                i++;
            return i + 1;
        }

        [Fact]
        public void StepZeroReportsTheLocationAndOpensTheMessageThatPassesEveryFilter()
        {
            using (ServerRun run = new ServerRun(messages: Messages("pc_type=hp elitebook 840 G8;memory=16;hd=200;hd_type=ssd;cpu=intel")))
            {
                IniFile user = RunHost(run, 0, "[autoregister]\nname.5=HP_demo\n");

                var location = Assert.Single(run.Server.Records, r => r.Key == "locate").Value;
                Assert.Equal("HP_demo", location["account"]);
                Assert.Equal(run.Msp, location["msp_code"]);
                Assert.Equal("6", user.Read("message", "id", ""));
                Assert.NotEqual("", user.Read("message", "time", ""));
            }
        }

        [Theory]
        [InlineData("msp_code=othermsp", "if (mspNode.InnerText.Length > 0", "6")]
        [InlineData("push_type=1;begin_time=FUTURE;end_time=FUTURE", "< beginTime)", "5")]
        [InlineData("push_type=1;begin_time=PAST;end_time=PAST", "> endTime)", "6")]
        [InlineData("pc_type=HP ProBook 450 G9", "if (!modelOk)", "6")]
        [InlineData("memory=8", "if (memory > ", "6")]
        [InlineData("hd_type=hdd", "if (!hdTypeOk)", "6")]
        [InlineData("cpu=amd", "if (!cpuOk)", "6")]
        [InlineData("pop_num=0", "if (int.Parse(popNumNode.InnerText) <= 0)", "5")]
        [InlineData("width=wide", "int width = int.Parse(widthNode.InnerText);", "5")]
        public void EachFilterEndsTheMessageWhereItsCodeSays(string settings, string marker, string storedId)
        {
            using (ServerRun run = new ServerRun(messages: Messages(settings)))
            {
                IniFile user = RunHost(run, 1, "[autoregister]\nname.5=HP_demo\n");

                Assert.Equal(LineAfter(marker), user.Read("message", "result", 0));
                Assert.Equal(storedId, user.Read("message", "id", ""));
                Assert.Equal("", user.Read("message", "time", ""));
                Assert.Empty(run.Server.Records);
            }
        }

        [Fact]
        public void ARunStopsBeforeAskingWhenThrottledOrUnregistered()
        {
            using (ServerRun run = new ServerRun(messages: Messages("")))
            {
                IniFile user = RunHost(run, 1, "[autoregister]\nname.5=HP_demo\n[message]\nid=0\ntime=" + DateTime.Now + "\n");
                Assert.Equal(LineAfter("if (ts.TotalMinutes < 240)"), user.Read("message", "result", 0));
                Assert.Equal("0", user.Read("message", "id", ""));
            }
            using (ServerRun run = new ServerRun(messages: Messages("")))
            {
                IniFile user = RunHost(run, 1, "[autoregister]\nname.5=HP_demo\n[message]\nid=0\ntime=not a time\n");
                Assert.Equal("6", user.Read("message", "id", ""));
            }
            using (ServerRun run = new ServerRun(messages: Messages("")))
            {
                IniFile user = RunHost(run, 0, "[message]\nid=0\n");
                Assert.Equal(LineAfter("if (!Utilities.UserConfig.GetInstance().GetUserName(ref name))"), user.Read("message", "result", 0));
                Assert.Equal("0", user.Read("message", "id", ""));
                Assert.Empty(run.Server.Records);
            }
        }

        [Fact]
        public void AnEmptyThinkMovesTheIdOn()
        {
            using (ServerRun run = new ServerRun(messages: ""))
            {
                IniFile user = RunHost(run, 1, "[autoregister]\nname.5=HP_demo\n[message]\nid=3\n");
                Assert.Equal(LineAfter("if (!messageNode.HasChildNodes)"), user.Read("message", "result", 0));
                Assert.Equal("9", user.Read("message", "id", ""));
            }
        }
    }
}
