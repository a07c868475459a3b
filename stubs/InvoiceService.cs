// Stand-in for the invoice web service (WSHoadonCA2.asmx): a small SOAP 1.1 server on a loopback
// port that does GetSignData and SendSignedData for real, on an inbox and an outbox folder.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace Stubs
{
    public class InvoiceService : LoopbackServer
    {
        private const string Tempuri = "http://tempuri.org/";

        /// <summary>The primary and the backup share one folder, so one lock serves both.</summary>
        private static readonly object _inboxLock = new object();

        private readonly string _inbox;
        private readonly string _outbox;

        public InvoiceService(int port, string folder)
        {
            _inbox = Directory.CreateDirectory(Path.Combine(folder, "inbox")).FullName;
            _outbox = Directory.CreateDirectory(Path.Combine(folder, "outbox")).FullName;
            Start(port);
        }

        protected override void Handle(HttpListenerContext context)
        {
            var envelope = new XmlDocument();
            envelope.Load(context.Request.InputStream);
            XmlNode call = envelope.SelectSingleNode("//*[local-name()='Body']/*");
            string method = call?.LocalName;

            if (method != "GetSignData" && method != "SendSignedData")
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                return;
            }

            string result = method == "GetSignData"
                ? GetSignData()
                : SendSignedData(call["serial", Tempuri]?.InnerText, call["signedXml", Tempuri]?.InnerText);

            byte[] bytes = Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                $"<{method}Response xmlns=\"{Tempuri}\"><{method}Result>{SecurityElement.Escape(result)}</{method}Result></{method}Response>" +
                "</soap:Body></soap:Envelope>");

            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>The next XML file waiting in the inbox, handed out once; empty when none is left.</summary>
        private string GetSignData()
        {
            lock (_inboxLock)
            {
                string file = Directory.GetFiles(_inbox, "*.xml").OrderBy(f => f).FirstOrDefault();

                if (file == null)
                    return "";

                string xml = File.ReadAllText(file);
                File.Delete(file);
                Console.WriteLine("GetSignData: " + Path.GetFileName(file));
                return xml;
            }
        }

        private string SendSignedData(string serial, string signedXml)
        {
            string file = Path.Combine(_outbox, $"{serial}-{DateTime.Now:yyyyMMddHHmmssfff}.xml");
            File.WriteAllText(file, signedXml);
            Console.WriteLine("SendSignedData: " + file);
            return "Đã lưu " + file;
        }
    }
}
