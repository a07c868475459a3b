/*
 * Runs the signing client's window. On load it does four things in order: reads the kept client
 * id, lists the serials of personal certificates that have a private key, starts the local sign
 * endpoint with the configured port and token, and connects to the SignalR hub with that id and
 * those serials. Sign requests from either source go through OnSignRequest to a background task.
 * That task fetches the document from the SOAP service, trying the backup only when the primary
 * raises WebException, signs it with XAdES and sends it back. Log and status text can come from
 * any thread and reaches the controls through RunOnUi.
 */
using COApp.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;

namespace COApp
{
    /// <summary>
    /// Main window: starts LocalSignServer and LocalSignSignalR, shows the client id, the token's
    /// certificate serials, the hub status and a log, and handles sign requests from both.
    /// </summary>
    public partial class Form1 : Form
    {
        private readonly LocalSignServer _localSignServer = new LocalSignServer();
        private readonly LocalSignSignalR _signalR = new LocalSignSignalR();

        private string _clientId;
        /// <summary>
        /// The serials last sent to the hub. btnRefresh_Click diffs the store against this list, so
        /// it must be replaced only after the register and unregister calls for that refresh have
        /// run.
        /// </summary>
        private List<string> _serials = new List<string>();

        public Form1()
        {
            InitializeComponent();

            // The local endpoint gives no sign type.
            _localSignServer.SignRequestReceived += serial => OnSignRequest(serial, "");
            _signalR.SignRequestReceived += OnSignRequest;
            // ShowStatus goes through RunOnUi, so this event may be raised from a thread other
            // than the UI thread.
            _signalR.SignalRStatus += ShowStatus;
        }

        private async void Form1_Load(object sender, EventArgs e)
        {
            // _clientId must be set before ConnectSignalR below, which passes it to the hub.
            _clientId = ClientIdManager.GetClientId();
            lblClientId.Text = "ClientId: " + _clientId;

            _serials = ReadSerials();
            ShowSerials();

            // A port that can't be opened is only logged, so the hub connection is still attempted
            // and hub sign requests still work.
            try
            {
                _localSignServer.Start(Settings.Default.LocalSignPort, Settings.Default.LocalSignToken);
                Log("Đã mở cổng ký " + Settings.Default.LocalSignPort);
            }
            catch (Exception ex)
            {
                Log("Không mở được cổng " + Settings.Default.LocalSignPort + ": " + ex.Message);
            }

            await ConnectSignalR();
        }

        private async Task ConnectSignalR()
        {
            ShowStatus("Đang kết nối " + Settings.Default.SignalRUrl);

            bool connected = await _signalR.ConnectAsync(Settings.Default.SignalRUrl, _clientId, _serials);

            ShowStatus(connected ? "Đã kết nối" : "Không kết nối được");
        }

        /// <summary>
        /// The certificates with a private key in the current user's personal store, where a USB
        /// token's certificates appear.
        /// </summary>
        private static List<X509Certificate2> TokenCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.ReadOnly);

