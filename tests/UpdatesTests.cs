/*
 * Checks the update check against a feed served by an HttpListener on a free loopback port. xUnit
 * builds a new instance for each test, so each test gets its own listener, with _status starting
 * at 200. The constructor starts a loop that answers every request with the current _answer and
 * _status. Each test sets those fields before calling Updates.CheckAsync, and Dispose closes the
 * listener, which ends the loop.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalteLix.Core;
using Xunit;

namespace GalteLix.Tests
{
    /// <summary>The update feed is served by the test itself, on this machine only.</summary>
    public class UpdatesTests : IDisposable, IClassFixture<SettingsGuard>
    {
        readonly HttpListener _server = new HttpListener();
        readonly string _url;
        string _answer;
        int _status = 200;

        public UpdatesTests()
        {
            // Binding port 0 makes the system pick a free port; the probe is then stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash.
            _url = "http://127.0.0.1:" + port + "/latest/";
            _server.Prefixes.Add(_url);
            _server.Start();
            Task.Run(async () =>
            {
                while (_server.IsListening)
                {
                    HttpListenerContext c;
                    // GetContextAsync throws once the listener is closed, and returning there ends
                    // the loop.
                    try { c = await _server.GetContextAsync(); } catch { return; }
                    // A null answer is sent as an empty body.
                    byte[] body = Encoding.UTF8.GetBytes(_answer ?? "");
                    c.Response.StatusCode = _status;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
        }

        public void Dispose()
        {
            _server.Close();
        }

        [Fact]
        public async Task ReportsANewerVersionFromTheFeed()
        {
            Settings.UpdateFeed = "";
            Assert.False(Updates.IsConfigured);
            // With no feed set, CheckAsync returns null instead of making a request.
            Assert.Null(await Updates.CheckAsync());

            Settings.UpdateFeed = _url;
            // This is cleared so the check at the end can show that CheckAsync stamps the time of
            // the check.
            Settings.LastUpdateCheck = "";
            _answer = "{\"tag_name\":\"v99.2.0\",\"html_url\":\"https://example.org/releases/99.2.0\",\"name\":\"x\"}";
            var result = await Updates.CheckAsync();
            Assert.True(Updates.IsConfigured);
            Assert.True(result.IsNewer);
            // The tag "v99.2.0" becomes Version 99.2.0, with the leading v dropped.
            Assert.Equal(new Version(99, 2, 0), result.Latest);
            Assert.Equal("https://example.org/releases/99.2.0", result.Url);
            Assert.NotEqual("", Settings.LastUpdateCheck);

            _answer = "{\"tag_name\":\"" + Updates.Short(Updates.Current) + "\",\"html_url\":\"https://example.org/r\"}";
            // A tag equal to the running version must not count as newer.
            Assert.False((await Updates.CheckAsync()).IsNewer);
        }

        [Fact]
        public async Task AFailedRequestThrowsItsMessage()
        {
            Settings.UpdateFeed = _url;
            _status = 404;
            // A 404 reply surfaces as HttpRequestException rather than as a null result.
            await Assert.ThrowsAsync<HttpRequestException>(Updates.CheckAsync);
        }
    }
}
