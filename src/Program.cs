/*
 * Holds the SignalR client that registers this machine and its serials with the remote signHub and
 * relays the server's pushes, plus the entry point that allows only one instance. ConnectAsync
 * builds the connection, wires its events and hub handlers, starts it with a 5 s limit, then
 * registers through RegisterApp. When the connection closes without Disconnect, DisconnectForExit
 * or a Shutdown push, StartReconnect runs a single ReconnectLoop that restarts and re-registers
 * every 3 s. RegisterSerial and UnregisterSerial keep _serials in step with the hub, so each
 * re-registration sends the current list.
 */
using Microsoft.AspNet.SignalR.Client;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace COApp
{
    public class LocalSignSignalR
    {
        private HubConnection _connection;
        private IHubProxy _hub;

        /// <summary>
        /// Set by the Shutdown push or DisconnectForExit; it stops any reconnecting so the app can
        /// exit.
        /// </summary>
        private bool _shutdownRequested = false;

        private string _clientId;
        /// <summary>
        /// Serials sent with every RegisterApp call; ConnectAsync replaces the list with a copy of
        /// the caller's.
        /// </summary>
        private List<string> _serials = new List<string>();

        /// <summary>
        /// Set by Disconnect and DisconnectForExit and cleared by ConnectAsync; while it is set,
        /// neither Closed nor ReconnectLoop reconnects.
        /// </summary>
        private bool _manualDisconnect = false;
        /// <summary>
        /// Holds 0 or 1 and is switched with Interlocked, so at most one ReconnectLoop runs at a
        /// time.
        /// </summary>
        private int _reconnecting = 0;

        /// <summary>
        /// Carries serial and signType from the hub; it is raised from the hub callback and not
        /// marshalled to the UI thread.
        /// </summary>
        public event Action<string, string> SignRequestReceived;
        public event Action<string> SignalRStatus;

        /// <summary>
        /// Returns false if Start has not finished within 5 s. The connection is then stopped on a
        /// worker thread, and Closed hands it to the reconnect loop, as after a failed Start.
        /// </summary>
        public async Task<bool> ConnectAsync(
            string serverUrl,
            string clientId,
            List<string> serials)
        {
            try
            {
                // Both flags are cleared first, so a connection made after Disconnect or an exit
                // request can reconnect again.
                _manualDisconnect = false;
                _shutdownRequested = false;

                _clientId = clientId;
                _serials = serials != null
                    ? new List<string>(serials)
                    : new List<string>();

                _connection = new HubConnection(serverUrl);

                // Errors are ignored here; recovery runs through Closed.
                _connection.Error += ex =>
                {
                };

                _connection.Closed += () =>
                {
                    SignalRStatus?.Invoke("Mất kết nối");

                    // Any close that was not asked for, including one after a failed start or a
                    // failed re-registration, starts the reconnect loop.
                    if (!_manualDisconnect && !_shutdownRequested)
                    {
                        StartReconnect();
                    }
                };

                _connection.Reconnecting += () =>
                {
                    SignalRStatus?.Invoke("Đang kết nối lại...");
                };

                _connection.Reconnected += async () =>
                {
                    SignalRStatus?.Invoke("Đã kết nối lại");
                    // After the client's built-in reconnect, RegisterApp is sent again so the hub
                    // holds the current client id and serials.
                    await RegisterAppAgain();
                };

                // The SignalR client requires hub proxies and their handlers to be created before
                // Start, which is why Start comes last.
                _hub = _connection.CreateHubProxy("signHub");

                // Nhận yêu cầu ký
                _hub.On<string, string>(
                    "SignRequestReceived",
                    (serial, signType) =>
                    {
                        SignRequestReceived?.Invoke(serial, signType);
                    });

                // Nhận lệnh tắt app
                _hub.On("Shutdown", () =>
                {
                    // The flag is set before exiting so that the Closed event raised during
                    // teardown does not start a reconnect.
                    _shutdownRequested = true;

                    // Exit goes through the first open form's BeginInvoke so it runs on the UI
                    // thread rather than on the hub callback thread.
                    if (Application.OpenForms.Count > 0)
                    {
                        Application.OpenForms[0].BeginInvoke(
                            (Action)(() => Application.Exit())
                        );
                    }
                    else
                    {
                        Application.Exit();
                    }
                });

                Task startTask = _connection.Start();

                Task timeoutTask = Task.Delay(5000);

                var completedTask =
                    await Task.WhenAny(startTask, timeoutTask);

                if (completedTask == timeoutTask)
                {
                    // The connection is copied into a local so the stop applies to this attempt's
                    // connection even if _connection is replaced later.
                    HubConnection connection = _connection;
                    Task.Run(() => connection.Stop());
                    return false;
                }

                // Awaiting the finished task rethrows a start failure, which the catch turns into
                // false.
                await startTask;

                // A registration failure also throws and returns false, but it leaves the
                // connection open.
                await RegisterApp();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends the client id, the serial list, the machine name and the first IPv4 address. It
        /// does nothing when not connected and lets invoke errors reach the caller.
        /// </summary>
        private async Task RegisterApp()
        {
            if (!IsConnected)
                return;

            await _hub.Invoke(
                "RegisterApp",
                _clientId,
                _serials,
                Environment.MachineName,
                GetLocalIPAddress()
            );
        }

        private async Task RegisterAppAgain()
        {
            try
            {
                if (!IsConnected)
                    return;

                await RegisterApp();
            }
            catch (Exception)
            {
                // Unregistered, the connection gets no sign requests: stopping it lets Closed
                // start the reconnect loop, which registers again.
                _connection.Stop();
            }
        }

        private void StartReconnect()
        {
            if (_manualDisconnect)
                return;

            // Exchange returns the old value. When two Closed events race, the first sees 0 and
            // starts the loop, and the second sees 1 and returns.
            if (Interlocked.Exchange(ref _reconnecting, 1) == 1)
                return;

            Task.Run(async () =>
            {
                try
                {
                    await ReconnectLoop();
                }
                finally
                {
                    // The flag is reset in finally so a later Closed can start a new loop even if
                    // this one threw.
                    Interlocked.Exchange(ref _reconnecting, 0);
                }
            });
        }

        private async Task ReconnectLoop()
        {
            // The loop exits on a disconnect or shutdown request, a missing connection, an already
            // connected state, or a successful restart with registration; otherwise it waits 3 s
            // and tries again.
            while (!_manualDisconnect && !_shutdownRequested)
            {
                try
                {
                    if (_connection == null)
                    {
                        break;
                    }

                    if (IsConnected)
                    {
                        break;
                    }

                    // A failed start throws into the catch, and the loop waits before retrying.
                    await _connection.Start();
                    // If registration fails, RegisterAppAgain stops the connection. Its Closed
                    // event finds _reconnecting set and returns, and this loop then retries
                    // because IsConnected reads false.
                    await RegisterAppAgain();

                    if (IsConnected)
                    {
                        SignalRStatus?.Invoke("Đã kết nối lại");
                        break;
                    }
                }
                catch (Exception)
                {
                }

                try
                {
                    await Task.Delay(3000);
                }
                catch
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Returns the first IPv4 address that DNS lists for this host, or null when there is none
        /// or the lookup fails; which adapter comes first is up to the resolver.
        /// </summary>
        private string GetLocalIPAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Dns.GetHostName());

                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("GetLocalIPAddress lỗi: " + ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Only the Connected state counts; Connecting, Reconnecting and Disconnected all read as
        /// false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _connection != null &&
                       _connection.State == ConnectionState.Connected;
            }
        }

        /// <summary>
        /// Returns false when disconnected, for blank input, or when the hub call throws. The
        /// serial joins _serials only after the hub call succeeds, and the case-insensitive check
        /// keeps "ab1" out when "AB1" is already listed.
        /// </summary>
        public async Task<bool> RegisterSerial(string serial)
        {
            try
            {
                if (!IsConnected)
                    return false;

                if (string.IsNullOrWhiteSpace(serial))
                    return false;

                await _hub.Invoke("RegisterSerial", serial);

                if (!_serials.Exists(
                    x => string.Equals(
                        x,
                        serial,
                        StringComparison.OrdinalIgnoreCase)))
                {
                    _serials.Add(serial);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// After the hub call succeeds, every case-insensitive match is removed locally, so later
        /// re-registrations no longer send it.
        /// </summary>
        public async Task<bool> UnregisterSerial(string serial)
        {
            try
            {
                if (!IsConnected)
                    return false;

                if (string.IsNullOrWhiteSpace(serial))
                    return false;

                await _hub.Invoke(
                    "UnregisterSerial",
                    serial
                );

                _serials.RemoveAll(
                    x => string.Equals(
                        x,
                        serial,
                        StringComparison.OrdinalIgnoreCase)
                );

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Disconnect()
        {
            try
            {
                // The flag is set before Stop so the Closed event that Stop causes does not start
                // a reconnect.
                _manualDisconnect = true;

                if (_connection != null)
                {
                    _connection.Stop();
                }
            }
            catch { }
        }

        /// <summary>
        /// Also sets _shutdownRequested and does not wait for Stop, which runs on a worker thread
        /// so the exiting caller is not held up.
        /// </summary>
        public void DisconnectForExit()
        {
            _manualDisconnect = true;
            _shutdownRequested = true;

            try
            {
                if (_connection != null)
                {
                    Task.Run(() =>
                    {
                        try
                        {
                            _connection.Stop();
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }
    }

    static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex stays referenced for the whole of Application.Run.
        /// </summary>
        static Mutex _mutex;

        [STAThread]
        static void Main()
        {
            bool createdNew = false;

            try
            {
                // Tên mutex phải giống nhau giữa mọi phiên bản
                _mutex = new Mutex(
                    false,
                    "APP_HD78_MUTEX"
                );

                try
                {
                    // A zero timeout tests ownership without waiting; false means another process
                    // holds the mutex.
                    createdNew = _mutex.WaitOne(0, false);
                }
                catch (AbandonedMutexException)
                {
                    // Nếu process cũ bị kill bằng Task Manager
                    // Mutex bị coi là abandoned
                    // Vẫn cho phép chạy process mới
                    createdNew = true;
                }

                if (!createdNew)
                {
                    // App đã chạy rồi
                    // không mở tiếp
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                Application.Run(new Form1());
            }
            finally
            {
                if (createdNew)
                {
                    // The mutex is released only when this process owns it, since releasing an
                    // unowned mutex throws. A wait that ends in AbandonedMutexException still
                    // grants ownership, which is why that case sets createdNew.
                    _mutex.ReleaseMutex();
                }
            }
        }
    }
}
