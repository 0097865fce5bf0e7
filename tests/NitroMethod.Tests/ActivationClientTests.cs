/*
 * Runs ActivationClient against a local HTTP server and checks how each reply becomes either a
 * result or an ActivationException. FakeServer binds a free loopback port and publishes its
 * address through a process-wide environment variable. Each Next call serves exactly one request,
 * so a test queues the reply before making the matching client call. Once the server is disposed,
 * the same kind of call is expected to fail with a network error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace NitroMethod.Tests
{
    /// <summary>
    /// An HTTP server on 127.0.0.1 that the tests run: it answers each request with the reply it is
    /// given next. NITRO_ACTIVATION_URL points ActivationClient at it.
    /// </summary>
    internal sealed class FakeServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public FakeServer()
        {
            // Port 0 lets the OS pick an unused port, and the probe is stopped only so
            // HttpListener can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(url + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("NITRO_ACTIVATION_URL", url);
        }

        public void Next(int status, string body)
        {
            // GetContext blocks until a request arrives, so the wait runs on a pool thread and
            // Next returns at once; one Next answers one request.
            Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                byte[] data = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            });
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    public class ActivationClientTests
    {
        [Fact]
        public async Task RepliesBecomeResultsOrErrors()
        {
            using (FakeServer server = new FakeServer())
            {
                server.Next(429, "{\"error\":\"slow_down\",\"retry_after\":30}");
                ActivationException ex = await Assert.ThrowsAsync<ActivationException>(() => ActivationClient.RequestCode("sam@example.com"));
                Assert.Equal("slow_down", ex.Code);
                Assert.Equal(30, ex.RetryAfter);

                // The HTML body is not JSON, so the code is expected to come from the HTTP status,
                // and RetryAfter stays 0 when no retry value is given.
                server.Next(502, "<html><body>Bad gateway</body></html>");
                ex = await Assert.ThrowsAsync<ActivationException>(() => ActivationClient.Status("r1", "s1"));
                Assert.Equal("http_502", ex.Code);
                Assert.Equal(0, ex.RetryAfter);

                // Status 200 alone is not enough: a JSON array instead of an object must be
                // rejected as bad_response.
                server.Next(200, "[\"ok\"]");
                ex = await Assert.ThrowsAsync<ActivationException>(() => ActivationClient.Lease("t1", "m1"));
                Assert.Equal("bad_response", ex.Code);

                server.Next(200, "{\"request_id\":\"r1\",\"status\":\"pending\"}");
                ex = await Assert.ThrowsAsync<ActivationException>(() => ActivationClient.Submit("sam@example.com", "123456", "m1", ""));
                Assert.Equal("bad_response", ex.Code);

                // A JSON null reason and a missing token are both expected to read back as empty
                // strings.
                server.Next(200, "{\"status\":\"pending\",\"reason\":null}");
                ActivationState state = await ActivationClient.Status("r1", "s1");
                Assert.Equal("pending", state.Status);
                Assert.Equal("", state.Reason);
                Assert.Equal("", state.Token);
            }
            // The listener is closed here, so this request has nothing to connect to.
            ActivationException offline = await Assert.ThrowsAsync<ActivationException>(() => ActivationClient.RequestCode("sam@example.com"));
            Assert.Equal("network", offline.Code);
        }

        [Fact]
        public async Task TrialCountsAreReadAndATicketIsRequired()
        {
            using (FakeServer server = new FakeServer())
            {
                // remaining arrives as the string "2" and is still expected to parse as the number
                // 2.
                server.Next(200, "{\"per_day\":3,\"remaining\":\"2\"}");
                TrialResult status = await ActivationClient.TrialStatus("m1");
                Assert.Equal(3, status.PerDay);
                Assert.Equal(2, status.Remaining);

                server.Next(200, "{\"ticket\":\"t1\",\"remaining\":1}");
                TrialResult ticket = await ActivationClient.TrialTicket("m1", "n1");
                Assert.Equal("t1", ticket.Ticket);
                // per_day is absent from this reply, so PerDay is expected to fall back to -1.
                Assert.Equal(-1, ticket.PerDay);
                Assert.Equal(1, ticket.Remaining);

                // A 200 reply with no ticket field must fail for TrialTicket.
                server.Next(200, "{\"per_day\":3,\"remaining\":0}");
                ActivationException ex = await Assert.ThrowsAsync<ActivationException>(() => ActivationClient.TrialTicket("m1", "n2"));
                Assert.Equal("bad_response", ex.Code);
            }
        }
    }
}
