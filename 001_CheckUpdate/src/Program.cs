/*
 * Finds a Config.ini file, reads the local msp, channel and version from it, posts them to an
 * update server and reports the outcome in message boxes. The file is looked for first under the
 * executable's directory. If it is not there, the code checks the AppPath value of each subkey of
 * a WOW6432Node registry key, then of the matching native key. If none is found, Main exits
 * without a message. AppConfig must be initialized with the chosen path before its getters and
 * CheckUpdate read from it.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Net;  
using System.Text; 

using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;

using Microsoft.Win32;
using System.Diagnostics;

using System.Web;

namespace CheckUpdate
{
    static class Program
    {
      
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string runDir = "";
            //可运行目录
            runDir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory usually ends in a backslash; trimming it turns C:\App\ into C:\App, so
            // the join gives C:\App\Config\Config.ini with no doubled separator.
            runDir = runDir.TrimEnd('\\');
        
            runDir = runDir + "\\Config\\Config.ini";
            if (!File.Exists(runDir))
            {
                //从注册表读取安装目录
                runDir = "";

                //WIN7只适用于32位客户端,64位客户端适用于WOW6432Node。或者需要在工程中修改平台设置。
                RegistryKey rootKey = Registry.LocalMachine; //打开HKEY_LOCAL_MACHINE
                // OpenSubKey returns null when the key is absent, so a machine without this
                // 32-bit-view key falls through to the native-key search.
                RegistryKey subKey = rootKey.OpenSubKey(@"SOFTWARE\WOW6432Node\DorvaTec\EvsaVik5");
               
                if (subKey != null)
                {
                    //获取 HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\DorvaTec\EvsaVik5下的所有子项
                    string[] subKeyNames = subKey.GetSubKeyNames();
                    // The first subkey whose AppPath leads to an existing Config.ini wins, and the
                    // remaining subkeys are not examined.
                    foreach (string keyName in subKeyNames)
                    {
                        RegistryKey CurrentKey = subKey.OpenSubKey(keyName);
                        // GetValue returns null when AppPath is absent; such a subkey is passed over.
                        if (CurrentKey != null && CurrentKey.GetValue("AppPath") != null)
                        {
                            string path = CurrentKey.GetValue("AppPath").ToString().TrimEnd('\\') + "\\Config\\Config.ini";
                            if (File.Exists(path))
                            { 
                                runDir = path;
                                break;
                            }
                        }
                    }
                }

                if (runDir == "")
                {
                    //尝试读取64位系统的路径
                    rootKey = Registry.LocalMachine; //打开HKEY_LOCAL_MACHINE
                    subKey = rootKey.OpenSubKey(@"SOFTWARE\DorvaTec\EvsaVik5");

                    if (subKey == null)
                    {
                        // If the native key is missing too, there is nowhere left to look, so the
                        // program ends silently.
                        return;
                    }

                    //获取 HKEY_LOCAL_MACHINE\SOFTWARE\DorvaTec\EvsaVik5下的所有子项
                    string[] subKeyNames1 = subKey.GetSubKeyNames();
                    foreach (string keyName in subKeyNames1)
                    {
                        RegistryKey CurrentKey = subKey.OpenSubKey(keyName);
                        if (CurrentKey != null && CurrentKey.GetValue("AppPath") != null)
                        {
                            string path = CurrentKey.GetValue("AppPath").ToString().TrimEnd('\\') + "\\Config\\Config.ini";
                            if (File.Exists(path))
                            {   
                                runDir = path;
                                break;
                            }
                        }
                    }
                }

                // Reached when the keys exist but no subkey's AppPath leads to an existing file.
                if (runDir == "")
                {
                    return;
                }
               


            }

            //获取本地版本信息
            Utilities.AppConfig.GetInstance().Initialize(runDir);
            // These three values are the whole query; Initialize must run first so they, and the
            // check-update url that CheckUpdate reads, come from the chosen file.
            string msp = Utilities.AppConfig.GetInstance().GetMsp();
            string channel = Utilities.AppConfig.GetInstance().GetChannel();
            string version = Utilities.AppConfig.GetInstance().GetVersion();
 
            //向服务器查询
            string package = "";
            // False covers every failed request, every reply whose ResultCode is not 200 and every
            // reply that cannot be parsed, and all of them get the same network-error message.
            if(CheckUpdate(msp, channel, version, ref package)==true){
                // A 200 reply with no download_url leaves package empty, which is reported as
                // already being the latest version.
                if(package !=""){
                    string title = global::CheckUpdate.Properties.Resources.STRING_TITLE;
                    string message = global::CheckUpdate.Properties.Resources.STRING_NEW_VERSION_IS_AVAILABLE;
                    //WinForm消息对话框(VB/C#)(MessageBox)
                    if (DialogResult.Yes == MessageBox.Show(message, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question))
                    {
                        Uri downloadUri;
                        // Only an absolute http or https address is passed to Process.Start, which
                        // opens it with the shell's default handler; any other string is dropped
                        // without a message.
                        if (Uri.TryCreate(package, UriKind.Absolute, out downloadUri)
                            && (downloadUri.Scheme == Uri.UriSchemeHttp || downloadUri.Scheme == Uri.UriSchemeHttps))
                        {
                            System.Diagnostics.Process.Start(downloadUri.AbsoluteUri);
                        }
                    }
                
                }else{
                    string title = global::CheckUpdate.Properties.Resources.STRING_TITLE;
                    MessageBox.Show(global::CheckUpdate.Properties.Resources.STRING_ALREADY_LATEST_VERSION, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                return;
            }else{
                string title = global::CheckUpdate.Properties.Resources.STRING_TITLE;
                MessageBox.Show(global::CheckUpdate.Properties.Resources.STRING_NETWORK_ERROR, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }   

        }

         /// <summary>
         /// Posts the three values as a form body to the configured url and returns true only for a
         /// JSON reply whose ResultCode is 200, setting package to its download_url or to "" when
         /// that is absent or unreadable.
         /// </summary>
         static public bool CheckUpdate(string msp, string channel, string version, ref string package)
        {
            bool bSuccess = false;
            //提交检测
            string url = Utilities.AppConfig.GetInstance().GetCheckUpdateUrl();

            // Values are joined as they are, so msp A, channel B and version 1.0 give
            // msp_code=A&channel_code=B&client_version=1.0.
            string body = "msp_code=" + msp + "&channel_code=" + channel + "&client_version=" + version;
            byte[] buffer = System.Text.Encoding.GetEncoding("utf-8").GetBytes(body);

            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";

                // The length is the UTF-8 byte count rather than the character count, so a
                // non-ASCII character adds more than one.
                request.ContentLength = buffer.Length;

                Stream stream = request.GetRequestStream();
                stream.Write(buffer, 0, buffer.Length);
                stream.Close();

                Stream respStream = request.GetResponse().GetResponseStream();
                StreamReader respStreamReader = new StreamReader(respStream, System.Text.Encoding.GetEncoding("utf-8"));
                string result = respStreamReader.ReadToEnd();
                
                respStreamReader.Close();
                respStream.Close();

                JavaScriptSerializer jss = new JavaScriptSerializer();
                // The minimal shape is parsed first, so ResultCode can be read even when
                // ResultContent does not fit UrlResult.
                CheckUpdateMiniResult temp = jss.Deserialize<CheckUpdateMiniResult>(result);
                if (temp.ResultCode == 200) //需要升级
                {
                    bSuccess = true;
                    try
                    {
                        // A failure in this second parse leaves bSuccess true and package empty,
                        // which Main shows as already being the latest version.
                        CheckUpdateResult oResult = jss.Deserialize<CheckUpdateResult>(result);
                        package = oResult.ResultContent.download_url ?? "";
                    }
                    catch
                    {
                        package = "";
                    }
                }
            }
            catch
            {
               
            }
            // An exception in the request, the response or the first parse goes to the outer
            // catch, so bSuccess stays false.
            return bSuccess;
            
        }
    
        
        //升级文件下载地址
         public struct UrlResult
        {
            /// <summary>
            /// JavaScriptSerializer fills properties whose names match the JSON keys, so this name
            /// has to match the key in the reply.
            /// </summary>
            public string download_url { get; set; }
        }

        public struct CheckUpdateResult{
            public int ResultCode { get; set; }
            public string ResultMsg { get; set; }
            public UrlResult ResultContent { get; set; }
        }

        public struct CheckUpdateMiniResult
        {
            /// <summary>
            /// Because this is a struct, a reply without ResultCode leaves it at 0, which is not
            /// 200, so CheckUpdate returns false.
            /// </summary>
            public int ResultCode { get; set; }
            public string ResultMsg { get; set; }
        }
    }
}
