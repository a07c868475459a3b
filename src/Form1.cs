using COApp.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows.Forms;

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
        private List<string> _serials = new List<string>();

        public Form1()
        {
            InitializeComponent();

            // The local endpoint gives no sign type.
            _localSignServer.SignRequestReceived += serial => OnSignRequest(serial, "");
            _signalR.SignRequestReceived += OnSignRequest;
            _signalR.SignalRStatus += status => RunOnUi(() => lblStatus.Text = status);
        }

        private async void Form1_Load(object sender, EventArgs e)
        {
            _clientId = ClientIdManager.GetClientId();
            lblClientId.Text = "ClientId: " + _clientId;

            _serials = ReadSerials();
            ShowSerials();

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
            lblStatus.Text = "Đang kết nối...";

            bool connected = await _signalR.ConnectAsync(Settings.Default.SignalRUrl, _clientId, _serials);

            lblStatus.Text = connected ? "Đã kết nối" : "Không kết nối được";
            Log(lblStatus.Text + ": " + Settings.Default.SignalRUrl);
        }

        /// <summary>
        /// Serial numbers of the certificates with a private key in the current user's personal
        /// store, where a USB token's certificates appear.
        /// </summary>
        private static List<string> ReadSerials()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            try
            {
                store.Open(OpenFlags.ReadOnly);

                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.HasPrivateKey)
                    .Select(c => c.SerialNumber.ToUpperInvariant())
                    .Distinct()
                    .ToList();
            }
            finally
            {
                store.Close();
            }
        }

        private void ShowSerials()
        {
            lstSerials.Items.Clear();
            lstSerials.Items.AddRange(_serials.ToArray());
        }

        /// <summary>
        /// Called on the listener or hub thread; the work moves off it, so the local endpoint
        /// answers without waiting for it.
        /// </summary>
        private void OnSignRequest(string serial, string signType)
        {
            Log("Yêu cầu ký: serial " + serial +
                (string.IsNullOrEmpty(signType) ? "" : ", loại " + signType));
        }

        private async void btnConnect_Click(object sender, EventArgs e)
        {
            await ConnectSignalR();
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            _signalR.Disconnect();
            lblStatus.Text = "Đã ngắt kết nối";
        }

        private async void btnRefresh_Click(object sender, EventArgs e)
        {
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
            _signalR.DisconnectForExit();
            _localSignServer.Stop();
        }

        private void Log(string message)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + " " + message;

            Console.WriteLine(line);
            RunOnUi(() => txtLog.AppendText(line + Environment.NewLine));
        }

        private void RunOnUi(Action action)
        {
            if (InvokeRequired)
                BeginInvoke(action);
            else
                action();
        }
    }
}
