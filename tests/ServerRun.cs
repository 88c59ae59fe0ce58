using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The server stand-in on a free port, and the shipped app config rewritten beside it with its
    /// urls pointed at that port and a msp of its own; Utilities' AppConfig is initialised with it.
    /// </summary>
    sealed class ServerRun : IDisposable
    {
        public readonly Stubs.Server Server;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "run" + Guid.NewGuid().ToString("N"));
        public readonly string Msp = "m" + Guid.NewGuid().ToString("N").Substring(0, 8);
        public string ConfigFile => Path.Combine(Dir, "Config", "Config.ini");
        public string UserConfigDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvsaVik", "hp_" + Msp);

        public static string Root
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Client.slnx")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public ServerRun(string latest = "5.0.0.1", string messages = null, string extraConfig = "")
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(Dir, "Config"));
            string shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Config", "Config.ini"));
            File.WriteAllText(ConfigFile, shipped.Replace(":8765/", ":" + port + "/").Replace("msp=eservicesds", "msp=" + Msp) + extraConfig);
            string file = null;
            if (messages != null)
                File.WriteAllText(file = Path.Combine(Dir, "messages.xml"), "<messages>" + messages + "</messages>");
            Server = new Stubs.Server(port, latest, file);
            Server.Start();
            Utilities.AppConfig.GetInstance().Initialize(ConfigFile);
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(Dir, true);
            if (Directory.Exists(UserConfigDir))
                Directory.Delete(UserConfigDir, true);
        }
    }
}
