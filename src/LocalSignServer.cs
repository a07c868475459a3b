/*
 * Runs a small JSON-over-HTTP endpoint on the loopback address that lets a browser page ask this
 * app to sign or to report its client id. Start opens an HttpListener and arms one asynchronous
 * receive. Each OnRequest call arms the next receive before handling its own request, so a slow
 * request does not hold up the next one, and the chain ends once the listener is stopped. Every
 * request gets CORS headers, then passes the OPTIONS, token, method and path checks in that order.
 * A valid notify body raises SignRequestReceived with the normalized serial, and replies are small
 * JSON objects written by WriteResponse or WriteClientIdResponse.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Diagnostics;
using Newtonsoft.Json;

namespace COApp
{
    public class LocalSignServer
    {
        /// <summary>
        /// Null before Start and after Stop; BeginReceive checks it, so a stopped server arms no
        /// further receives.
        /// </summary>
        private HttpListener _listener;

        private int _port;
        /// <summary>
        /// Shared secret that every non-OPTIONS request must send in the X-Sign-Token header; the
        /// comparison is ordinal and case-sensitive.
        /// </summary>
        private string _token;

        /// <summary>
        /// Raised from the listener's callback thread, not the UI thread, with the trimmed
        /// upper-case serial, so a handler that touches forms has to marshal to the UI thread
        /// itself.
        /// </summary>
        public event Action<string> SignRequestReceived;

        public void Start(int port, string token)
        {
            _port = port;
            _token = token;

            _listener = new HttpListener();
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();

            Debug.WriteLine($"LocalSignServer START: http://127.0.0.1:{port}/");

            // Only the first receive is armed here; OnRequest arms each later one.
            BeginReceive();
        }

        public void Stop()
        {
            try
            {
                if (_listener != null)
                {
                    // Stop is called only on a listening instance, but Close runs either way to
                    // release the listener's resources.
                    if (_listener.IsListening)
                        _listener.Stop();

                    _listener.Close();
                    // Clearing the field makes BeginReceive return early for any callback still in
                    // flight.
                    _listener = null;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("LocalSignServer Stop lỗi: " + ex.Message);
            }
        }

        private void BeginReceive()
        {
            try
            {
                // A stopped or cleared listener returns without arming, which ends the receive
                // chain.
                if (_listener == null || !_listener.IsListening)
                    return;

                _listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("BeginReceive lỗi: " + ex.Message);
            }
        }

        private void OnRequest(IAsyncResult result)
        {
            HttpListenerContext context = null;

            try
            {
                // Completes the receive armed by BeginReceive; if the listener was closed in the
                // meantime it throws ObjectDisposedException or HttpListenerException, which the
                // quiet catches below absorb without arming another receive.
                context = _listener.EndGetContext(result);

                // Nhận request tiếp theo ngay lập tức
                BeginReceive();

                string method = context.Request.HttpMethod.ToUpperInvariant();
                // Paths are compared without case or a trailing slash: "/API/Sign/Notify/" becomes
                // "/api/sign/notify", while a bare "/" becomes an empty string and ends in the 404
                // branch.
                string path = context.Request.Url.AbsolutePath
                    .TrimEnd('/')
                    .ToLowerInvariant();

                string origin = context.Request.Headers["Origin"];

                Debug.WriteLine("================================================");
                Debug.WriteLine("LocalSignServer REQUEST");
                Debug.WriteLine("Method: " + method);
                Debug.WriteLine("Path: " + path);
                Debug.WriteLine("Origin: " + origin);

                // CORS chung
                AddCorsHeaders(context.Response, origin);

                // Preflight
                if (method == "OPTIONS")
                {
                    Debug.WriteLine("LocalSignServer: OPTIONS");

                    // Preflight is answered before the token check because browsers send
                    // preflights without the custom X-Sign-Token header; the browser reads the
                    // CORS headers set above from this 204.
                    context.Response.StatusCode = 204;
                    context.Response.Close();
                    return;
                }

                string token = context.Request.Headers["X-Sign-Token"];

                // A missing header yields null, which fails against a non-null token. The token is
                // checked before the method and path, so a GET with a wrong token gets 401 rather
                // than 405.
                if (!string.Equals(token, _token, StringComparison.Ordinal))
                {
                    Debug.WriteLine("LocalSignServer: TOKEN INVALID");

                    WriteResponse(
                        context,
                        401,
                        false,
                        "Unauthorized"
                    );

                    return;
                }

                if (method != "POST")
                {
                    WriteResponse(
                        context,
                        405,
                        false,
                        "Chỉ hỗ trợ POST"
                    );

                    return;
                }

                // ==========================================================
                // ENDPOINT THEO DÕI
                // ==========================================================
                if (path != "/api/sign/notify" &&
                    path != "/api/app/clientid")
                {
                    // Only two POST endpoints exist; any other path gets 404, but only after the
                    // request has passed authorization.
                    WriteResponse(
                        context,
                        404,
                        false,
                        "Endpoint không tồn tại"
                    );

                    return;
                }

                // ==========================================================
                // API KHÔNG CẦN BODY
                // ==========================================================
                if (path == "/api/app/clientid")
                {
                    // The client id lookup ignores any body and writes its own reply, which
                    // includes code and clientId fields.
                    GetClientId(context);
                    return;
                }

                // ==========================================================
                // ĐỌC BODY CHO API CẦN SERIAL
                // ==========================================================
                string body;

                // The body is decoded with the charset the request declared.
                using (StreamReader reader =
                    new StreamReader(
                        context.Request.InputStream,
                        context.Request.ContentEncoding))
                {
                    body = reader.ReadToEnd();
                }

                Debug.WriteLine("BODY: " + body);

                // Newtonsoft matches the Serial property without regard to case, so {"serial":"x"}
                // also binds. Malformed JSON throws and ends in the 500 branch, while a literal
                // null body deserializes to null and gets 400.
                SignRequest request =
                    JsonConvert.DeserializeObject<SignRequest>(body);

                if (request == null ||
                    string.IsNullOrWhiteSpace(request.Serial))
                {
                    WriteResponse(
                        context,
                        400,
                        false,
                        "Thiếu Serial"
                    );

                    return;
                }

                // Normalization example: " ab12cd " becomes "AB12CD", so handlers can compare
                // serials exactly.
                string serial =
                    request.Serial.Trim().ToUpperInvariant();

                Debug.WriteLine("SIGN SERIAL: " + serial);

                // Handlers run synchronously before the 200 is written; an exception from a
                // handler reaches the generic catch and turns the reply into a 500.
                SignRequestReceived?.Invoke(serial);

                WriteResponse(context, 200, true, "Đã nhận yêu cầu ký");
            }
            catch (ObjectDisposedException)
            {
                // Server đang tắt
            }
            catch (HttpListenerException)
            {
                // Listener đã dừng
            }
            catch (Exception ex)
            {
                // Other failures are logged and, once a context exists, answered with 500 and the
                // exception message.
                Debug.WriteLine("LocalSignServer OnRequest lỗi: " + ex.ToString());

                try
                {
                    if (context != null)
                    {
                        WriteResponse(context, 500, false, ex.Message);
                    }
                }
                catch { }
            }
        }

        private void AddCorsHeaders(HttpListenerResponse response, string origin)
        {
            try
            {
                // The request's Origin is echoed back rather than "*", and only when the header is
                // present, so requests without an Origin get no Allow-Origin header.
                if (!string.IsNullOrWhiteSpace(origin))
                {
                    response.Headers["Access-Control-Allow-Origin"] = origin;
                }

                response.Headers["Access-Control-Allow-Methods"] = "POST, OPTIONS";
                response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-Sign-Token";
                // Answers the private network access preflight that browsers send when a public
                // page calls a loopback address.
                response.Headers["Access-Control-Allow-Private-Network"] = "true";
                // Lets the browser cache the preflight result for 600 seconds.
                response.Headers["Access-Control-Max-Age"] = "600";
                // Allow-Origin changes with the request's Origin, so caches must key on that
                // header.
                response.Headers["Vary"] = "Origin";
            }
            catch (Exception ex)
            {
                Debug.WriteLine("AddCorsHeaders lỗi: " + ex.ToString());
            }
        }

        /// <summary>
        /// Maps the ClientIdManager result to JSON. An empty or whitespace id gives 404 with
        /// CLIENT_ID_NOT_FOUND, a value gives 200 with CLIENT_ID_FOUND, and an exception gives 500
        /// with code ERROR and its message.
        /// </summary>
        private void GetClientId(HttpListenerContext context)
        {
            try
            {
                string clientId = ClientIdManager.GetClientId();

                Debug.WriteLine("LocalSignServer ClientId: " + clientId);

                if (string.IsNullOrWhiteSpace(clientId))
                {
                    WriteClientIdResponse(
                        context,
                        404,
                        false,
                        "CLIENT_ID_NOT_FOUND",
                        "Không tìm thấy ClientId",
                        null
                    );

                    return;
                }

                WriteClientIdResponse(
                    context,
                    200,
                    true,
                    "CLIENT_ID_FOUND",
                    "Lấy ClientId thành công",
                    clientId
                );
            }
            catch (Exception ex)
            {
                Debug.WriteLine("GetClientId lỗi: " + ex.ToString());

                WriteClientIdResponse(
                    context,
                    500,
                    false,
                    "ERROR",
                    ex.Message,
                    null
                );
            }
        }

        /// <summary>
        /// Follows the same write sequence as WriteResponse but adds code and clientId; with
        /// default Newtonsoft settings a null clientId is still written as null.
        /// </summary>
        private void WriteClientIdResponse(
            HttpListenerContext context,
            int statusCode,
            bool success,
            string code,
            string message,
            string clientId = null)
        {
            try
            {
                var response = new
                {
                    success = success,
                    code = code,
                    message = message,
                    clientId = clientId
                };

                string json = JsonConvert.SerializeObject(response);

                byte[] bytes = Encoding.UTF8.GetBytes(json);

                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentEncoding = Encoding.UTF8;
                // The length is the UTF-8 byte count, not the string length, because non-ASCII
                // message text takes more than one byte per character.
                context.Response.ContentLength64 = bytes.Length;

                string origin = context.Request.Headers["Origin"];
                // Headers are set again here, before the body is written, because headers can no
                // longer change once writing starts.
                AddCorsHeaders(context.Response, origin);

                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                // Closing the output stream sends the response and ends the request; write errors
                // are only logged.
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("WriteClientIdResponse lỗi: " + ex.ToString());
            }
        }

        /// <summary>
        /// Writes {success, message} as UTF-8 JSON with the given status; every OnRequest path
        /// except OPTIONS and the client id lookup finishes here.
        /// </summary>
        private void WriteResponse(
            HttpListenerContext context,
            int statusCode,
            bool success,
            string message)
        {
            try
            {
                var response = new
                {
                    success = success,
                    message = message
                };

                string json = JsonConvert.SerializeObject(response);

                byte[] bytes = Encoding.UTF8.GetBytes(json);

                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentLength64 = bytes.Length;

                string origin = context.Request.Headers["Origin"];
                AddCorsHeaders(context.Response, origin);

                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("WriteResponse lỗi: " + ex.ToString());
            }
        }

    }

    /// <summary>
    /// JSON body of the notify endpoint; only Serial is read.
    /// </summary>
    public class SignRequest
    {
        public string Serial { get; set; }
    }
}
