/*
 * Checks what the overlay draws on the price chart: notes beside level lines, the IV band, GEX
 * profile bars and sweep markers. Each case parses one fixed payload into a fresh indicator with
 * different settings and inspects the recorded texts, lines and fills.
 */
using System.Drawing.Drawing2D;
using System.Linq;
using Xunit;

namespace GexLevels.Tests
{
    public class ChartDrawingTests
    {
        /// <summary>
        /// Spot is 20000 and the conversion ratio is 40, so the source price of CW is 20100 / 40 =
        /// 502.50 and of VT is 19905 / 40 = 497.625, shown as 497.63.
        /// </summary>
        private const string Payload = """
            {"resolved_symbol": "QQQ",
             "display_levels": {"spot": 20000, "call_wall": 20100, "gamma_flip": 19900, "vol_trigger": 19905, "atm_iv": 20, "dte": 1,
               "conversion_ratio": 40,
               "gex_profile": [{"strike": 19900, "gex": -100}, {"strike": 20000, "gex": 50}, {"strike": 20100, "gex": 200}],
               "order_flow": {"sweeps": {"entries": [{"strike": 20050, "side": "bear", "premium": 250000, "option_type": "C"}]}}}}
            """;

        [Fact]
        public void PriceNotesMergeAndCarryTheirSuffixes()
        {
            var ctx = Chart.Show(new GexLevelsIndicator { ShowDistance = true, ShowSourcePrice = true }, Payload);
            // 100 points over a one-day expected move of 20000 x 20% x sqrt(1/365) = 209.4.
            Assert.True(ctx.Has("CW  20,100.00  (+100.00) 0.48x EM  QQQ 502.50"));
            // VT and GF are within a text row: one note, priced by the upper line.
            Assert.True(ctx.Has("VT/HVL/GF  19,905.00  (-95.00) 0.45x EM  QQQ 497.63"));

            // With ShowEmDistance off, the "0.48x EM" part goes. ShowSourcePrice is not set here,
            // so no QQQ price is expected.
            ctx = Chart.Show(new GexLevelsIndicator { ShowDistance = true, ShowEmDistance = false }, Payload);
            Assert.True(ctx.Has("CW  20,100.00  (+100.00)"));
            ctx = Chart.Show(new GexLevelsIndicator { ShowOverlayLabels = false }, Payload);
            Assert.False(ctx.Has("CW  20,100.00"));
            // Turning the labels off removes only the notes: the three level lines are still
            // recorded.
            Assert.Equal(3, ctx.Lines.Count);
        }

        [Fact]
        public void IvBandProfileAndSweepsFollowTheirSettings()
        {
            var ind = new GexLevelsIndicator { ShowIvZone = true, ShowOrderFlow = true };
            var ctx = Chart.Show(ind, Payload);
            Assert.True(ctx.Has("±1σ 30m · IV 20%"));
            // 20000 x 20% x sqrt(30 / 525960) = 30.2 points each side, dotted edges.
            Assert.Contains(ctx.Lines, l => l.Y1 == ind.ChartInfo.GetYByPrice(20030.21m, false) && l.Pen.DashStyle == DashStyle.Dot);
            // Profile bars grow from the right edge, as wide as |GEX| against the largest (90 px).
            Assert.Contains(ctx.Fills, f => f.Rect.Right == 1200 && f.Rect.Width == 90);
            // The strike with GEX -100 gets half of the 90 px that 200 gets, which shows the width
            // uses the absolute value.
            Assert.Contains(ctx.Fills, f => f.Rect.Right == 1200 && f.Rect.Width == 45);
            // The sweep label is the 250000 premium in thousands, followed by the option type.
            Assert.True(ctx.Has("$250K C"));

            ctx = Chart.Show(new GexLevelsIndicator { ShowProfile = false, ShowSweepMarkers = false, ShowOrderFlow = true }, Payload);
            Assert.DoesNotContain(ctx.Fills, f => f.Rect.Right == 1200 && f.Rect.Width == 90);
            Assert.False(ctx.Has("$250K C"));
            // This instance leaves ShowIvZone unset, so no band label is drawn even though order
            // flow is on.
            Assert.DoesNotContain(ctx.Texts, t => t.Text.StartsWith("±1σ"));
        }
    }
}