                // Certificates without a private key can't sign, so they are left out. The store
                // is opened read-only and closed in the finally, even if enumeration throws.
                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.HasPrivateKey)
                    .ToList();
            }
            finally
            {
                store.Close();
            }
        }

        private static List<string> ReadSerials()
        {
            // Upper-cased and de-duplicated. For example, certificates with serials "ab12" and
            // "AB12" give the single entry "AB12".
            return TokenCertificates()
                .Select(c => c.SerialNumber.ToUpperInvariant())
                .Distinct()
                .ToList();
        }

        private void ShowSerials()
        {
            lstSerials.Items.Clear();
            lstSerials.Items.AddRange(_serials.ToArray());
        }

        /// <summary>
        /// Called on the listener or hub thread; the signing moves off it (and off the UI thread),
        /// so the local endpoint answers without waiting for it.
        /// </summary>
        private void OnSignRequest(string serial, string signType)
        {
            Log("Yêu cầu ký: serial " + serial +
                (string.IsNullOrEmpty(signType) ? "" : ", loại " + signType));

            // Task.Run returns at once. SignAndSend catches its own exceptions and reports them
            // through Log.
            Task.Run(() => SignAndSend(serial, signType, Log));
        }

        /// <summary>
        /// The sign flow: the token's certificate for the serial, the document from the invoice
        /// service, an enveloped XAdES signature over it, and the signed document sent back. Each
        /// outcome goes to the log.
        /// </summary>
        public static void SignAndSend(string serial, string signType, Action<string> log)
        {
            try
            {
                // The comparison ignores case, so a request for "ab12" finds a certificate whose
                // SerialNumber is "AB12". If several match, the first in store order is used.
                X509Certificate2 certificate = TokenCertificates().FirstOrDefault(
                    c => string.Equals(c.SerialNumber, serial, StringComparison.OrdinalIgnoreCase));

                if (certificate == null)
                {
                    log("Không tìm thấy chứng thư có khóa riêng với serial " + serial);
                    return;
                }

                // The two lambdas read alike, but each takes a different client type, so each is
                // written out for its own service.
                string xml = CallService(
                    client => client.GetSignData(serial, signType),
                    client => client.GetSignData(serial, signType));

                // An empty or whitespace answer means nothing is waiting for this serial. The flow
                // stops before signing, and SendSignedData is not called.
                if (string.IsNullOrWhiteSpace(xml))
                {
                    log("Không có dữ liệu cần ký cho serial " + serial);
                    return;
                }

                string signedXml = SignXml(xml, certificate);

                string result = CallService(
                    client => client.SendSignedData(serial, signType, signedXml),
                    client => client.SendSignedData(serial, signType, signedXml));

                log("Đã ký và gửi: " + result);
            }
            catch (Exception ex)
            {
                // This catches failures from every step, including a backup call that also fails
                // and a signature that can't be computed.
                log("Lỗi ký serial " + serial + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The primary service first; the backup only where the primary can't be reached.
        /// </summary>
        private static string CallService(
            Func<MySoapClient, string> primary,
            Func<MySoapClient_bak, string> backup)
        {
            string result = null;

            try
            {
                // Use takes a callback, so the result comes back through the captured local
                // assigned inside the lambda.
                SoapCaller.Use(client => result = primary(client));
            }
            catch (WebException)
            {
                SoapCaller.Use_bak(client => result = backup(client));
            }

            return result;
        }

        private const string XadesNamespace = "http://uri.etsi.org/01903/v1.3.2#";

        /// <summary>
        /// Enveloped signature over the whole document (RSA-SHA256, SHA-256 digests) with XAdES
        /// SignedProperties holding the signing time in a ds:Object, signed by a second Reference
        /// that SignedXmlXades resolves.
        /// </summary>
        private static string SignXml(string xml, X509Certificate2 certificate)
        {
            // Whitespace is kept so the signed text is exactly what was loaded. Dropping it would
            // change the digested content relative to the document a verifier loads.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);

            var signedXml = new SignedXmlXades(document) { SigningKey = certificate.GetRSAPrivateKey() };
            // The id "Signature" is what QualifyingProperties' Target "#Signature" points at
            // below.
            signedXml.Signature.Id = "Signature";
            signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

            // The empty URI digests the whole document. The enveloped transform removes the
            // Signature element from that digest, which is needed because the signature ends up
            // inside the same document.
            var documentReference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
            documentReference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(documentReference);

            XmlElement qualifying = document.CreateElement("xades", "QualifyingProperties", XadesNamespace);
            qualifying.SetAttribute("Target", "#Signature");
            XmlElement properties = document.CreateElement("xades", "SignedProperties", XadesNamespace);
            properties.SetAttribute("Id", "SignedProperties");
            // AppendChild returns the appended node, so the chain nests SignedProperties,
            // SignedSignatureProperties and SigningTime, and sets the text of the innermost. The
            // time is UTC to the second, with a trailing Z.
            qualifying.AppendChild(properties)
                .AppendChild(document.CreateElement("xades", "SignedSignatureProperties", XadesNamespace))
                .AppendChild(document.CreateElement("xades", "SigningTime", XadesNamespace))
                .InnerText = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // SelectNodes(".") wraps the single QualifyingProperties element in the XmlNodeList
            // that DataObject.Data takes.
            signedXml.AddObject(new System.Security.Cryptography.Xml.DataObject { Data = qualifying.SelectNodes(".") });

            var propertiesReference = new Reference("#SignedProperties")
            {
                DigestMethod = SignedXml.XmlDsigSHA256Url,
                Type = "http://uri.etsi.org/01903#SignedProperties"
            };
            // Exclusive canonicalization digests SignedProperties with only the namespaces it
            // uses.
            propertiesReference.AddTransform(new XmlDsigExcC14NTransform());
            signedXml.AddReference(propertiesReference);

            signedXml.KeyInfo = new KeyInfo();
            // The certificate travels in KeyInfo, so a verifier can take the public key from the
            // signature itself.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            // ComputeSignature digests both references and must come after every AddReference and
            // AddObject call.
            signedXml.ComputeSignature();

            // GetXml's element is imported into this document before it is appended. It becomes
            // the last child of the root element.
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            // Reconnects with the current _clientId and _serials. A refresh done while
            // disconnected is therefore carried by the next connection.
            await ConnectSignalR();
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            _signalR.Disconnect();
            ShowStatus("Đã ngắt kết nối");
        }

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
            // Only the difference is sent. For example, _serials [A, B] and store [B, C] give
            // RegisterSerial C and then UnregisterSerial A. If a call throws, the steps after it
            // don't run and _serials keeps the old list.
            List<string> current = ReadSerials();

            foreach (string serial in current.Except(_serials))
                await _signalR.RegisterSerial(serial);

            foreach (string serial in _serials.Except(current))
                await _signalR.UnregisterSerial(serial);

            _serials = current;
            ShowSerials();
            Log("Đã làm mới chứng thư: " + _serials.Count);
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The hub connection is closed first, then the local listener.
            _signalR.DisconnectForExit();
            _localSignServer.Stop();
        }

        /// <summary>The hub connection's state, in the status line and the log.</summary>
        private void ShowStatus(string status)
        {
            RunOnUi(() => lblStatus.Text = status);
            Log(status);
        }

        private void Log(string message)
        {
            // Local time to the second is prefixed to each line, which goes to both the console
            // and the log box.
            string line = DateTime.Now.ToString("HH:mm:ss") + " " + message;

            Console.WriteLine(line);
            RunOnUi(() => txtLog.AppendText(line + Environment.NewLine));
        }

        private void RunOnUi(Action action)
        {
            // BeginInvoke posts the action without waiting, so a listener, hub or signing thread
            // is not held up by the UI thread.
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
    }
}
