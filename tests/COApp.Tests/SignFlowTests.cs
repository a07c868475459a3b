/*
 * Drives Form1.SignAndSend end to end: an InvoiceService is started on a loopback port over a
 * per-test temp folder, one invoice is written to its inbox, and the outbox is checked afterwards.
 * The static constructor points both service URL settings at fixed ports before any test runs. The
 * fixed ports and the shared Settings.Default are why test parallelization is turned off. Each
 * test instance owns its folder and service, and Dispose stops the service and deletes the folder.
 */
using COApp.Properties;
using Stubs;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace COApp.Tests
{
    /// <summary>
    /// Form1's sign flow against the stand-in invoice service and the test certificate that
    /// stubs/make-token.sh adds.
    /// </summary>
    public class SignFlowTests : IDisposable
    {
        private const int PrimaryPort = 18891;
        private const int BackupPort = 18892;

        static SignFlowTests()
        {
            // Mono's settings provider reads the runner's config, not this assembly's, so the
            // service URLs are pointed at the stand-ins here.
            Settings.Default["E_invoiceCA2_service78_WSHoadonCA2"] = $"http://127.0.0.1:{PrimaryPort}/WSHoadonCA2.asmx";
            Settings.Default["E_invoiceCA2_service78_bak_WSHoadonCA2"] = $"http://127.0.0.1:{BackupPort}/WSHoadonCA2.asmx";
        }

        /// <summary>
        /// A fresh GUID per test instance keeps runs from seeing each other's inbox or outbox.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "coapp-test-" + Guid.NewGuid());
        private InvoiceService _service;

        public void Dispose()
        {
            // Null-conditional because a test that fails before SignOne runs never starts a
            // service.
            _service?.Stop();
            Directory.Delete(_folder, true);
        }

        private static string TestSerial()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            // First throws if no certificate with a private key has the test subject, so a missing
            // token fails here rather than inside the sign flow.
            string serial = store.Certificates.Cast<X509Certificate2>()
                .First(c => c.HasPrivateKey && c.Subject.Contains("COApp Test Token"))
                .SerialNumber;
            store.Close();
            return serial;
        }

        /// <summary>Puts one invoice into the inbox, runs the sign flow and lists the outbox.</summary>
        private string[] SignOne(int servicePort, string serial)
        {
            _service = new InvoiceService(servicePort, _folder);
            File.WriteAllText(
                Path.Combine(_folder, "inbox", "invoice.xml"),
                "<HDon><DLHDon Id=\"data\"><SHDon>0000001</SHDon></DLHDon></HDon>");

            // The progress callback is ignored, and results are judged only from the folders.
            Form1.SignAndSend(serial, "invoice", _ => { });

            return Directory.GetFiles(Path.Combine(_folder, "outbox"));
        }

        [Fact]
        public void Sign_SendsDocumentThatVerifies()
        {
            // Lower-casing the serial expects the certificate lookup to ignore case.
            string file = Assert.Single(SignOne(PrimaryPort, TestSerial().ToLowerInvariant()));

            // Whitespace is kept so the loaded bytes match what was digested when signing.
            var document = new XmlDocument { PreserveWhitespace = true };
            document.Load(file);
            var signedXml = new SignedXmlXades(document);
            signedXml.LoadXml((XmlElement)document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);

            // CheckSignature without arguments validates with the key taken from the signature's
            // own KeyInfo.
            Assert.Equal(2, signedXml.SignedInfo.References.Count);
            Assert.True(signedXml.CheckSignature());
        }

        [Fact]
        public void Sign_UsesBackupWhenPrimaryIsClosed()
        {
            // Only the backup port has a service, so a single outbox file means the flow moved on
            // after the primary URL failed.
            Assert.Single(SignOne(BackupPort, TestSerial()));
        }

        [Fact]
        public void Sign_UnknownSerialSendsNothing()
        {
            // No certificate has serial "00", so nothing is sent and the invoice stays in the
            // inbox.
            Assert.Empty(SignOne(PrimaryPort, "00"));
            Assert.Single(Directory.GetFiles(Path.Combine(_folder, "inbox")));
        }
    }
}
