using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Net;
using System.Windows.Controls;
using System.Resources;
using System.Reflection;

namespace CheckUpdate
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Carries the update details from the server reply; the JavaScriptSerializer maps JSON
        /// keys onto these property names, so the names must match the keys exactly.
        /// </summary>
        public struct PackageResult
        {
            public string download_url { get; set; }
            public string update_note { get; set; }
        }

        /// <summary>
        /// Full reply shape. It is parsed only after CheckUpdateMiniResult has reported code 200.
        /// </summary>
        public struct CheckUpdateResult
        {
            public int ResultCode { get; set; }
            public string ResultMsg { get; set; }
            public PackageResult ResultContent { get; set; }
        }

        /// <summary>
        /// Reduced reply shape, parsed first. The success code can be read even when the content
        /// part of the reply does not map onto PackageResult.
        /// </summary>
        public struct CheckUpdateMiniResult
        {
            public int ResultCode { get; set; }
            public string ResultMsg { get; set; }
        }

        /// <summary>
        /// product is used as the message box title. package and note are filled by CheckUpdate
        /// through ref; after a successful check, an empty package means there is no newer version.
        /// </summary>
        public string product = "";
        public string package = "";
        public string note = "";

        protected override void OnStartup(StartupEventArgs e)
        {
            bool silent = false;

            // The first element is the program path. It is scanned too but would not normally
            // match the case-insensitive /silentif or -silentif switch.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Count() > 0)
            {
                for (int i = 0; i < args.Count(); i++)
                {
                    if (args[i].ToLower() == "/silentif" || args[i].ToLower() == "-silentif")
                    {
                        silent = true;
                    }
                }
            }

            string appConfigFile = "";
            appConfigFile = AppDomain.CurrentDomain.BaseDirectory;

            // Removes any trailing separator, which BaseDirectory normally has, so the appended
            // relative path does not produce a doubled backslash.
            appConfigFile = appConfigFile.TrimEnd(new char[] { Path.DirectorySeparatorChar });
            appConfigFile += @"\Config\Config.ini";

            // When there is no config next to the executable, installed products are searched
            // through their registry AppPath values. The 32-bit view under WOW6432Node is searched
            // before the native key, and the first subkey whose AppPath holds Config\Config.ini
            // wins.
            if (!File.Exists(appConfigFile))
            {
                // An empty string marks "not found" for the checks that follow.
                appConfigFile = "";

                // Win x64
                using RegistryKey products_x64 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\DorvaTec\EvsaVik5");
                if (products_x64 != null)
                {
                    string[] product_names = products_x64.GetSubKeyNames();
                    foreach (string product_name in product_names)
                    {
                        using RegistryKey product_keys = products_x64.OpenSubKey(product_name);
                        // Subkeys without an AppPath value are skipped rather than failing on
                        // ToString.
                        if (product_keys != null && product_keys.GetValue("AppPath") != null)
                        {
                            string _appConfigFile = product_keys.GetValue("AppPath").ToString().TrimEnd(new char[] { Path.DirectorySeparatorChar });
                            _appConfigFile += @"\Config\Config.ini";
                            if (File.Exists(_appConfigFile))
                            {
                                appConfigFile = _appConfigFile;
                                break;
                            }
                        }
                    }
                }

                // Win x32
                if (appConfigFile == "")
                {
                    using RegistryKey products_x32 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\DorvaTec\EvsaVik5");
                    if (products_x32 != null)
                    {
                        string[] product_names = products_x32.GetSubKeyNames();
                        foreach (string product_name in product_names)
                        {
                            using RegistryKey product_keys = products_x32.OpenSubKey(product_name);
                            if (product_keys != null && product_keys.GetValue("AppPath") != null)
                            {
                                string _appConfigFile = product_keys.GetValue("AppPath").ToString().TrimEnd(new char[] { Path.DirectorySeparatorChar });
                                _appConfigFile += @"\Config\Config.ini";
                                if (File.Exists(_appConfigFile))
                                {
                                    appConfigFile = _appConfigFile;
                                    break;
                                }
                            }
                        }
                    }
                }

                // If no config is found anywhere, the process exits with code 0 and shows no
                // message, whether or not the silent switch was given.
                if (appConfigFile == "")
                {
                    Environment.Exit(0); return;
                }
            }

            // AppConfig must be initialized here, because every call below reads channel, msp,
            // product, version or the update URL from it.
            Utilities.AppConfig.GetInstance().Initialize(appConfigFile);

            // The per-user config path is built from channel and msp. For example, channel "A" and
            // msp "B" give a folder "A_B" under the common application data folder. It therefore
            // depends on AppConfig already being initialized.
            string userConfigFile = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\EvsaVik\" + Utilities.AppConfig.GetInstance().GetChannel() + "_" + Utilities.AppConfig.GetInstance().GetMsp() + @"\Config.ini";
            Utilities.UserConfig.GetInstance().Initialize(userConfigFile);

            // Exits before any network request when the product supports cellular, the user has
            // not accepted cellular use and a cellular connection is present.
            if (Utilities.AppConfig.GetInstance().IsCellularSupported() == true && Utilities.UserConfig.GetInstance().IsCellularAccepted() == false && Utilities.Common.IsCellularPresent() == true)
            {
                Environment.Exit(0);
            }

            product = Utilities.AppConfig.GetInstance().GetProduct();
            String msp = Utilities.AppConfig.GetInstance().GetMsp();
            String channel = Utilities.AppConfig.GetInstance().GetChannel();
            String version = Utilities.AppConfig.GetInstance().GetVersion();
            ResourceManager resourceManager = new ResourceManager("CheckUpdate.Properties.Resources", Assembly.GetExecutingAssembly());
            // There are three outcomes. Success with a download URL falls through to
            // base.OnStartup so the application starts. Success with an empty URL reports the
            // latest version and exits. Failure reports a network error and exits. Messages are
            // skipped in silent mode, but the exit still happens.
            if (CheckUpdate(msp, channel, version, ref package, ref note) == true)
            {
                if (package == "")
                {
                    string content = resourceManager.GetString("STRING_ALREADY_LATEST_VERSION");
                    if (silent == false)
                    {
                        // DefaultDesktopOnly lets the box appear with no owner, since no
                        // application window exists yet.
                        MessageBox.Show(content, this.product, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                    }
                    Environment.Exit(0); return;
                }
            }
            else
            {
                string content = resourceManager.GetString("STRING_NETWORK_ERROR");
                if (silent == false)
                {
                    MessageBox.Show(content, this.product, MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
                }
                Environment.Exit(0); return;
            }

            // This is reached only when a download URL came back; package and note stay in the
            // fields for the rest of the application.
            base.OnStartup(e);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            base.OnExit(e);
        }

        /// <summary>
        /// Posts msp, channel and version as a form body to the configured URL and returns true
        /// only when the reply parses with ResultCode 200. Any exception, including an error status
        /// thrown by GetResponse or a malformed reply, is swallowed and yields false, with package
        /// and note left unchanged.
        /// </summary>
        public static bool CheckUpdate(string msp, string channel, string version, ref string package, ref string note)
        {
            bool result = false;

            string url = Utilities.AppConfig.GetInstance().GetCheckUpdateUrl();

            string param =
            "msp_code=" + msp
            + "&channel_code=" + channel
            + "&client_version=" + version;

            // ContentLength needs the byte count, not the character count, so the body is encoded
            // before the length is set.
            byte[] parameter = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(param);

            try
            {
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)WebRequest.Create(url);

                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = parameter.Length;

                using System.IO.Stream stream = request.GetRequestStream();
                stream.Write(parameter, 0, parameter.Length);
                // The request body must be complete before GetResponse sends the request.
                stream.Close();

                using System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                using System.IO.Stream stream_response = response.GetResponseStream();

                System.IO.StreamReader responseReader = new System.IO.StreamReader(stream_response, System.Text.Encoding.GetEncoding("UTF-8"));
                string r_result_string = responseReader.ReadToEnd();
                responseReader.Close();
                stream_response.Close();

                var stringConverter = new System.Web.Script.Serialization.JavaScriptSerializer();

                // Only ResultCode decides success; for example a reply with ResultCode 404 returns
                // false even if it carries content.
                CheckUpdateMiniResult checkUpdateMiniResult = stringConverter.Deserialize<CheckUpdateMiniResult>(r_result_string);
                if (checkUpdateMiniResult.ResultCode == 200)
                {
                    result = true;

                    // If the full reply fails to parse after a 200, the result stays true with an
                    // empty package, which OnStartup reports as already being the latest version.
                    try
                    {
                        // A missing download_url or update_note becomes an empty string, so an
                        // absent field is read as "no update" rather than null.
                        CheckUpdateResult checkUpdateResult = stringConverter.Deserialize<CheckUpdateResult>(r_result_string);
                        package = checkUpdateResult.ResultContent.download_url ?? "";
                        note = checkUpdateResult.ResultContent.update_note ?? "";
                    }
                    catch
                    {
                        package = "";
                        note = "";
                    }
                }
            }
            catch
            { }

            return result;
        }
    }
}
