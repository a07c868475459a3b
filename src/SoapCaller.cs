/*
 * Subclasses two generated web service proxies so that every call opens a fresh HTTP/1.0
 * connection without keep-alive and with long timeouts. SoapCaller provides helpers that create,
 * use and dispose a client for each call.
 */
using System;
using System.Net;

namespace COApp
{
    public class MySoapClient : service78.WSHoadonCA2
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            // The cast needs an HTTP or HTTPS endpoint URL.
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);

            request.KeepAlive = false;                     // Không giữ kết nối TCP
            request.ProtocolVersion = HttpVersion.Version10; // Bắt buộc HTTP/1.0
            request.Timeout = 100000;                    // Timeout 100s
            // ReadWriteTimeout limits each read or write on the request and response streams,
            // separately from Timeout.
            request.ReadWriteTimeout = 100000;

            return request;
        }
    }

    public class MySoapClient_bak : service78_bak.WSHoadonCA2
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(uri);

            request.KeepAlive = false;                     // Không giữ kết nối TCP
            request.ProtocolVersion = HttpVersion.Version10; // Bắt buộc HTTP/1.0
            request.Timeout = 100000;                    // Timeout 100s
            request.ReadWriteTimeout = 100000;

            return request;
        }
    }

    // 🔹 Wrapper tiện dụng: tự động dispose
    public static class SoapCaller
    {
        /// <summary>
        /// The client is disposed when the action returns or throws; exceptions pass through to the
        /// caller.
        /// </summary>
        public static void Use(Action<MySoapClient> action)
        {
            using (var client = new MySoapClient())
            {
                action(client);
            }
        }

        /// <summary>
        /// Same as Use, but for MySoapClient_bak.
        /// </summary>
        public static void Use_bak(Action<MySoapClient_bak> action)
        {
            using (var client = new MySoapClient_bak())
            {
                action(client);
            }
        }
    }
}
