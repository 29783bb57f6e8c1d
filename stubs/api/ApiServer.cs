// Stand-in for the VPN provider's web API, which is not reachable here: an HTTP server on loopback
// that answers the calls gardaNixLibrary makes, from its own data file (data.json).
//   POST /login      {email, password}  -> {error, message, userinfo, product}
//   POST /servers    {email, password}  -> every server of every protocol, marked with the account's favourites
//   POST /favourite  {email, password, server_id, favourite} -> {error}
//   GET  /ip                            -> the caller's IP and its location {ip, city, country, latitude, longitude}
//   GET  /version                       -> {version, url} of the latest release
// Run: mono gardaNixApi.exe PORT [DATAFILE]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace gardaNixApi
{
    /// <summary>
    /// Requests are answered one at a time on the single background thread that Start launches,
    /// which loops only while the listener is listening. A POST body is parsed as JSON, and the
    /// account is the first one in the data file whose email and password both match exactly.
    /// Favourites are kept only in memory, one set per email, so each run starts with none.
    /// /servers gives unknown credentials the full list with nothing favourited, while /favourite
    /// answers them with 401.
    /// </summary>
    public class ApiServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JObject data;
        private readonly Dictionary<string, HashSet<int>> favourites = new Dictionary<string, HashSet<int>>();

        public ApiServer(int port, string dataFile)
        {
            data = JObject.Parse(File.ReadAllText(dataFile));
            listener.Prefixes.Add("http://localhost:" + port + "/");
        }

        public static void Main(string[] args)
        {
            ApiServer server = new ApiServer(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json"));
            server.Start();
            Console.WriteLine("gardaNix API stand-in on http://localhost:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        answer(listener.GetContext());
                    }
                    catch (HttpListenerException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void answer(HttpListenerContext context)
        {
            JObject body = new JObject();
            if (context.Request.HttpMethod == "POST")
            {
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }
            JToken account = data["accounts"].FirstOrDefault(a => (string)a["email"] == (string)body["email"] && (string)a["password"] == (string)body["password"]);
            JToken result;
            int status = 200;
            switch (context.Request.Url.AbsolutePath)
            {
                case "/login":
                    result = account == null
                        ? new JObject { ["error"] = true, ["message"] = "Invalid Credentials" }
                        : new JObject { ["error"] = false, ["message"] = "", ["userinfo"] = account["userinfo"], ["product"] = account["product"] };
                    break;
                case "/servers":
                    result = new JArray(servers(account == null ? new HashSet<int>() : accountFavourites(account)));
                    break;
                case "/favourite" when account != null:
                    lock (favourites)
                    {
                        if ((bool)body["favourite"])
                        {
                            accountFavourites(account).Add((int)body["server_id"]);
                        }
                        else
                        {
                            accountFavourites(account).Remove((int)body["server_id"]);
                        }
                    }
                    result = new JObject { ["error"] = false };
                    break;
                case "/favourite":
                    status = 401;
                    result = new JObject { ["error"] = true, ["message"] = "Invalid Credentials" };
                    break;
                case "/ip":
                    string ip = context.Request.RemoteEndPoint.Address.ToString();
                    JToken place = data["locations"].FirstOrDefault(l => ip.StartsWith((string)l["prefix"]));
                    result = new JObject { ["ip"] = ip, ["city"] = place?["city"], ["country"] = place?["country"], ["latitude"] = place?["latitude"], ["longitude"] = place?["longitude"] };
                    break;
                case "/version":
                    result = data["version"];
                    break;
                default:
                    status = 404;
                    result = new JObject { ["error"] = true, ["message"] = "Not found" };
                    break;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(result.ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private HashSet<int> accountFavourites(JToken account)
        {
            lock (favourites)
            {
                string email = (string)account["email"];
                if (!favourites.ContainsKey(email))
                {
                    favourites[email] = new HashSet<int>();
                }
                return favourites[email];
            }
        }

        /// <summary>
        /// Each host of the data file serves every protocol it names, at that protocol's port; a
        /// server's id is the host's id times ten plus the protocol's place in the host's list.
        /// </summary>
        private IEnumerable<JObject> servers(HashSet<int> favourite)
        {
            foreach (JObject host in data["hosts"])
            {
                int index = 0;
                foreach (JProperty protocol in ((JObject)host["protocols"]).Properties())
                {
                    JObject server = (JObject)host.DeepClone();
                    server.Remove("protocols");
                    server["id"] = (int)host["id"] * 10 + index++;
                    server["protocol"] = protocol.Name;
                    server["port"] = protocol.Value;
                    lock (favourites)
                    {
                        server["is_favourited"] = favourite.Contains((int)server["id"]);
                    }
                    yield return server;
                }
            }
        }
    }
}
