/*
 * Sends the client's account, device and telemetry calls to HTTP endpoints whose URLs all come
 * from AppConfig.GetInstance(). The form-style calls URL-encode their arguments into a body and
 * POST it as UTF-8; the logout, token refresh, bind and tool download calls put their arguments in
 * the URL path and send a PUT with no body. Replies are read whole, then either parsed as JSON
 * with success taken from ResultCode, or compared as plain text. Most methods return a bool and
 * put detail in ref parameters. Some turn exceptions into an error string, others swallow them,
 * and UploadFile sends a multipart body built by HttpPost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Utilities
{
    class WebServer
    {
        /// <summary>
        /// Convenience form with no extra fields. The result code it receives is dropped, so
        /// callers see only success and the error text.
        /// </summary>
        public static bool AutoRegister(string user, string password, string msp, string channel, string sn, string pn, string deviceType, string windowsInstallTime, ref string error)
        {
            string resultCode = "";
            return AutoRegisterEx(user, password, msp, channel, sn, pn, deviceType, windowsInstallTime, "", ref resultCode, ref error);
        }

        public static bool AutoRegisterEx(string user, string password, string msp, string channel, string sn, string pn, string deviceType, string windowsInstallTime, string extraData, ref string resultCode, ref string error)
        {
            bool bSuccess = false;
            string strPost;
            byte[] bPost;
            HttpWebRequest wRequest;
            Stream stream;

            // The server receives the literal text "null" for an empty serial, part number or
            // device type. A null argument throws here, before the try block, so it reaches the
            // caller as an exception.
            if (sn.Length == 0) sn = "null";
            if (pn.Length == 0) pn = "null";
            if (deviceType.Length == 0) deviceType = "null";

            string url = AppConfig.GetInstance().GetAutoRegisterUrl();
            strPost = "account=" + WebUtility.UrlEncode(user) + "&password=" + WebUtility.UrlEncode(password) + "&channel_code=" + WebUtility.UrlEncode(channel) + "&msp_code=" + WebUtility.UrlEncode(msp) +
                "&sn=" + WebUtility.UrlEncode(sn) + "&pn=" + WebUtility.UrlEncode(pn) + "&type=" + WebUtility.UrlEncode(deviceType) + "&client_version=" + WebUtility.UrlEncode(AppConfig.GetInstance().GetVersion()) + "&win_install_time=" + WebUtility.UrlEncode(windowsInstallTime);

            // extraData is appended as is, so it must already be URL-encoded name=value pairs
            // joined by &, e.g. "k1=v1&k2=v2". An empty string adds nothing.
            if (extraData != "")
            {
                strPost += "&" + extraData;
            }

            // ContentLength below is taken from this byte array, so it matches the bytes written
            // even when extraData holds non-ASCII characters.
            bPost = System.Text.Encoding.GetEncoding("utf-8").GetBytes(strPost);

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "POST";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.ContentLength = bPost.Length;

                // The body is written and its stream closed before GetResponse, which completes
                // the request and waits for the reply.
                stream = wRequest.GetRequestStream();
                stream.Write(bPost, 0, bPost.Length);
                stream.Close();
                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                // A reply that is not a JSON object, or that lacks ResultCode, throws here and is
                // handled by the catch, leaving resultCode unchanged.
                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                resultCode = item["ResultCode"].ToString();
                // Three codes count as success: "200", "702" and "201". resultCode still carries
                // the exact code so the caller can tell them apart. Only other codes set error.
                if (resultCode == "200" || resultCode == "702")
                {
                    bSuccess = true;
                }
                else if (resultCode == "201")
                {
                    bSuccess = true;
                }
                else
                {
                    error = "Register : " + resultCode;
                }
            }
            catch (Exception e)
            {
                // HttpWebRequest raises WebException both for network failures and for a
                // non-success HTTP status, so a server error reply lands here rather than in the
                // ResultCode check.
                error = e.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// On success, fills the tokens, addresses and register count from ResultContent. The
        /// outcome is judged from userToken, communicationId and communicationToken rather than
        /// from resultCode, so any path that leaves one of them empty returns false.
        /// </summary>
        public static bool Login(string user, string password, string msp, string channel, string serverId, ref string userToken, ref string communicationId, ref string communicationToken, ref string ip, ref string communicationServer, ref string relayServer, ref int registerCount, string extraData, ref string resultCode, ref string error)
        {
            string strPost;
            byte[] bPost;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetLoginUrl();
            strPost = "account=" + WebUtility.UrlEncode(user) + "&password=" + WebUtility.UrlEncode(password) + "&channel_code=" + WebUtility.UrlEncode(channel) + "&msp_code=" + WebUtility.UrlEncode(msp) +
                "&client_version=" + WebUtility.UrlEncode(AppConfig.GetInstance().GetVersion()) + "&platform=0";

            if (extraData != "")
            {
                strPost += "&" + extraData;
            }

            bPost = System.Text.Encoding.GetEncoding("utf-8").GetBytes(strPost);
            // These are cleared before the request so that a failure at any point, including an
            // exception, leaves them empty and the final check returns false. registerCount is not
            // reset and keeps the caller's value in that case.
            userToken = "";
            communicationId = "";
            communicationToken = "";
            ip = "";
            communicationServer = "";
            relayServer = "";

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "POST";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.ContentLength = bPost.Length;

                stream = wRequest.GetRequestStream();
                stream.Write(bPost, 0, bPost.Length);
                stream.Close();
                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                resultCode = item["ResultCode"].ToString();
                if (resultCode == "200")
                {
                    userToken = item["ResultContent"]["user_token"].ToString();
                    communicationId = item["ResultContent"]["communication_id"].ToString();
                    communicationToken = item["ResultContent"]["communication_token"].ToString();
                    ip = item["ResultContent"]["ip"].ToString();
                    communicationServer = item["ResultContent"]["communication_server"].ToString();
                    relayServer = item["ResultContent"]["relay_server"].ToString();
                    // register_num is parsed from its JSON string form, so a non-numeric value
                    // throws FormatException into the catch.
                    registerCount = int.Parse(item["ResultContent"]["register_num"].ToString());

                    // A 200 reply with an empty token sets this message. The false return comes
                    // from the same test at the end of the method.
                    if (userToken.Length == 0 || communicationId.Length == 0 || communicationToken.Length == 0)
                    {
                        error = "Login : invalid result";
                    }
                }
                else
                {
                    error = "Login : " + resultCode;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            if (userToken.Length == 0 || communicationId.Length == 0 || communicationToken.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Appends the token unescaped as a path segment and sends a PUT with no body. This is the
        /// only call here with a timeout, 3000 ms; the rest keep HttpWebRequest's default. Every
        /// exception is swallowed, so a network fault and a rejected token both return false.
        /// </summary>
        public static bool Logout(string token)
        {
            bool bSuccess = false;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetLogoutUrl();
            url = url + "/" + token;

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "PUT";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.Timeout = 3000;

                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                if (item["ResultCode"].ToString() == "200")
                {
                    bSuccess = true;
                }
            }
            catch
            {
            }

            return bSuccess;
        }

        /// <summary>
        /// Expects a plain-text reply instead of JSON. "OK" and "NOEXIST" both count as success and
        /// differ only in userNotExist. Any other text is copied into error, and userNotExist keeps
        /// the caller's value unless one of those two words arrives.
        /// </summary>
        public static bool CopyAccount(string oldUser, string oldPassword, string newUser, string newPassword, string newSN, ref bool userNotExist, ref string error)
        {
            bool bSuccess = false;
            string strPost;
            byte[] bPost;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetCopyAccountUrl();
            strPost = "old_account=" + WebUtility.UrlEncode(oldUser) + "&old_password=" + WebUtility.UrlEncode(oldPassword) + "&new_account=" + WebUtility.UrlEncode(newUser) + "&new_password=" + WebUtility.UrlEncode(newPassword) +
                "&new_sn=" + WebUtility.UrlEncode(newSN);
            bPost = System.Text.Encoding.GetEncoding("utf-8").GetBytes(strPost);

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "POST";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.ContentLength = bPost.Length;

                stream = wRequest.GetRequestStream();
                stream.Write(bPost, 0, bPost.Length);
                stream.Close();
                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                if (line == "OK")
                {
                    bSuccess = true;
                    userNotExist = false;
                }
                else if (line == "NOEXIST")
                {
                    bSuccess = true;
                    userNotExist = true;
                }
                else
                {
                    bSuccess = false;
                    error = "Login : " + line;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// Only name is escaped with Uri.EscapeDataString; token, channel and msp go into the path
        /// as they are. On a 200 reply the ref token is replaced with ResultContent.token. On any
        /// other code or exception it keeps its old value and false is returned.
        /// </summary>
        public static bool RefreshToken(ref string token, string name, string msp, string channel)
        {
            bool bSuccess = false;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetRefreshTokenUrl();
            url = url + "/" + token + "/" + Uri.EscapeDataString(name) + "/" + channel + "/" + msp;

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "PUT";
                wRequest.ContentType = "application/x-www-form-urlencoded";

                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                if (item["ResultCode"].ToString() == "200")
                {
                    bSuccess = true;
                    token = item["ResultContent"]["token"].ToString();
                }
            }
            catch
            {
            }

            return bSuccess;
        }

        /// <summary>
        /// Both user names are escaped for the path, but the channels are not. Codes "200" and
        /// "802" both count as success, and every failure, including an exception, returns false
        /// without detail.
        /// </summary>
        public static bool BindUWPUser(string user, string uwpUser, string channel, string uwpChannel)
        {
            bool bSuccess = false;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetBindUrl();
            url = url + "/" + Uri.EscapeDataString(user) + "/" + Uri.EscapeDataString(uwpUser) + "/" + channel + "/" + uwpChannel;

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "PUT";
                wRequest.ContentType = "application/x-www-form-urlencoded";

                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                string result = item["ResultCode"].ToString();
                if (result == "200" || result == "802")
                {
                    bSuccess = true;
                }
            }
            catch
            {
            }

            return bSuccess;
        }

        /// <summary>
        /// As in CopyAccount, the reply is compared as plain text, and only an exact "OK" counts as
        /// success.
        /// </summary>
        public static bool UploadWinInstallTime(string user, string sWindowsInstallTime, ref string error)
        {
            bool bSuccess = false;
            string strPost;
            byte[] bPost;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetUploadInstallTimeUrl();
            strPost = "account=" + WebUtility.UrlEncode(user) + "&win_install_time=" + WebUtility.UrlEncode(sWindowsInstallTime);
            bPost = System.Text.Encoding.GetEncoding("utf-8").GetBytes(strPost);

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "POST";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.ContentLength = bPost.Length;

                stream = wRequest.GetRequestStream();
                stream.Write(bPost, 0, bPost.Length);
                stream.Close();
                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                if (line == "OK")
                {
                    bSuccess = true;
                }
                else
                {
                    error = "Register2 : " + line;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return bSuccess;
        }

        /// <summary>
        /// Requests the tool for id and writes the result to file. A content value beginning with
        /// "http" (which also matches "https") is downloaded from that address into file. Anything
        /// else is written as text with a trailing line break, replacing any existing file.
        /// Exceptions are swallowed, so a false return may follow a partly written file.
        /// </summary>
        public static bool DownloadCmdTool(string id, string file)
        {
            bool bSuccess = false;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetCmdToolUrl();
            url = url + "/" + id;

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "PUT";
                wRequest.ContentType = "application/x-www-form-urlencoded";

                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                if (item["ResultCode"].ToString() == "200")
                {
                    string content = item["ResultContent"]["content"].ToString();
                    if (content.StartsWith("http"))
                    {
                        WebClient wClient = new WebClient();
                        wClient.DownloadFile(content, file);
                    }
                    else
                    {
                        using (StreamWriter sw = new StreamWriter(file))
                        {
                            sw.WriteLine(content);
                        }
                    }
                    bSuccess = true;
                }
            }
            catch
            {
            }

            return bSuccess;
        }

        /// <summary>
        /// Sends one form field, communication_id, and one file under the part name "file" to the
        /// upload URL, and returns the raw reply body. On any exception it returns an empty string
        /// and error holds the message.
        /// </summary>
        public static string UploadFile(string communicationId, string file, ref string error)
        {
            string sName = "";

            try
            {
                Dictionary<string, string> dics = new Dictionary<string, string>();
                dics.Add("communication_id", communicationId);

                Dictionary<string, string> dics2 = new Dictionary<string, string>();
                dics2.Add("file", file);

                sName = HttpPost(AppConfig.GetInstance().GetUploadFileUrl(), dics, dics2);
            }
            catch(Exception e)
            {
                error = e.Message;
            }

            return sName;
        }

        /// <summary>
        /// Builds a multipart/form-data body by hand: a leading boundary, then each text field and
        /// each file, each part followed by the boundary, and finally the closing boundary ending
        /// in "--". Exceptions from the network or from opening a file propagate to the caller, and
        /// UploadFile catches them. The reply body is returned whole as UTF-8 text.
        /// </summary>
        public static string HttpPost(string url, Dictionary<string, string> postData, Dictionary<string, string> files)
        {
            HttpWebRequest req = HttpWebRequest.Create(url) as HttpWebRequest;
            CookieContainer ck = new CookieContainer();
            req.CookieContainer = ck;
            req.AllowAutoRedirect = true;
            req.Method = "POST";
            // The boundary is the current tick count in uppercase hex, so each call uses a fresh
            // one.
            string boundary = DateTime.Now.Ticks.ToString("X");
            req.ContentType = "multipart/form-data;charset=utf-8;boundary=" + boundary;
            // Each separator starts with CRLF so it also ends the preceding part's content. The
            // closing one adds "--", as multipart requires.
            byte[] itemBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "\r\n");
            byte[] endBoundaryBytes = System.Text.Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            Stream postStream = req.GetRequestStream();
            // 写入文本内容
            postStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
            if (postData != null && postData.Count > 0)
            {
                foreach (var key in postData.Keys)
                {
                    string formdataTemplate = string.Format("Content-Disposition: form-data; name=\"{0}\"\r\n\r\n", key);
                    byte[] formdataBytes = Encoding.UTF8.GetBytes(formdataTemplate);
                    postStream.Write(formdataBytes, 0, formdataBytes.Length);
                    byte[] formitembytes = Encoding.UTF8.GetBytes(string.Format("{0}", postData[key]));
                    postStream.Write(formitembytes, 0, formitembytes.Length);
                    //写分割线
                    postStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
                }

            }

            // 写入文件
            if (files != null && files.Count > 0)
            {
                foreach (var key in files.Keys)
                {
                    string filename = files[key];

                    //获取实际文件名
                    int pos = filename.LastIndexOf("\\");

                    // Keeps only the text after the last backslash, so "C:\logs\a.txt" gives
                    // "a.txt". A name with no backslash makes LastIndexOf return -1, so
                    // Substring(0) keeps it whole.
                    string filename2 = filename.Substring(pos + 1);

                    //二进制文件头
                    System.Text.StringBuilder sb = new System.Text.StringBuilder(string.Format("Content-Disposition:form-data;name=\"{0}\";filename=\"{1}\"\r\nContent-Type:application/octet-stream\r\n\r\n",
                        key, filename2));
                    byte[] formdataBytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());//同上转换byte

                    //读取文件
                    FileStream fileStream = new FileStream(files[key], FileMode.Open, FileAccess.Read);
                    // The whole file is loaded into memory before writing, in a buffer sized from
                    // its length when opened.
                    byte[] buffer = new byte[fileStream.Length];//二进制缓存对象
                    fileStream.Read(buffer, 0, buffer.Length);            //读取二进制
                    fileStream.Close();

                    postStream.Write(formdataBytes, 0, formdataBytes.Length);//写入请求的二进制头
                    postStream.Write(buffer, 0, buffer.Length);//写入文件
                                                               //写多文件分割线
                    postStream.Write(itemBoundaryBytes, 0, itemBoundaryBytes.Length);
                }

            }
            //写结束行
            postStream.Write(endBoundaryBytes, 0, endBoundaryBytes.Length);
            postStream.Close();
            //获取服务器端的响应
            using (HttpWebResponse response = req.GetResponse() as HttpWebResponse)
                return new StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8).ReadToEnd();
        }

        /// <summary>
        /// Reports an ad click. The ad URL is Base64-encoded from its UTF-8 bytes and then
        /// URL-encoded, since Base64 output can contain +, / and =. Failures only print the
        /// exception message to the console and return false.
        /// </summary>
        public static bool AdClick(string user, string adurl, string channel, string msp, string position)
        {
            bool bSuccess = false;
            string strPost;
            byte[] bPost;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetAdClickUrl();
            string encodeUrl = "";
            byte[] bytes = System.Text.Encoding.GetEncoding("utf-8").GetBytes(adurl);
            try
            {
                encodeUrl = Convert.ToBase64String(bytes);
            }
            catch
            {
                encodeUrl = adurl;
            }
            strPost = "account=" + WebUtility.UrlEncode(user) + "&ad_url=" + WebUtility.UrlEncode(encodeUrl) + "&channel_code=" + WebUtility.UrlEncode(channel) + "&msp_code=" + WebUtility.UrlEncode(msp) + "&position=" + WebUtility.UrlEncode(position);
            bPost = System.Text.Encoding.GetEncoding("utf-8").GetBytes(strPost);

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "POST";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.ContentLength = bPost.Length;

                stream = wRequest.GetRequestStream();
                stream.Write(bPost, 0, bPost.Length);
                stream.Close();
                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                if (item["ResultCode"].ToString() == "200")
                {
                    bSuccess = true;
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.Message);
            }

            return bSuccess;
        }

        public static bool Update(string oldUser, string oldChannel, string oldMsp, string newUser, string newChannel, string newMsp, string sn, string pn, string deviceType, ref string error)
        {
            bool bSuccess = false;
            string strPost;
            byte[] bPost;
            HttpWebRequest wRequest;
            Stream stream;

            string url = AppConfig.GetInstance().GetUpdateUrl();
            // Sends the old and new account, channel and msp codes together with the device
            // fields. client_version is the fixed "5.0" here rather than AppConfig's version, and
            // empty device fields are sent empty rather than as "null".
            strPost = "account=" + WebUtility.UrlEncode(oldUser) + "&channel_code=" + WebUtility.UrlEncode(oldChannel) + "&msp_code=" + WebUtility.UrlEncode(oldMsp) + "&new_account=" + WebUtility.UrlEncode(newUser) +  "&new_channel_code=" + WebUtility.UrlEncode(newChannel) + "&new_msp_code=" + WebUtility.UrlEncode(newMsp) +
                "&sn=" + WebUtility.UrlEncode(sn) + "&pn=" + WebUtility.UrlEncode(pn) + "&type=" + WebUtility.UrlEncode(deviceType) + "&client_version=5.0";
            bPost = System.Text.Encoding.GetEncoding("utf-8").GetBytes(strPost);

            try
            {
                wRequest = (HttpWebRequest)WebRequest.Create(url);
                wRequest.Method = "POST";
                wRequest.ContentType = "application/x-www-form-urlencoded";
                wRequest.ContentLength = bPost.Length;

                stream = wRequest.GetRequestStream();
                stream.Write(bPost, 0, bPost.Length);
                stream.Close();
                stream = wRequest.GetResponse().GetResponseStream();

                StreamReader sr = new StreamReader(stream, System.Text.Encoding.GetEncoding("utf-8"));

                string line = sr.ReadToEnd();
                sr.Close();
                stream.Close();

                JObject item = (JObject)JsonConvert.DeserializeObject(line);
                string resultCode = item["ResultCode"].ToString();
                // Only "200" succeeds. Any other code becomes "Update : <code>" in error.
                if (resultCode == "200")
                {
                    bSuccess = true;
                }
                else
                {
                    error = "Update : " + resultCode;
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            return bSuccess;
        }
    }
}
