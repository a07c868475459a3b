/*
 * Exercises LocalSignSignalR against a SignHub on a free loopback port. Each test gets a new hub
 * from the constructor and connects the client as "client-1" with serial AB12. It then checks what
 * the hub records in Registrations or what events the client raises. Dispose disconnects the
 * client before stopping the hub.
 */
using Stubs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace COApp.Tests
{
    /// <summary>LocalSignSignalR against the signHub stand-in on a free loopback port.</summary>
    public class SignalRTests : IDisposable
    {
        private readonly int _port = LocalSignServerTests.FreePort();
        private readonly LocalSignSignalR _client = new LocalSignSignalR();
        private SignHub _hub;

        public SignalRTests()
        {
            _hub = new SignHub(_port);
        }

        public void Dispose()
        {
            _client.DisconnectForExit();
            _hub.Stop();
        }

        /// <summary>
        /// Single throws unless the hub holds exactly one registration.
        /// </summary>
        private SignHub.Registration Registered => _hub.Registrations.Values.Single();

        private Task<bool> Connect(int port)
        {
            return _client.ConnectAsync($"http://127.0.0.1:{port}/", "client-1", new List<string> { "AB12" });
        }

        [Fact]
        public async Task Connect_RegistersAndReceivesSignRequests()
        {
            var received = new TaskCompletionSource<string>();
            // TrySetResult lets later events arrive without throwing once the task is already
            // complete.
            _client.SignRequestReceived += (serial, signType) => received.TrySetResult(serial + " " + signType);

            Assert.True(await Connect(_port));
            Assert.Equal("client-1", Registered.ClientId);
            Assert.Equal(new[] { "AB12" }, Registered.Serials);

            // Asks the hub to push a sign request for AB12 of type invoice to the client.
            _hub.Command("sign AB12 invoice");

            // Racing a 5-second delay makes a missing event fail the test instead of hanging it.
            Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(5000)));
            Assert.Equal("AB12 invoice", await received.Task);
        }

        [Fact]
        public async Task RegisterAndUnregisterSerial_ChangeWhatTheHubHolds()
        {
            Assert.True(await Connect(_port));

            Assert.True(await _client.RegisterSerial("CD34"));
            Assert.Equal(new[] { "AB12", "CD34" }, Registered.Serials);

            // Lower-case "ab12" expects unregistering to match AB12 regardless of case.
            Assert.True(await _client.UnregisterSerial("ab12"));
            Assert.Equal(new[] { "CD34" }, Registered.Serials);
        }

        [Fact]
        public async Task Connect_ClosedPortGivesFalse()
        {
            // A newly picked free port has no listener, so ConnectAsync is expected to report
            // false.
            Assert.False(await Connect(LocalSignServerTests.FreePort()));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task HubRestart_ClientRegistersAgain(bool firstRegistrationFails)
        {
            Assert.True(await Connect(_port));

            _hub.Stop();
            // The new hub on the same port starts with no registrations, and FailNextCall asks it
            // to fail its next call so that the client has to retry.
            _hub = new SignHub(_port) { FailNextCall = firstRegistrationFails };

            // Polls up to 150 times at 200 ms, about 30 s, for the client to reconnect and
            // register again.
            for (int i = 0; i < 150 && _hub.Registrations.IsEmpty; i++)
                await Task.Delay(200);

            Assert.Equal("client-1", Registered.ClientId);
        }
    }
}
