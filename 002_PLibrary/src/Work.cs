/*
 * Runs a background worker that loads two INI configurations, can post the user's account with
 * channel and msp codes to a configured URL, and then asks a server for up to six queued push
 * messages in turn. Each reply is an XML message under a /think root. ProcessAdMessage tests it
 * against a throttle, the user type, time windows, and local hardware read through WMI. It then
 * either passes the message over by storing its id, or shows it in a WPF AdWindow on a separate
 * STA thread. The stored message id, last-show time and a result code held in UserConfig carry
 * state between rounds and runs. AppConfig must be initialized first, because the UserConfig path
 * is built from its channel and msp.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using Newtonsoft.Json.Linq;


namespace PLibrary
{
    public class Work
    {
        /// <summary>
        /// Loads both configurations on the calling thread, then hands the network work to a new
        /// thread. That thread is not marked as background, so the process stays alive until it
        /// finishes. A step of 0 also posts the account before messages are fetched.
        /// </summary>
        public static void Start(int step)
        {                                
            // Trimming the trailing backslash from the base directory keeps the joined path from
            // holding a doubled separator.
            string filename = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\') + @"\Config\Config.ini";
            Utilities.AppConfig.GetInstance().Initialize(filename);
            // The user config lives under the common application data folder in a folder named
            // from channel and msp. For example, channel A and msp B give EvsaVik\A_B\Config.ini.
            // This needs the AppConfig initialized on the line above.
            filename = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EvsaVik\" + Utilities.AppConfig.GetInstance().GetChannel() + "_" + Utilities.AppConfig.GetInstance().GetMsp() + @"\Config.ini";
            Utilities.UserConfig.GetInstance().Initialize(filename);
            // The lambda captures step, so the worker sees the value passed to Start.
            Thread thread = new Thread(() => ThreadProc(step));
            thread.Start();
        }

        /// <summary>
        /// Has no body, and the worker thread started by Start is not kept in any field.
        /// </summary>
        public static void Stop()
        {
        }

        private static void ThreadProc(int step)
        {
            if (step == 0)
            {
                // Only the first step posts the account. The message loop below runs whatever the
                // step is.
                UpdateLocation();
            }

            // Runs at most six rounds. A true result means the message was passed over and a new
            // id stored, so the next round asks for the following message. A false result ends the
            // loop, whether from the throttle, a wait condition, an error or a shown popup.
            for (int i = 0; i <= 5; i++)
            {
                if (!ProcessAdMessage())
                    break;
            }            
        }

        /// <summary>
        /// Posts a form-encoded account, channel and msp to the update URL. It returns early when
        /// no user name is stored. Any network or I/O failure is swallowed, so this step can never
        /// stop the message loop that follows.
        /// </summary>
        private static void UpdateLocation()
        {
            string url = Utilities.AppConfig.GetInstance().GetUpdateLocationUrl();                        
            string name = "";
            if(!Utilities.UserConfig.GetInstance().GetUserName(ref name))
                return;

            string channel = Utilities.AppConfig.GetInstance().GetChannel();
            string msp = Utilities.AppConfig.GetInstance().GetMsp();                        
            // Each value is URL-encoded on its own, so a name such as "a b" goes out as "a+b" and
            // an ampersand inside a value cannot split the form fields.
            string param = "account=" + WebUtility.UrlEncode(name) + "&channel_code=" + WebUtility.UrlEncode(channel) + "&msp_code=" + WebUtility.UrlEncode(msp);
            byte[] paramByte = Encoding.GetEncoding("utf-8").GetBytes(param);

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength is the byte count of the UTF-8 body, not the character count,
                // which matters once a name holds non-ASCII characters.
                request.ContentLength = paramByte.Length;

                Stream myRequestStream = request.GetRequestStream();
                myRequestStream.Write(paramByte, 0, paramByte.Length);
                myRequestStream.Close();

                Stream myResponseStream = request.GetResponse().GetResponseStream();
                StreamReader myStreamReader = new StreamReader(myResponseStream, Encoding.GetEncoding("utf-8"));
                string retString = myStreamReader.ReadToEnd();
                myStreamReader.Close();
                myResponseStream.Close();
            }
            catch
            {

            }
        }

        /// <summary>
        /// Fetches the message for the stored id and decides what to do with it. It returns true
        /// when the message is passed over and its id stored, and false when the loop should stop.
        /// Almost every exit records its own source line through SetMsgResult. The exits that skip
        /// this are the empty-reply exit and the exit after a popup is started.
        /// </summary>
        private static bool ProcessAdMessage()
        {
            string lastTime = Utilities.UserConfig.GetInstance().GetMsgTime();
            // An empty stored time means no popup has been shown yet, so the throttle does not
            // apply.
            if (lastTime.Length > 0)
            {
                DateTime a = new DateTime();
                // A time that does not parse (another culture, a damaged file) leaves no throttle.
                DateTime.TryParse(lastTime, out a);
                TimeSpan ts = DateTime.Now - a;
                // Allows at most one popup per 240 minutes, which is four hours. A popup stored at
                // 10:00 and a check at 13:59 give 239 minutes, so the round stops.
                if (ts.TotalMinutes < 240)
                {
                    Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                    return false;
                }                
            }

            string name = "";
            // Without a stored user name no request is made and the loop ends.
            if (!Utilities.UserConfig.GetInstance().GetUserName(ref name))
            {
                Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                return false;
            }            

            // The stored id must be an integer string whenever the server answers with an empty
            // root, because it is parsed and incremented there. Any other value throws and lands
            // in the outer catch.
            string id = Utilities.UserConfig.GetInstance().GetMsgId();
            string msp = Utilities.AppConfig.GetInstance().GetMsp();            

            string url = Utilities.AppConfig.GetInstance().GetQueryPushMessageUrl();
            // Builds the URL as base/id/msp/name. Only the name is escaped, so id 7, msp M and
            // name "a b" give base/7/M/a%20b.
            url = url + "/" + id + "/" + msp + "/" + Uri.EscapeDataString(name);

            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                // The PUT carries no body; everything the server needs is in the path.
                request.Method = "PUT";
                request.ContentType = "application/x-www-form-urlencoded";

                using WebResponse response = request.GetResponse();
                using Stream responseStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(responseStream, Encoding.GetEncoding("utf-8"));
                string retString = reader.ReadToEnd();
                reader.Close();
                responseStream.Close();
                // An empty reply ends the round without recording a result line.
                if (retString == "")
                {                    
                    return false;
                }

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();                
                doc.LoadXml(retString);      
                
                // If the root element is not named think, SelectSingleNode returns null and the
                // next line throws, which ends in the outer catch.
                System.Xml.XmlNode messageNode = doc.SelectSingleNode(@"/think");
                // An empty root means the server has no message for this id. The stored id is
                // raised by one, for example from 7 to 8, and true makes the loop ask for the next
                // one.
                if (!messageNode.HasChildNodes)
                {
                    Utilities.UserConfig.GetInstance().SetMsgId((int.Parse(id) + 1).ToString());
                    Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                    return true;
                }
                else
                {
                    // Every element below is looked up once. A missing one leaves a null node, and
                    // the first InnerText read on it throws into the outer catch. The begin_time
                    // and end_time elements are looked up only for push type 1.
                    System.Xml.XmlNode idNode = messageNode.SelectSingleNode("id");
                    System.Xml.XmlNode adNode = messageNode.SelectSingleNode("ad_url");
                    System.Xml.XmlNode accountNode = messageNode.SelectSingleNode("account");
                    System.Xml.XmlNode pushTypeNode = messageNode.SelectSingleNode("push_type");
                    System.Xml.XmlNode pcTypeNode = messageNode.SelectSingleNode("pc_type");
                    System.Xml.XmlNode memoryNode = messageNode.SelectSingleNode("memory");
                    System.Xml.XmlNode memoryHzNode = messageNode.SelectSingleNode("memory_hz");
                    System.Xml.XmlNode hdNode = messageNode.SelectSingleNode("hd");
                    System.Xml.XmlNode hdTypeNode = messageNode.SelectSingleNode("hd_type");
                    System.Xml.XmlNode cpuNode = messageNode.SelectSingleNode("cpu");
                    System.Xml.XmlNode snNode = messageNode.SelectSingleNode("sn");
                    System.Xml.XmlNode pnNode = messageNode.SelectSingleNode("pn");
                    System.Xml.XmlNode mspNode = messageNode.SelectSingleNode("msp_code");
                    System.Xml.XmlNode targetRegionNode = messageNode.SelectSingleNode("target_region");
                    System.Xml.XmlNode targetCityNode = messageNode.SelectSingleNode("target_city");
                    System.Xml.XmlNode regionNode = messageNode.SelectSingleNode("region");
                    System.Xml.XmlNode cityNode = messageNode.SelectSingleNode("city");
                    System.Xml.XmlNode userTypeNode = messageNode.SelectSingleNode("user_type");
                    System.Xml.XmlNode nameNode = messageNode.SelectSingleNode("name");
                    System.Xml.XmlNode lastLoginTimeNode = messageNode.SelectSingleNode("last_login_time");
                    System.Xml.XmlNode registerTimeNode = messageNode.SelectSingleNode("register_time");
                    System.Xml.XmlNode effectiveTimeNode = messageNode.SelectSingleNode("effective_time");
                    System.Xml.XmlNode effectiveEndTimeNode = messageNode.SelectSingleNode("effective_end_time");
                    System.Xml.XmlNode positionNode = messageNode.SelectSingleNode("position");
                    System.Xml.XmlNode widthNode = messageNode.SelectSingleNode("width");
                    System.Xml.XmlNode heightNode = messageNode.SelectSingleNode("height");
                    System.Xml.XmlNode popNumNode = messageNode.SelectSingleNode("pop_num");

                    // An empty msp_code matches every msp. A different non-empty code passes the
                    // message over.
                    if (mspNode.InnerText.Length > 0 && mspNode.InnerText != msp)
                    {
                        // Passing over stores the id carried in the message itself, not the
                        // requested id plus one.
                        Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                        Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                        return true;
                    }

                    // User type 1 continues only when the message's name element is empty. Type 2
                    // continues only when it is not empty. Any other type falls through to types 3
                    // and 4 or to no user filter.
                    if (userTypeNode.InnerText == "1")
                    {
                        if (nameNode.InnerText.Length > 0)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }
                    else if (userTypeNode.InnerText == "2")
                    {
                        if (nameNode.InnerText.Length == 0)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }
                    else if (userTypeNode.InnerText == "3")
                    {
                        // User type 3 needs a last login time. That time is parsed as date text,
                        // not epoch seconds, and must be within 10080 minutes (seven days) of the
                        // current UTC time. Otherwise the message is passed over.
                        if (lastLoginTimeNode.InnerText.Length == 0)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                        else
                        {
                            // Convert.ToDateTime uses the current culture, so text it cannot read
                            // throws into the outer catch.
                            DateTime dt = Convert.ToDateTime(lastLoginTimeNode.InnerText);
                            TimeSpan ts = DateTime.Now.ToUniversalTime() - dt;
                            if (ts.TotalMinutes > 10080)
                            {
                                Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                                Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                                return true;
                            }
                        }
                    }
                    else if (userTypeNode.InnerText == "4")
                    {
                        // User type 4 is the reverse of type 3. Epoch seconds within the last
                        // seven days pass the message over, so a login three days ago (4320
                        // minutes) is skipped. An empty time lets the message continue.
                        if (lastLoginTimeNode.InnerText.Length > 0)
                        {
                            DateTime dt = (new DateTime(1970, 1, 1));
                            // Seconds are parsed as int, so values above 2147483647 throw and land
                            // in the outer catch.
                            dt = dt.AddSeconds(int.Parse(lastLoginTimeNode.InnerText));
                            TimeSpan ts = DateTime.Now.ToUniversalTime() - dt;
                            if (ts.TotalMinutes <= 10080)
                            {
                                Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                                Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                                return true;
                            }
                        }
                    }

                    // Push type 1 shows only inside a window given in epoch seconds. Before
                    // begin_time the round stops without changing the id, so the same message is
                    // tried again in a later run. After end_time it is passed over.
                    if (pushTypeNode.InnerText == "1")
                    {
                        System.Xml.XmlNode beginTimeNode = messageNode.SelectSingleNode("begin_time");
                        System.Xml.XmlNode endTimeNode = messageNode.SelectSingleNode("end_time");
                        DateTime beginTime = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(beginTimeNode.InnerText));
                        DateTime endTime = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(endTimeNode.InnerText));

                        if (DateTime.Now.ToUniversalTime() < beginTime)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }

                        if (DateTime.Now.ToUniversalTime() > endTime)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // Effective codes 1 to 4 need at least 43200, 10080, 4320 or 1440 minutes (30,
                    // 7, 3 or 1 days) left before effective_end_time. For example, an end five
                    // days away under code 2 leaves 7200 minutes, so the round stops without
                    // advancing the id. Code 5 stops only once the end has passed, and other codes
                    // skip this check.
                    if (effectiveTimeNode.InnerText == "1")
                    {
                        DateTime dt = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(effectiveEndTimeNode.InnerText));
                        TimeSpan ts = dt - DateTime.Now.ToUniversalTime();
                        if (ts.TotalMinutes < 43200)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                    }
                    else if (effectiveTimeNode.InnerText == "2")
                    {
                        DateTime dt = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(effectiveEndTimeNode.InnerText));
                        TimeSpan ts = dt - DateTime.Now.ToUniversalTime();
                        if (ts.TotalMinutes < 10080)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                    }
                    else if (effectiveTimeNode.InnerText == "3")
                    {
                        DateTime dt = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(effectiveEndTimeNode.InnerText));
                        TimeSpan ts = dt - DateTime.Now.ToUniversalTime();
                        if (ts.TotalMinutes < 4320)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                    }
                    else if (effectiveTimeNode.InnerText == "4")
                    {
                        DateTime dt = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(effectiveEndTimeNode.InnerText));
                        TimeSpan ts = dt - DateTime.Now.ToUniversalTime();
                        if (ts.TotalMinutes < 1440)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                    }
                    else if (effectiveTimeNode.InnerText == "5")
                    {
                        DateTime dt = (new DateTime(1970, 1, 1)).AddSeconds(int.Parse(effectiveEndTimeNode.InnerText));
                        if (DateTime.Now.ToUniversalTime() > dt)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                    }

                    // A non-empty pc_type must equal, ignoring case, the model of at least one
                    // computer-system entry. Otherwise the message is passed over.
                    if (pcTypeNode.InnerText != "")
                    {
                        string model = GetModel();
                        bool modelOk = false;
                        JArray jsonModel = (JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(model);
                        for (int i = 0; i < jsonModel.Count(); i++)
                        {
                            if (jsonModel.ElementAt(i)["Model"].ToString().ToUpper() == pcTypeNode.InnerText.ToUpper())
                            {
                                modelOk = true;
                                break;
                            }
                        }

                        if (!modelOk)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // Adds up the byte capacity of every memory module. The message is passed over
                    // when the total exceeds the given number of GiB. With "8" and two 8 GiB
                    // modules, 17179869184 is greater than 8589934592, so it is skipped.
                    if (memoryNode.InnerText != "" && memoryNode.InnerText != "0")
                    {
                        long memory = 0;
                        string physicalMemoryInformation = GetPhysicalMemoryInformation();
                        JArray jsonPhysicalMemory = (JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(physicalMemoryInformation);
                        for (int i = 0; i < jsonPhysicalMemory.Count(); i++)
                        {
                            memory = memory + long.Parse(jsonPhysicalMemory.ElementAt(i)["Capacity"].ToString());
                        }

                        if (memory > (long.Parse(memoryNode.InnerText) * 1024 * 1024 * 1024))
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // Compares only the first module's configured clock speed. A machine that
                    // reports no modules makes ElementAt(0) throw into the outer catch.
                    if (memoryHzNode.InnerText != "" && memoryHzNode.InnerText != "0")
                    {
                        string physicalMemoryInformation = GetPhysicalMemoryInformation();
                        JArray jsonPhysicalMemory = (JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(physicalMemoryInformation);
                        if (int.Parse(jsonPhysicalMemory.ElementAt(0)["ConfiguredClockSpeed"].ToString()) > int.Parse(memoryHzNode.InnerText))
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // Uses free space summed over every volume. The message is passed over when
                    // that sum is more than the given number of GiB.
                    if (hdNode.InnerText != "" && hdNode.InnerText != "0")
                    {
                        long freeSpaceSize = GetFreeSpace();
                        if (freeSpaceSize > long.Parse(hdNode.InnerText) * 1024 * 1024 * 1024)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // Queries the Storage namespace for physical disk media types. "hdd" and "ssd"
                    // need exactly one disk of type 3 or 4. "hdd_ssd" needs exactly two disks
                    // whose types add up to 7, as 3 plus 4 do. Any other value passes.
                    if (hdTypeNode.InnerText != "" && hdTypeNode.InnerText != "undefined")
                    {
                        bool hdTypeOk = false;
                        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"\\localhost\ROOT\Microsoft\Windows\Storage",
                    "SELECT MediaType FROM MSFT_PhysicalDisk"))
                        {//4SSD,3Hdd
                            ManagementObjectCollection queryCollection = searcher.Get();
                            ManagementObjectCollection.ManagementObjectEnumerator enumerator = queryCollection.GetEnumerator();
                            if (hdTypeNode.InnerText == "hdd")
                            {
                                if (queryCollection.Count == 1)
                                {
                                    enumerator.MoveNext();
                                    // MediaType is unboxed as UInt16, so a value of another type
                                    // throws into the outer catch.
                                    if ((UInt16)(enumerator.Current["MediaType"]) == 3)
                                    {
                                        hdTypeOk = true;
                                    }
                                }
                            }
                            else if (hdTypeNode.InnerText == "ssd")
                            {
                                if (queryCollection.Count == 1)
                                {
                                    enumerator.MoveNext();
                                    if ((UInt16)(enumerator.Current["MediaType"]) == 4)
                                    {
                                        hdTypeOk = true;
                                    }
                                }
                            }
                            else if (hdTypeNode.InnerText == "hdd_ssd")
                            {
                                if (queryCollection.Count == 2)
                                {
                                    enumerator.MoveNext();
                                    int type1 = (UInt16)(enumerator.Current["MediaType"]);
                                    enumerator.MoveNext();
                                    int type2 = (UInt16)(enumerator.Current["MediaType"]);
                                    if ((type1 + type2) == 7)
                                    {
                                        hdTypeOk = true;
                                    }
                                }
                            }
                            else
                            {
                                hdTypeOk = true;
                            }
                        }

                        if (!hdTypeOk)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // Any processor whose lowercased manufacturer contains the target passes. The
                    // target is not lowercased, so it must be given in lowercase to match:
                    // "GenuineIntel" matches "intel". The value "other" passes only when no
                    // processor mentions intel or amd.
                    if (cpuNode.InnerText != "" && cpuNode.InnerText != "undefined")
                    {
                        bool cpuOk = false;
                        string cpuInformation = GetCpuInformation();
                        JArray jsonCpu = (JArray)Newtonsoft.Json.JsonConvert.DeserializeObject(cpuInformation);
                        for (int i = 0; i < jsonCpu.Count(); i++)
                        {
                            string manufacturer = jsonCpu.ElementAt(i)["Manufacturer"].ToString().ToLower();
                            if (cpuNode.InnerText != "other" && manufacturer.Contains(cpuNode.InnerText))
                            {
                                cpuOk = true;
                                break;
                            }
                            else if (cpuNode.InnerText == "other" &&
                                !manufacturer.Contains(@"intel") &&
                                !manufacturer.Contains(@"amd"))
                            {
                                cpuOk = true;
                                break;
                            }
                        }

                        if (!cpuOk)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // A target city needs the message's city element. When that is empty the round
                    // stops and the id stays. When the two differ the message is passed over.
                    // Region below follows the same rule and is checked after city.
                    if (targetCityNode.InnerText.Length > 0)
                    {
                        if (cityNode.InnerText.Length <= 0)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                        if (targetCityNode.InnerText != cityNode.InnerText)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    if (targetRegionNode.InnerText.Length > 0)
                    {
                        if (regionNode.InnerText.Length <= 0)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return false;
                        }
                        if (targetRegionNode.InnerText != regionNode.InnerText)
                        {
                            Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                            Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                            return true;
                        }
                    }

                    // A pop_num of zero or less stops the round without changing the id. Text that
                    // is not a number throws into the outer catch.
                    if (int.Parse(popNumNode.InnerText) <= 0)
                    {
                        Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                        return false;
                    }

                    // A width or height that is not a number ends the run here, before any id
                    // or time is stored.
                    int width = int.Parse(widthNode.InnerText);
                    int height = int.Parse(heightNode.InnerText);

                    // The popup gets its own STA thread with its own dispatcher loop, because WPF
                    // windows need an STA thread that pumps messages. IsBackground lets the
                    // process exit even while the window is open. A window that fails ends
                    // this thread alone.
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            string adUrl = adNode.InnerText;
                            string mid = idNode.InnerText;
                            string account = accountNode.InnerText;
                            string sn = snNode.InnerText;
                            string pn = pnNode.InnerText;
                            // Converting to UTC and back yields local time. Its culture-formatted
                            // string goes to the window.
                            DateTime dt = DateTime.Now.ToUniversalTime();
                            dt = dt.ToLocalTime();
                            AdWindow win = new AdWindow(adUrl, mid, account, sn, pn, dt.ToString());
                            win.Width = width;
                            win.Height = height;
                            // Position "0" puts the window at the bottom right of the work area
                            // with a 5-pixel margin, and "2" at the bottom left. Any other value
                            // centres it. A 1920 by 1040 work area and a 400 by 300 window at "0"
                            // give Left 1515 and Top 735.
                            if (positionNode.InnerText == "0")
                            {
                                win.Left = SystemParameters.WorkArea.Width - win.Width - 5;
                                win.Top = SystemParameters.WorkArea.Height - win.Height - 5;
                            }
                            else if (positionNode.InnerText == "2")
                            {
                                win.Left = 5;
                                win.Top = SystemParameters.WorkArea.Height - win.Height - 5;
                            }
                            else
                            {
                                win.Left = (SystemParameters.WorkArea.Width - win.Width) / 2;
                                win.Top = (SystemParameters.WorkArea.Height - win.Height) / 2;                            
                            }
                            win.Show();
                            win.Activate();
                            // Blocks this thread in a message loop so the window stays responsive.
                            // Nothing after this call runs here until the dispatcher shuts down.
                            System.Windows.Threading.Dispatcher.Run();
                        }
                        catch
                        {
                        }
                    });
                    thread.SetApartmentState(ApartmentState.STA);
                    thread.IsBackground = true;
                    thread.Start();

                    // Stored right after the thread starts, before the window is known to have
                    // opened. The time string is read back by the throttle check, which parses it
                    // with DateTime.TryParse.
                    Utilities.UserConfig.GetInstance().SetMsgId(idNode.InnerText);
                    Utilities.UserConfig.GetInstance().SetMsgTime(DateTime.Now.ToString());
                }

                // Reached only after a popup is started, so each run shows at most one message.
                return false;
            }
            catch
            {                
                // Any failure in the request, XML parsing, number parsing or WMI queries ends the
                // round, and this line is recorded as the result.
                Utilities.UserConfig.GetInstance().SetMsgResult(GetCurrentLineNumber());
                return false;
            }
        }

        /// <summary>
        /// Joins the serial number of every BIOS instance into one string. A null property adds
        /// nothing to the result.
        /// </summary>
        private static string GetSN()
        {
            string serialNumber = "";
            ManagementClass mc = new ManagementClass("Win32_Bios");
            ManagementObjectCollection moc = mc.GetInstances();

            foreach (ManagementObject mo in moc)
            {
                serialNumber = serialNumber + (mo["SerialNumber"]);
            }
            return serialNumber;
        }

        /// <summary>
        /// Returns a JSON array with one object per computer-system instance. Its "Model" comes
        /// from SystemSKUNumber when ModelxPN is set, and from Model otherwise. A null property
        /// makes ToString throw to the caller.
        /// </summary>
        private static string GetModel()
        {
            JArray jsonComputer = new JArray();
            ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                JObject jsonItem = new JObject();
                if(Utilities.AppConfig.GetInstance().ModelxPN())
                {
                    jsonItem.Add("Model", mo["SystemSKUNumber"].ToString());
                }
                else
                {
                    jsonItem.Add("Model", mo["Model"].ToString());
                }                
                jsonComputer.Add(jsonItem);
            }

            return jsonComputer.ToString();
        }

        /// <summary>
        /// Returns a JSON array with one object per processor, with each WMI property turned into a
        /// string. ProcessAdMessage reads only Manufacturer. A null property throws to the caller.
        /// </summary>
        private static string GetCpuInformation()
        {
            JArray jsonProcessor = new JArray();
            ManagementClass mc = new ManagementClass("Win32_Processor");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                JObject jsonItem = new JObject();
                jsonItem.Add("Manufacturer", mo["Manufacturer"].ToString());
                jsonItem.Add("Family", mo["Family"].ToString());
                jsonItem.Add("Caption", mo["Caption"].ToString());
                jsonItem.Add("Name", mo["Name"].ToString());
                jsonItem.Add("MaxClockSpeed", mo["MaxClockSpeed"].ToString());
                jsonItem.Add("NumberOfEnabledCore", mo["NumberOfEnabledCore"].ToString());
                jsonItem.Add("ThreadCount", mo["ThreadCount"].ToString());

                jsonProcessor.Add(jsonItem);
            }

            return jsonProcessor.ToString();
        }

        /// <summary>
        /// Returns a JSON array with one object per video controller. AdapterCompatibility is
        /// stored under the key Manufacturer.
        /// </summary>
        private static string GetVideoControllerInformation()
        {
            JArray jsonVideoController = new JArray();
            ManagementClass mc = new ManagementClass("Win32_VideoController");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                JObject jsonItem = new JObject();
                jsonItem.Add("Manufacturer", mo["AdapterCompatibility"].ToString());
                jsonItem.Add("Caption", mo["Caption"].ToString());
                jsonItem.Add("Name", mo["Name"].ToString());

                jsonVideoController.Add(jsonItem);
            }

            return jsonVideoController.ToString();
        }

        /// <summary>
        /// Returns one JSON object per memory module, with Capacity as a byte count in string form.
        /// The memory checks parse it as long, and parse ConfiguredClockSpeed as int.
        /// </summary>
        private static string GetPhysicalMemoryInformation()
        {            
            JArray jsonMemorys = new JArray();
            ManagementClass mc = new ManagementClass("Win32_PhysicalMemory");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                JObject m = new JObject();
                m.Add("Manufacturer", mo["Manufacturer"].ToString());
                m.Add("Name", mo["Name"].ToString());
                m.Add("Speed", mo["Speed"].ToString());
                m.Add("ConfiguredClockSpeed", mo["ConfiguredClockSpeed"].ToString());
                m.Add("Capacity", mo["Capacity"].ToString());
                jsonMemorys.Add(m);
            }
            return jsonMemorys.ToString();
        }

        /// <summary>
        /// Returns one JSON object per disk drive with manufacturer, model, interface type and size
        /// in string form. A null property throws to the caller.
        /// </summary>
        private static string GetDiskInformation()
        {
            JArray jsonDisks = new JArray();
            ManagementClass mc = new ManagementClass("Win32_DiskDrive");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                JObject disk = new JObject();
                disk.Add("Manufacturer", mo["Manufacturer"].ToString());
                disk.Add("Model", mo["Model"].ToString());
                disk.Add("InterfaceType", mo["InterfaceType"].ToString());
                disk.Add("Size", mo["Size"].ToString());

                jsonDisks.Add(disk);
            }

            return jsonDisks.ToString();
        }

        /// <summary>
        /// Returns one JSON object per battery. A machine with no battery yields an empty array.
        /// </summary>
        private static string GetBatteryInformation()
        {
            JArray jsonBattery = new JArray();
            ManagementClass mc = new ManagementClass("Win32_Battery");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                JObject jsonItem = new JObject();
                jsonItem.Add("Name", mo["Name"].ToString());                
                jsonItem.Add("DesignCapacity", mo["DesignCapacity"].ToString());
                jsonItem.Add("FullChargeCapacity", mo["FullChargeCapacity"].ToString());                

                jsonBattery.Add(jsonItem);
            }

            return jsonBattery.ToString();
        }

        /// <summary>
        /// Sums free bytes over every volume. A volume whose FreeSpace is null or does not parse is
        /// left out by the catch, so 100 GiB and 20 GiB volumes plus one without a value give 120
        /// GiB.
        /// </summary>
        private static long GetFreeSpace()        {
            long freeSpace = 0;
            ManagementClass mc = new ManagementClass("Win32_Volume");
            ManagementObjectCollection moc = mc.GetInstances();
            foreach (ManagementObject mo in moc)
            {
                try
                {
                    freeSpace = freeSpace + long.Parse(mo["FreeSpace"].ToString());
                }
                catch { }
            }

            return freeSpace;
        }

        private static void EnumProcesses()
        {
            // Walks every process instance and reads its Caption.
            ManagementClass mcProcess = new ManagementClass("Win32_Process");
            ManagementObjectCollection processes = mcProcess.GetInstances();
            foreach (ManagementObject mo in processes)
            {
                string name = mo["Caption"].ToString();
            }
        }

        /// <summary>
        /// CallerLineNumber fills in the source line of each call site. Every SetMsgResult
        /// therefore records which exit was taken, and moving those calls changes the stored codes.
        /// </summary>
        private static int GetCurrentLineNumber([CallerLineNumber] int lineNumber = 0)
        {
            return lineNumber;
        }                
    }
}
