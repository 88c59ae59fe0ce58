// Stand-in for the product's servers (update check, push messages and reports, accounts, tools,
// file upload), which this machine lacks. One HTTP server on 127.0.0.1 answers every URL the
// code calls, in the form its caller parses, from what it keeps in memory: accounts, tokens,
// bindings, uploaded files, what was reported, and the push messages loaded from a data file
// (an XML file whose root holds one <think> element per message).
// Start: Server.exe <port> <latest client version> [messages.xml]
// It reads HTTP/1.1 from a TcpListener rather than HttpListener: Mono's HttpListener refuses the
// body-less PUT requests that Mono's HttpWebRequest sends without a Content-Length (411).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Server
    {
        class Account { public string Password, Sn, Bound; }

        class Request { public string Method, Path, ContentType; public IPEndPoint Remote; }

        readonly TcpListener listener;
        readonly string prefix;
        readonly Version latest;
        readonly List<XmlElement> messages = new List<XmlElement>();
        readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();

        /// <summary>Each form (or path) recorded, under its route: locate, report/push, report/click, click, updateWinTime, update.</summary>
        public readonly List<KeyValuePair<string, Dictionary<string, string>>> Records = new List<KeyValuePair<string, Dictionary<string, string>>>();

        public static void Main(string[] args)
        {
            new Server(int.Parse(args[0]), args[1], args.Length > 2 ? args[2] : null).Start();
            Console.WriteLine("Server stand-in listening on 127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port, string latestVersion, string messagesFile)
        {
            prefix = "http://127.0.0.1:" + port + "/";
            latest = new Version(latestVersion);
            if (messagesFile != null)
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(messagesFile);
                messages.AddRange(doc.DocumentElement.SelectNodes("think").Cast<XmlElement>());
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch { break; }
                    try { using (client) lock (this) Answer(client); }
                    catch (Exception e) { Console.WriteLine(e.Message); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        void Answer(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            string[] head = ReadLine(stream).Split(' ');
            Request request = new Request { Method = head[0], Path = head[1].Split('?')[0], Remote = (IPEndPoint)client.Client.RemoteEndPoint };
            int length = 0;
            for (string line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                string name = line.Substring(0, line.IndexOf(':')).Trim().ToLowerInvariant(), value = line.Substring(line.IndexOf(':') + 1).Trim();
                if (name == "content-length") length = int.Parse(value);
                else if (name == "content-type") request.ContentType = value;
                else if (name == "expect") Send(stream, "HTTP/1.1 100 Continue\r\n\r\n");
            }
            byte[] body = new byte[length];
            for (int read = 0; read < length; )
                read += stream.Read(body, read, length - read);
            string path = request.Path.Trim('/');
            string route = new[] { "index/chat/doUploadFile", "report/push", "report/click" }.FirstOrDefault(r => path == r) ?? path.Split('/')[0];
            string[] rest = path.Substring(route.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            Dictionary<string, string> form = ParseForm(Encoding.UTF8.GetString(body));
            object answer;
            try
            {
                answer = Route(request, route, rest, form, body);
            }
            catch (Exception e)
            {
                answer = Json(500, e.Message, null);
            }
            byte[] bytes = answer as byte[] ?? Encoding.UTF8.GetBytes(answer.ToString());
            Send(stream, "HTTP/1.1 200 OK\r\nContent-Type: " + (answer is byte[] ? "application/octet-stream" : "text/plain; charset=utf-8") +
                "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(bytes, 0, bytes.Length);
        }

        static string ReadLine(NetworkStream stream)
        {
            List<byte> line = new List<byte>();
            for (int b = stream.ReadByte(); b >= 0 && b != '\n'; b = stream.ReadByte())
                line.Add((byte)b);
            return Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
        }

        static void Send(NetworkStream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        object Route(Request request, string route, string[] rest, Dictionary<string, string> form, byte[] body)
        {
            switch (request.Method + " " + route)
            {
                case "POST directUpdate":
                    {
                        if (!Has(form, "msp_code", "channel_code", "client_version") || !Version.TryParse(form["client_version"], out Version client))
                            return Json(400, "msp_code, channel_code and client_version are required", null);
                        bool newer = client < latest;
                        // The latest version is answered with no download_url at all.
                        return Json(200, newer ? "update available" : "latest version", newer ? new JObject
                        {
                            ["download_url"] = prefix + "download/" + form["channel_code"] + "_" + form["msp_code"] + "/setup_" + latest + ".exe",
                            ["update_note"] = "Version " + latest + " is available."
                        } : null);
                    }
                case "POST locate":
                    return Record(route, form, "account", "channel_code", "msp_code");
                case "POST report/push":
                    return Record(route, form, "push_id", "account", "receive_time");
                case "POST report/click":
                    return Record(route, form, "push_id", "account");
                case "POST click":
                    return Record(route, form, "account", "ad_url", "channel_code", "msp_code");
                case "PUT push":
                    {
                        long.TryParse(rest[0], out long id);
                        XmlElement next = messages.FirstOrDefault(m => long.Parse(m["id"].InnerText) > id);
                        return next != null ? next.OuterXml : "<think/>";
                    }
                case "POST user":
                    {
                        if (!Has(form, "account", "password", "channel_code", "msp_code"))
                            return Json(400, "account, password, channel_code and msp_code are required", null);
                        if (accounts.ContainsKey(form["account"]))
                            return Json(702, "account already registered", null);
                        accounts[form["account"]] = new Account { Password = form["password"], Sn = form.ContainsKey("sn") ? form["sn"] : "null" };
                        return Json(200, "registered", null);
                    }
                case "POST userLogin":
                    {
                        if (!Has(form, "account", "password") || !accounts.TryGetValue(form["account"], out Account account) || account.Password != form["password"])
                            return Json(401, "unknown account or wrong password", null);
                        string token = Guid.NewGuid().ToString("N");
                        tokens[token] = form["account"];
                        return Json(200, "logged in", new JObject
                        {
                            ["user_token"] = token,
                            ["communication_id"] = "c_" + form["account"],
                            ["communication_token"] = Guid.NewGuid().ToString("N"),
                            ["ip"] = request.Remote.Address.ToString(),
                            ["communication_server"] = prefix,
                            ["relay_server"] = prefix,
                            ["register_num"] = accounts.Values.Count(a => a.Sn == account.Sn)
                        });
                    }
                case "PUT index":
                    return tokens.Remove(rest[0]) ? Json(200, "logged out", null) : Json(404, "unknown token", null);
                case "POST copyAccount":
                    {
                        if (!Has(form, "old_account", "old_password", "new_account", "new_password"))
                            return "MISSING";
                        if (!accounts.TryGetValue(form["old_account"], out Account old))
                            return "NOEXIST";
                        if (old.Password != form["old_password"])
                            return "WRONGPASSWORD";
                        accounts[form["new_account"]] = new Account { Password = form["new_password"], Sn = form.ContainsKey("new_sn") ? form["new_sn"] : old.Sn, Bound = old.Bound };
                        return "OK";
                    }
                case "PUT refresh":
                    {
                        if (rest.Length < 4 || !tokens.TryGetValue(rest[0], out string name) || name != rest[1])
                            return Json(401, "unknown token", null);
                        tokens.Remove(rest[0]);
                        string token = Guid.NewGuid().ToString("N");
                        tokens[token] = name;
                        return Json(200, "refreshed", new JObject { ["token"] = token });
                    }
                case "PUT bind":
                    {
                        if (rest.Length < 4 || !accounts.TryGetValue(rest[0], out Account account))
                            return Json(404, "unknown account", null);
                        if (account.Bound == rest[1])
                            return Json(802, "already bound", null);
                        account.Bound = rest[1];
                        return Json(200, "bound", null);
                    }
                case "POST updateWinTime":
                    if (!Has(form, "account", "win_install_time"))
                        return "MISSING";
                    if (!accounts.ContainsKey(form["account"]))
                        return "NOEXIST";
                    Record(route, form);
                    return "OK";
                case "PUT tools":
                    return files.ContainsKey(rest[0]) ? Json(200, "tool", new JObject { ["content"] = prefix + "files/" + rest[0] }) : Json(404, "unknown tool", null);
                case "GET files":
                    return files[rest[0]];
                case "POST index/chat/doUploadFile":
                    {
                        Dictionary<string, string> fields = new Dictionary<string, string>();
                        string fileName = null;
                        byte[] data = null;
                        string boundary = Regex.Match(request.ContentType ?? "", "boundary=([^;]+)").Groups[1].Value;
                        string latin = Encoding.GetEncoding("iso-8859-1").GetString(body);
                        foreach (string part in latin.Split(new[] { "\r\n--" + boundary }, StringSplitOptions.None))
                        {
                            int split = part.IndexOf("\r\n\r\n");
                            if (split < 0)
                                continue;
                            string headers = part.Substring(0, split);
                            string content = part.Substring(split + 4);
                            Match file = Regex.Match(headers, "filename=\"([^\"]*)\"");
                            if (file.Success)
                            {
                                fileName = file.Groups[1].Value;
                                data = Encoding.GetEncoding("iso-8859-1").GetBytes(content);
                            }
                            else
                                fields[Regex.Match(headers, "name=\"([^\"]*)\"").Groups[1].Value] = content;
                        }
                        if (data == null || !fields.ContainsKey("communication_id"))
                            return "";
                        string stored = fields["communication_id"] + "_" + fileName;
                        files[stored] = data;
                        return stored;
                    }
                case "POST update":
                    {
                        if (!Has(form, "account", "new_account", "new_channel_code", "new_msp_code"))
                            return Json(400, "account, new_account, new_channel_code and new_msp_code are required", null);
                        if (!accounts.TryGetValue(form["account"], out Account account))
                            return Json(404, "unknown account", null);
                        accounts.Remove(form["account"]);
                        accounts[form["new_account"]] = account;
                        return Record(route, form);
                    }
            }
            return Json(404, "no route " + request.Method + " " + route, null);
        }

        // application/x-www-form-urlencoded: '+' stands for a space, %XX for a byte of UTF-8.
        static Dictionary<string, string> ParseForm(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return form;
        }

        static bool Has(Dictionary<string, string> form, params string[] names)
        {
            return names.All(n => form.ContainsKey(n) && form[n].Length > 0);
        }

        string Record(string route, Dictionary<string, string> form, params string[] required)
        {
            if (!Has(form, required))
                return Json(400, string.Join(", ", required) + " required", null);
            Records.Add(new KeyValuePair<string, Dictionary<string, string>>(route, form));
            Console.WriteLine(route + ": " + string.Join("&", form.Select(f => f.Key + "=" + f.Value)));
            return Json(200, "recorded", null);
        }

        static string Json(int code, string message, JObject content)
        {
            return new JObject { ["ResultCode"] = code, ["ResultMsg"] = message, ["ResultContent"] = content ?? new JObject() }.ToString();
        }
    }
}
