/*
 * Tests that build session levels from candles alone, with no payload: overnight high and low,
 * prior RTH close, prior day high and low, session VWAP with sigma bands, RTH open, the opening
 * range, and the overnight inventory row on the Context tab. Candle times are UTC, and the
 * comments convert them to ET. The tests check each family's setting, a weekend gap, and the
 * extreme inventory label.
 */
using System;
using ATAS.Indicators;
using Xunit;

namespace GexLevels.Tests
{
    public class SessionSuiteTests
    {
        // Two ET sessions in December (ET = UTC-5). Typical prices (H+L+C)/3 from 18:00 on are
        // 106, 110, 106, 110 with equal volume: VWAP 108, sigma 2.
        private static readonly IndicatorCandle[] Day =
        {
            Chart.Candle("2026-12-07T13:30:00Z", 100, 101, 99, 100),   // 08:30, before any session
            Chart.Candle("2026-12-07T14:30:00Z", 101, 104, 100, 103),  // 09:30 RTH open
            Chart.Candle("2026-12-07T15:30:00Z", 103, 108, 102, 107),  // 10:30 ends the 30-minute range
            Chart.Candle("2026-12-07T20:30:00Z", 107, 109, 105, 106),  // 15:30 last RTH bar: close 106
            Chart.Candle("2026-12-07T21:00:00Z", 106, 107, 105, 106),  // 16:00 RTH close
            Chart.Candle("2026-12-07T23:00:00Z", 106, 108, 103, 107, 10),  // 18:00 Globex, above PRC
            Chart.Candle("2026-12-08T07:00:00Z", 107, 113, 107, 110, 10),  // 02:00, above
            Chart.Candle("2026-12-08T09:00:00Z", 110, 109, 104, 105, 10),  // 04:00, below
            Chart.Candle("2026-12-08T14:30:00Z", 107, 114, 104, 112, 10),  // 09:30 next RTH open (live bar)
        };

        [Fact]
        public void SessionLevelsFromCandles()
        {
            // VWAP 2σ and 3σ and the opening range are turned on, so all of these families are
            // drawn.
            var ind = new GexLevelsIndicator { ShowVwap2Sigma = true, ShowVwap3Sigma = true, ShowOpeningRange = true };
            var host = Chart.Host(ind, 90m, 120m);
            host.AddCandles(Day);
            Assert.True(host.WaitForRedraw(TimeSpan.FromSeconds(30)));
            var ctx = host.Render();

            // Overnight covers the 18:00 to 04:00 bars: the high of 113 comes from 02:00 and the
            // low of 103 from 18:00.
            Assert.True(ctx.HasRow("OVN-H", "113.00"));
            Assert.True(ctx.HasRow("OVN-L", "103.00"));
            Assert.True(ctx.HasRow("PRC", "106.00"));
            // With VWAP 108 and sigma 2, bands 1 to 3 fall at 108 ± 2, ± 4 and ± 6.
            Assert.True(ctx.HasRow("VWAP", "108.00"));
            Assert.True(ctx.HasRow("VWAP+1", "110.00"));
            Assert.True(ctx.HasRow("VWAP-1", "106.00"));
            Assert.True(ctx.HasRow("VWAP+2", "112.00"));
            Assert.True(ctx.HasRow("VWAP-2", "104.00"));
            Assert.True(ctx.HasRow("VWAP+3", "114.00"));
            Assert.True(ctx.HasRow("VWAP-3", "102.00"));
            // PDH and PDL come from the RTH bars; the 08:30 bar's low of 99 is ignored.
            Assert.True(ctx.HasRow("PDH", "109.00"));
            Assert.True(ctx.HasRow("PDL", "100.00"));
            // The next day's 09:30 bar sets the RTH open of 107 and, while it is the live bar, the
            // opening range of 114 and 104.
            Assert.True(ctx.HasRow("RTH-O", "107.00"));
            Assert.True(ctx.HasRow("OR-H", "114.00"));
            Assert.True(ctx.HasRow("OR-L", "104.00"));
            Assert.True(ctx.LineAt(ind, 108m));

            ind.Click(ctx, "Context");
            // Two of the three overnight closes (107 and 110, but not 105) are above the prior
            // close of 106, which gives 66.7%.
            Assert.Equal("66.7% above", host.Render().Value("OVN inventory"));
        }

        [Fact]
        public void FamiliesFollowTheirSettings()
        {
            var ind = new GexLevelsIndicator { ShowOvernight = false, ShowSessionVwap = false };
            var host = Chart.Host(ind, 90m, 120m);
            host.AddCandles(Day);
            var ctx = host.Render();
            Assert.False(ctx.HasRow("OVN-H", "113.00"));
            Assert.False(ctx.HasRow("VWAP", "108.00"));
            // The opening range is off unless ShowOpeningRange is set.
            Assert.False(ctx.HasRow("OR-H", "114.00"));   // off by default
            Assert.True(ctx.HasRow("PDH", "109.00"));
            // Without the overnight family there is no inventory row, so no Context tab is
            // offered.
            Assert.False(ctx.Has("Context"));             // no OVN inventory row, no Context tab
        }

        [Fact]
        public void WeekendGapOpensOnlyTheGlobexSession()
        {
            var ind = new GexLevelsIndicator { ShowOpeningRange = true };
            var host = Chart.Host(ind, 90m, 120m);
            host.AddCandles(Chart.Candle("2026-12-11T13:30:00Z", 100, 101, 99, 100),    // Friday 08:30
                            Chart.Candle("2026-12-11T14:30:00Z", 101, 104, 100, 103),   // 09:30
                            Chart.Candle("2026-12-11T15:30:00Z", 103, 108, 102, 107),   // 10:30
                            Chart.Candle("2026-12-11T21:00:00Z", 106, 107, 105, 106),   // 16:00
                            Chart.Candle("2026-12-13T23:00:00Z", 110, 112, 109, 111),   // Sunday 18:00
                            Chart.Candle("2026-12-13T23:30:00Z", 111, 113, 110, 112));  // live bar
            var ctx = host.Render();
            // A Sunday 18:00 start opens only Globex, so the RTH open and the opening range still
            // come from Friday's 09:30 bar.
            Assert.True(ctx.HasRow("RTH-O", "101.00"));
            Assert.True(ctx.HasRow("OR-H", "104.00"));
            Assert.True(ctx.HasRow("OR-L", "100.00"));
            // The overnight high includes the live Sunday bar's high of 113.
            Assert.True(ctx.HasRow("OVN-H", "113.00"));
        }

        [Fact]
        public void ExtremeInventoryReadsExtreme()
        {
            var ind = new GexLevelsIndicator();
            var host = Chart.Host(ind, 90m, 120m);
            // Day[..8] leaves out the 09:30 live bar, so two more pre-open bars can be added
            // before a new 09:30 bar.
            host.AddCandles(Day[..8]);
            host.AddCandles(Chart.Candle("2026-12-08T12:00:00Z", 105, 108, 104, 107, 10),
                            Chart.Candle("2026-12-08T12:30:00Z", 107, 108, 106, 107, 10),
                            Chart.Candle("2026-12-08T14:30:00Z", 107, 109, 106, 108, 10));
            var ctx = host.Render();
            ind.Click(ctx, "Context");
            // Four of five overnight bars closed above the prior close 106: 80%, extreme.
            Assert.Equal("80% above · EXTREME", host.Render().Value("OVN inventory"));
        }
    }
}
