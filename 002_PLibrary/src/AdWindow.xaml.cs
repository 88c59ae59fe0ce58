/*
 * Shows a WPF window whose embedded browser loads a pushed message page, and reports page views
 * and clicks to configured server URLs as form-encoded POSTs. The constructor stores the page URL
 * and push identifiers, and Window_Loaded hands page script an ObjectForScriptingHelper,
 * navigates, then starts the view report. Script calls on the helper are forwarded to ClickAd,
 * Close or Request on the window. Request writes two lines to a local named pipe whose name comes
 * from configuration. Network and pipe errors are caught and ignored, so none of these calls
 * reports failure.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using Utilities;

namespace PLibrary
{
    /// <summary>
    /// ComVisible lets the WebBrowser control expose this object to page script as window.external,
    /// so only these public methods are reachable from the page.
    /// </summary>
    [ComVisible(true)]
    public class ObjectForScriptingHelper
    {
        /// <summary>
        /// Set once by the constructor; every script call is forwarded to this window.
        /// </summary>
        private AdWindow mainWindow;
        public ObjectForScriptingHelper(AdWindow main)
        {
            mainWindow = main;
        }
        public void Click()
        {
            mainWindow.ClickAd();
        }
        public void Close()
        {
            mainWindow.Close();
        }
        public void Request()
        {
            mainWindow.Request();
        }
    }

    /// <summary>
    /// AdWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AdWindow : Window
    {
        private string m_sUrl = null;
        private string m_sPushId = null;
        private string m_sAccount = null;
        private string m_sSN = null;
        private string m_sPN = null;
        private string m_sReceiveTime = null;

        public AdWindow(string sUrl, string sPushId, string sAccount, string sSN, string sPN, string sReceiveTime)
        {
            m_sUrl = sUrl;
            m_sPushId = sPushId;
            m_sAccount = sAccount;
            m_sSN = sSN;
            m_sPN = sPN;
            m_sReceiveTime = sReceiveTime;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigned before Navigate so the helper is already in place when the page's script
            // first runs.
            mainBrowser.ObjectForScripting = new ObjectForScriptingHelper(this);
            this.mainBrowser.Navigate(m_sUrl);
            // Runs on a pool thread, so a slow report server does not freeze the window.
            System.Threading.Tasks.Task.Run(ReportPageView);
        }

        private void ReportPageView()
        {
            string sUrl = AppConfig.GetInstance().GetReportPushMessageUrl();
            // Each value is URL-encoded so a '&' or '=' inside it cannot split a field, e.g.
            // account "a&b" is sent as "a%26b".
            string sParams = "push_id=" + WebUtility.UrlEncode(m_sPushId) + "&account=" + WebUtility.UrlEncode(m_sAccount) + "&sn=" + WebUtility.UrlEncode(m_sSN) + "&pn=" + WebUtility.UrlEncode(m_sPN) + "&receive_time=" + WebUtility.UrlEncode(m_sReceiveTime);
            byte[] bArray = Encoding.GetEncoding("utf-8").GetBytes(sParams);
            try
            {
                //提交请求
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(sUrl);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                // Length is the UTF-8 byte count, not the character count, so non-ASCII values
                // still give a correct header.
                webRequest.ContentLength = bArray.Length;
                //发送请求
                using Stream newStream = webRequest.GetRequestStream();
                newStream.Write(bArray, 0, bArray.Length);
                newStream.Close();
                using HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                using Stream getStream = response.GetResponseStream();
                StreamReader streamReader = new StreamReader(getStream, Encoding.GetEncoding("utf-8"));
                // The response body is read and discarded; only completing the round trip matters
                // here.
                streamReader.ReadToEnd();
                streamReader.Close();
                getStream.Close();
            }
            catch
            {
            }
        }

        private void ReportClick()
        {
            string sUrl = AppConfig.GetInstance().GetReportClickMessageUrl();
            // Same form as the view report, but without receive_time.
            string sParams = "push_id=" + WebUtility.UrlEncode(m_sPushId) + "&account=" + WebUtility.UrlEncode(m_sAccount) + "&sn=" + WebUtility.UrlEncode(m_sSN) + "&pn=" + WebUtility.UrlEncode(m_sPN);
            byte[] bArray = Encoding.GetEncoding("utf-8").GetBytes(sParams);
            try
            {
                //提交请求
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(sUrl);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/x-www-form-urlencoded";
                webRequest.ContentLength = bArray.Length;
                //发送请求
                using Stream newStream = webRequest.GetRequestStream();
                newStream.Write(bArray, 0, bArray.Length);
                newStream.Close();
                using HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();
                using Stream getStream = response.GetResponseStream();
                StreamReader streamReader = new StreamReader(getStream, Encoding.GetEncoding("utf-8"));
                streamReader.ReadToEnd();
                streamReader.Close();
                getStream.Close();
            }
            catch
            {
            }
        }

        public void ClickAd()
        {
            // Runs synchronously, so the script call that triggered it waits until the POST
            // completes or fails.
            ReportClick();
        }

        public void Request()
        {
            try
            {
                // Channel and msp are appended to the fixed prefix with no separator, so both must
                // match the pipe server's name exactly.
                using (NamedPipeClientStream pipeClient = new NamedPipeClientStream("EvsaVik5Notification_" + AppConfig.GetInstance().GetChannel() + AppConfig.GetInstance().GetMsp()))
                {
                    // Waits at most 100 ms; if no server is listening, Connect throws a
                    // TimeoutException, which the empty catch swallows, dropping the request.
                    pipeClient.Connect(100);
                    if (pipeClient.IsConnected)
                    {
                        StreamWriter sw = new StreamWriter(pipeClient);
                        sw.WriteLine("request");
                        sw.WriteLine("exit");
                        sw.Flush();
                        // Blocks until the server has read every written byte, so closing the pipe
                        // cannot discard the two lines.
                        pipeClient.WaitForPipeDrain();
                        pipeClient.Close();
                        pipeClient.Dispose();
                    }
                }
            }
            catch
            { }
        }
    }
}
