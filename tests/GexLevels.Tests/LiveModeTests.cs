using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GexLevels.LevelsService;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace GexLevels.Tests
{
    // GEXLEVELS_API_BASE is process-wide, so every test that sets it lives in this one class.
    public class LiveModeTests
    {
        /// <summary>
        /// Points the indicator at the given base and loads one candle so that a refresh with a key
        /// runs. It returns the last drawn text. The variable is cleared even when Load's wait
        /// assertion fails.
        /// </summary>
        private static string Refresh(string apiBase)
        {
            Environment.SetEnvironmentVariable("GEXLEVELS_API_BASE", apiBase);
            try
            {
                // Any key gives the same result, because none of the services used here accepts a
                // licence.
                var ind = new GexLevelsIndicator { LicenseKey = "any-key" };
                var ctx = Chart.Load(ind).Render();
                return ctx.Texts.Last().Text;   // the status line is drawn last
            }
            finally { Environment.SetEnvironmentVariable("GEXLEVELS_API_BASE", null); }
        }

        [Fact]
        public async Task RefusedLicenceKeepsTheManualMap()
        {
            // Port 0 lets the server choose a free port; the test reads the bound address back
            // from app.Urls after StartAsync.
            var app = LevelsServiceApp.Create(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" });
            await app.StartAsync();
            Environment.SetEnvironmentVariable("GEXLEVELS_API_BASE", app.Urls.First());
            try
            {
                // The block is loaded first with no key, so the first map is manual. hid=1 hides
                // the panel, so only the status pill is drawn.
                var ind = new GexLevelsIndicator { ManualBlock = "CW=20100|PW=19800", PanelState = "hid=1" };
                var host = Chart.Load(ind);
                ind.LicenseKey = "any-key";
                host.AddCandles(Chart.Candle("2026-12-07T19:30:00Z", 19955m, 19960m, 19950m, 19952m));
                Assert.True(host.WaitForRedraw(TimeSpan.FromSeconds(30)));
                var ctx = host.Render();

                // The error text from the 403 body is carried into the status. The lines at 20100
                // and 19800 prove the manual map survives the refusal.
                Assert.True(ctx.Has("GEX Levels: reconnecting (license/session issue: session: license not accepted) — last map kept."));
                Assert.True(ctx.Has("GEX  NQ  Offline"));
                Assert.True(ctx.LineAt(ind, 20100m));
                Assert.True(ctx.LineAt(ind, 19800m));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GEXLEVELS_API_BASE", null);
                await app.StopAsync();
            }
        }

        [Fact]
        public async Task OutageAndNetworkErrorsNameTheirCause()
        {
            // An upstream outage answers 503: the status says the licence is fine.
            var down = WebApplication.CreateSlimBuilder(new[] { "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning" }).Build();
            // A 503 with its own error text, to show the status reports an outage rather than a
            // licence problem.
            down.MapPost("/session/create", () => Results.Json(new { error = "upstream unavailable" }, statusCode: 503));
            await down.StartAsync();
            try
            {
                Assert.Equal("GEX Levels: reconnecting (data feed down upstream — retrying automatically, your license is fine) — last map kept.",
                    Refresh(down.Urls.First()));
            }
            finally { await down.StopAsync(); }

            // Nothing listens on a port just released; the cause is read from the message text,
            // which names the port, so a port that reads like a status code is not taken.
            int port;
            // Binds to port 0 to learn a free port, then releases it so that connecting is
            // refused. The loop retries while the port's digits contain 503, 401 or 403; for
            // example, port 45030 contains "503" and is skipped.
            do
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            } while (new[] { "503", "401", "403" }.Any(port.ToString().Contains));
            // A refused connection yields the generic network-error status.
            Assert.Equal("GEX Levels: reconnecting (network error — retrying automatically) — last map kept.",
                Refresh("http://127.0.0.1:" + port));
        }
    }
}
