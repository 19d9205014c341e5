/*
 * Tests RelayApi directly, without forms. It calls a running relay for a registration, a refusal
 * and an oversized request. It also calls a closed port, and checks the constructor's address
 * rules.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace Garlavex.Tests
{
    public class RelayApiTests
    {
        [Fact]
        public async Task RelayRefusalsAndOversizedRequestsGetTheirOwnExceptions()
        {
            using (var relay = Ui.Relay()) {
                var api = new RelayApi(new[] { relay.Address });
                // A random device key registers a new device and returns its ID and token in a
                // ready reply.
                var ready = await api.Call(new { action = "register", deviceKey = Guid.NewGuid().ToString("N") });
                Assert.Equal("ready", ready.State);
                // A relay refusal surfaces as InvalidOperationException carrying the relay's own
                // text.
                var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.Call(new {
                    action = "invite", id = ready.ID, token = ready.Token, remoteID = "ZZZZ9999", password = "WRONG123" }));
                Assert.Equal("ID veya parola hatalı.", refused.Message);
                // A frame of 1,100,000 characters must be rejected with its own exception type.
                await Assert.ThrowsAsync<RequestTooLargeException>(() => api.Call(new {
                    action = "tick", id = ready.ID, token = ready.Token, frame = new string('A', 1100000) }));
            }
        }

        [Fact]
        public async Task UnreachableRelayIsNotTakenForARefusal()
        {
            // The probe frees its port, so nothing listens there when the call is made.
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            var failure = await Record.ExceptionAsync(() => new RelayApi(new[] { "http://127.0.0.1:" + port + "/" }).Call(new { action = "tick" }));
            Assert.NotNull(failure);
            // A connection failure must not look like a refusal, so callers can tell the two
            // apart.
            Assert.IsNotAssignableFrom<InvalidOperationException>(failure);
        }

        [Fact]
        public void OnlyOneHttpAddressIsAcceptedAndALoopbackOneIsLocal()
        {
            // Two addresses, a relative path and a non-http scheme are each rejected.
            foreach (var args in new[] { new[] { "http://127.0.0.1:1/", "http://127.0.0.1:2/" }, new[] { "relay/api" }, new[] { "ftp://127.0.0.1/" } })
                Assert.Throws<ArgumentException>(() => new RelayApi(args));
            Assert.True(new RelayApi(new[] { "http://127.0.0.1:1/" }).IsLocal);
            // An empty address list is not local.
            Assert.False(new RelayApi(new string[0]).IsLocal);
        }
    }
}
