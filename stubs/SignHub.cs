// Stand-in for the server's SignalR 2 hub "signHub", which can't be had here: a plain SignalR 2
// server over server-sent events on a loopback port. It records what each connection registers and
// pushes sign requests and Shutdown when told to; it commands no other machines.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class SignHub : LoopbackServer
    {
        public class Registration
        {
            public string ClientId;
            public List<string> Serials = new List<string>();
            public string MachineName;
            public string Ip;
        }

        /// <summary>Keyed by connection token.</summary>
        public readonly ConcurrentDictionary<string, Registration> Registrations =
            new ConcurrentDictionary<string, Registration>();

        private readonly ConcurrentDictionary<string, HttpListenerResponse> _streams =
            new ConcurrentDictionary<string, HttpListenerResponse>();

        private int _messageId;

        /// <summary>When set, the next hub call is answered with a hub error and not recorded.</summary>
        public bool FailNextCall;

        public SignHub(int port)
        {
            Start(port);
        }

        public override void Stop()
        {
            foreach (HttpListenerResponse stream in _streams.Values)
                stream.Abort();

            base.Stop();
        }

        protected override void Handle(HttpListenerContext context)
        {
            string token = context.Request.QueryString["connectionToken"] ?? "";

            switch (context.Request.Url.Segments.Last())
            {
                case "negotiate":
                    Reply(context, new
                    {
                        Url = "/signalr", ConnectionToken = Guid.NewGuid().ToString("N"), ConnectionId = Guid.NewGuid().ToString("N"),
                        KeepAliveTimeout = (double?)null, DisconnectTimeout = 30.0, ConnectionTimeout = 110.0, TryWebSockets = false,
                        ProtocolVersion = "1.5", TransportConnectTimeout = 5.0, LongPollDelay = 0.0
                    });
                    break;
                case "connect":
                case "reconnect":
                    context.Response.ContentType = "text/event-stream";
                    context.Response.SendChunked = true;
                    _streams[token] = context.Response;
                    Write(context.Response, "data: initialized\n\n");
                    Write(context.Response, "data: {\"C\":\"c-0\",\"S\":1,\"M\":[]}\n\n");
                    break;
                case "start":
                    Reply(context, new { Response = "started" });
                    break;
                case "ping":
                    Reply(context, new { Response = "pong" });
                    break;
                case "send":
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    JObject call = JObject.Parse(Uri.UnescapeDataString(body.Substring("data=".Length).Replace('+', ' ')));

                    if (FailNextCall)
                    {
                        FailNextCall = false;
                        Reply(context, new { I = (string)call["I"], E = "Lỗi máy chủ" });
                        break;
                    }

                    // The hub name in the call's H field is not checked here, so any method on any
                    // hub is accepted, answered without error and recorded. A real SignalR 2
                    // server dispatches on H and answers an unknown hub or method with an error.
                    Record(token, (string)call["M"], (JArray)call["A"]);
                    Reply(context, new { I = (string)call["I"] });
                    break;
                default: // abort
                    if (_streams.TryRemove(token, out HttpListenerResponse stream))
                        stream.Close();
                    Registrations.TryRemove(token, out _);
                    context.Response.Close();
                    break;
            }
        }

        private void Record(string token, string method, JArray args)
        {
            Registration registration = Registrations.GetOrAdd(token, _ => new Registration());

            lock (registration)
            {
                if (method == "RegisterApp")
                {
                    registration.ClientId = (string)args[0];
                    registration.Serials = args[1].ToObject<List<string>>() ?? new List<string>();
                    registration.MachineName = (string)args[2];
                    registration.Ip = (string)args[3];
                }
                else if (method == "RegisterSerial")
                {
                    registration.Serials.Add((string)args[0]);
                }
                else if (method == "UnregisterSerial")
                {
                    registration.Serials.RemoveAll(s => string.Equals(s, (string)args[0], StringComparison.OrdinalIgnoreCase));
                }
            }

            Console.WriteLine($"{method} {args.ToString(Formatting.None)}");
        }

        /// <summary>Typed commands: sign SERIAL [TYPE], shutdown, list. Returns what to print.</summary>
        public string Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            switch (words.FirstOrDefault())
            {
                case "sign" when words.Length > 1:
                    string token = Registrations.FirstOrDefault(r => r.Value.Serials.Contains(words[1], StringComparer.OrdinalIgnoreCase)).Key;

                    if (token == null)
                        return "Không có kết nối nào đăng ký serial " + words[1];

                    Push(token, "SignRequestReceived", words[1], words.Length > 2 ? words[2] : "");
                    return "Đã gửi yêu cầu ký tới " + Registrations[token].ClientId;
                case "shutdown":
                    foreach (string connection in _streams.Keys)
                        Push(connection, "Shutdown");
                    return "Đã gửi Shutdown tới " + _streams.Count + " kết nối";
                case "list":
                    return string.Join(Environment.NewLine, Registrations.Values.Select(
                        r => $"{r.ClientId} {r.MachineName} {r.Ip} [{string.Join(", ", r.Serials)}]"));
                default:
                    return "Lệnh: sign SERIAL [TYPE] | shutdown | list";
            }
        }

        private void Push(string token, string method, params string[] args)
        {
            var message = new { C = "c-" + Interlocked.Increment(ref _messageId), M = new[] { new { H = "signHub", M = method, A = args } } };

            try
            {
                if (_streams.TryGetValue(token, out HttpListenerResponse stream))
                    Write(stream, "data: " + JsonConvert.SerializeObject(message) + "\n\n");
            }
            catch (Exception)
            {
                // The client went away without an abort.
                _streams.TryRemove(token, out _);
            }
        }

        private static void Write(HttpListenerResponse response, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);

            lock (response)
            {
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
            }
        }

        private static void Reply(HttpListenerContext context, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }
}
