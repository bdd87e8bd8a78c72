// Stand-in for the remote logging server (a GraphQL server that cannot be had here). It takes
// HTTP POSTs of {query, variables} on 127.0.0.1 and answers the three mutations the program sends,
// as GraphQL does (data or errors):
//   login(email, password)  -> a fresh access_token, for the email and password it was started with
//   insert_devices_one      -> stores the device and its parameters, upserted by device_id and by
//                              (device_id, parameter_id); answers id
//   insert_logs             -> stores each value, upserted by (device_id, parameter_id); answers affected_rows
// The inserts need "authorization: Bearer <token>". A GET returns everything stored, as JSON.
//
//   mono GraphQLServer.exe <port> <email> <password>
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace StandIns
{
    public class GraphQLServerStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string email;
        private readonly string password;
        private readonly HashSet<string> tokens = new HashSet<string>();

        /// <summary>Devices by device_id, each with an "id" of the server's own.</summary>
        public Dictionary<string, JObject> Devices { get; } = new Dictionary<string, JObject>();
        /// <summary>Parameters by device_id and parameter_id.</summary>
        public Dictionary<(string, long), JObject> Parameters { get; } = new Dictionary<(string, long), JObject>();
        /// <summary>The last value of each parameter, by device_id and parameter_id.</summary>
        public Dictionary<(string, long), string> Logs { get; } = new Dictionary<(string, long), string>();

        public string Url { get; }

        /// <summary>Serves on 127.0.0.1 at the port given, or at a free one for port 0.</summary>
        public GraphQLServerStandIn(int port, string email, string password)
        {
            this.email = email;
            this.password = password;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception e) when (e is ObjectDisposedException || e is HttpListenerException)
            {
                return;
            }
            JObject answer;
            lock (Devices)
            {
                if (context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    try
                    {
                        answer = Execute(JObject.Parse(body), context.Request.Headers["authorization"]);
                    }
                    catch (Exception e)
                    {
                        answer = Error(e.Message);
                    }
                }
                else
                {
                    answer = JObject.FromObject(new
                    {
                        devices = Devices.Values,
                        parameters = Parameters.Values,
                        logs = Logs.Select(l => new { device_id = l.Key.Item1, parameter_id = l.Key.Item2, value = l.Value }),
                    });
                }
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>Runs the operation's first field with its $variables as arguments.</summary>
        private JObject Execute(JObject request, string authorization)
        {
            string query = (string)request["query"] ?? "";
            JObject variables = request["variables"] as JObject ?? new JObject();
            Match field = Regex.Match(query, @"\{\s*(\w+)");
            var args = Regex.Matches(query, @"(\w+)\s*:\s*\$(\w+)").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => variables[m.Groups[2].Value]);
            string name = field.Groups[1].Value;
            if (name == "login")
            {
                if ((string)args["email"] != email || (string)args["password"] != password)
                    return Error("invalid email or password");
                string token = Guid.NewGuid().ToString("N");
                tokens.Add(token);
                return Data(name, new JObject { ["access_token"] = token });
            }
            if (name != "insert_devices_one" && name != "insert_logs")
                return Error("field '" + name + "' not found in type: 'mutation_root'");
            if (authorization == null || !authorization.StartsWith("Bearer ") || !tokens.Contains(authorization.Substring(7)))
                return Error("authorization required");
            return name == "insert_devices_one" ? InsertDevice((JObject)args["object"]) : InsertLogs((JArray)args["objects"]);
        }

        private JObject InsertDevice(JObject device)
        {
            string deviceId = (string)device["device_id"];
            JObject parameters = (JObject)device["parameters"];
            device.Remove("parameters");
            device["id"] = Devices.TryGetValue(deviceId, out JObject stored) ? stored["id"] : Devices.Count + 1;
            Devices[deviceId] = device;
            foreach (JObject parameter in (JArray)parameters?["data"] ?? new JArray())
            {
                parameter["device_id"] = deviceId;
                Parameters[(deviceId, (long)parameter["parameter_id"])] = parameter;
            }
            return Data("insert_devices_one", new JObject { ["id"] = device["id"] });
        }

        private JObject InsertLogs(JArray logs)
        {
            foreach (JObject log in logs)
                if (!Devices.ContainsKey((string)log["device_id"]))
                    return Error("foreign key violation: no device " + log["device_id"]);
            foreach (JObject log in logs)
                Logs[((string)log["device_id"], (long)log["parameter_id"])] = (string)log["value"];
            return Data("insert_logs", new JObject { ["affected_rows"] = logs.Count });
        }

        private static JObject Data(string field, JObject value)
        {
            return new JObject { ["data"] = new JObject { [field] = value } };
        }

        private static JObject Error(string message)
        {
            return new JObject { ["errors"] = new JArray(new JObject { ["message"] = message }) };
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("usage: GraphQLServer.exe <port> <email> <password>");
                return;
            }
            using (var server = new GraphQLServerStandIn(int.Parse(args[0]), args[1], args[2]))
            {
                Console.WriteLine("GraphQL server stand-in at {0}. Enter ends it.", server.Url);
                Console.ReadLine();
            }
        }
    }
}
