/*
 * xUnit tests that drive LocalSignServer over real HTTP on a loopback port. Each test gets a new
 * class instance, which starts a server with a fixed token on a free port and stops it in Dispose.
 * Send adds the X-Sign-Token and Origin headers only when given, and returns error responses
 * instead of throwing, so status codes can be asserted. The tests check the serial raised by
 * notify, the id returned by clientid, and the 401, 405, 404, 400 and preflight answers.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace COApp.Tests
{
    public class LocalSignServerTests : IDisposable
    {
        private const string Token = "test-token";

        private readonly LocalSignServer _server = new LocalSignServer();
        private readonly int _port = FreePort();

        public LocalSignServerTests()
        {
            _server.Start(_port, Token);
        }

        public void Dispose()
        {
            _server.Stop();
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused port. It is read back from
        /// LocalEndpoint and released so the server can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private HttpWebResponse Send(string method, string path, string token, string body = null, string origin = null)
        {
            var request = (HttpWebRequest)WebRequest.Create($"http://127.0.0.1:{_port}{path}");
            request.Method = method;

            if (token != null)
                request.Headers["X-Sign-Token"] = token;

            if (origin != null)
                request.Headers["Origin"] = origin;

            // Only POST writes a body. An absent body is sent as zero bytes with a JSON content
            // type.
            if (method == "POST")
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                request.ContentType = "application/json";
                request.ContentLength = bytes.Length;

                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        private static string ReadBody(HttpWebResponse response)
        {
            using (var reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        [Fact]
        public void Notify_RaisesTrimmedUpperSerial()
        {
            string raised = null;
            // The assertion after the response relies on the event having been raised before the
            // server answered.
            _server.SignRequestReceived += serial => raised = serial;

            using (var response = Send("POST", "/api/sign/notify", Token, "{\"Serial\":\" ab12 \"}"))
            {
                Assert.Equal(200, (int)response.StatusCode);
            }

            // The body's serial " ab12 " is expected to arrive trimmed and upper-cased as "AB12".
            Assert.Equal("AB12", raised);
        }

        [Fact]
        public void ClientId_AnswersTheKeptId()
        {
            using (var response = Send("POST", "/api/app/clientid", Token, ""))
            {
                Assert.Equal(200, (int)response.StatusCode);
                // ClientIdManager returns the id kept in its file, so the test and the server see
                // the same value.
                Assert.Contains("\"clientId\":\"" + ClientIdManager.GetClientId() + "\"", ReadBody(response));
            }
        }

        [Fact]
        public void ErrorPaths()
        {
            // No token header gives 401.
            using (var response = Send("POST", "/api/sign/notify", null, "{\"Serial\":\"AB12\"}"))
                Assert.Equal(401, (int)response.StatusCode);

            using (var response = Send("GET", "/api/sign/notify", Token))
                Assert.Equal(405, (int)response.StatusCode);

            using (var response = Send("POST", "/api/other", Token, "{}"))
                Assert.Equal(404, (int)response.StatusCode);

            using (var response = Send("POST", "/api/sign/notify", Token, "{\"Other\":1}"))
                Assert.Equal(400, (int)response.StatusCode);

            // The preflight sends no token yet expects 204 with the request's Origin echoed back.
            using (var response = Send("OPTIONS", "/api/sign/notify", null, origin: "http://page.example"))
            {
                Assert.Equal(204, (int)response.StatusCode);
                Assert.Equal("http://page.example", response.Headers["Access-Control-Allow-Origin"]);
            }
        }
    }
}
