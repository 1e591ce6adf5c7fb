/*
 * Tests that feed JSON payloads to a GexLevelsIndicator and check what it draws: price rows,
 * zones, axis lines, footer text, and the Context and Strikes tabs. Each test either hosts the
 * indicator, parses a payload and renders, or calls Chart.Show to do this in one step. It then
 * reads the render context for rows, labelled values, fills and lines. Tab changes need a Click
 * followed by a new Render before the tab's rows can be read. Some tests cover state kept across
 * parses, such as the session delta baseline, the saved payload used for axis exposure, lock
 * timing, and the last good map.
 */
using System;
using System.Linq;
using Xunit;

namespace GexLevels.Tests
{
    public class PayloadTests
    {
        /// <summary>
        /// Shared payload holding every core level, a three-strike GEX profile and three zones; its
        /// downside cluster has a high below its low.
        /// </summary>
        private const string Core = """
            {"regime": "Positive Gamma",
             "display_levels": {"spot": 20000, "call_wall": 20100, "put_wall": 19800, "gamma_flip": 19900,
               "vol_trigger": 19920, "max_pain": 19950, "total_gex": 1500000000, "atm_iv": 20,
               "gex_profile": [{"strike": 19800, "gex": -500000000}, {"strike": 19900, "gex": 200000000},
                               {"strike": 20100, "gex": 1000000000}]},
             "zones": {"upside_cluster": {"low": 20050, "high": 20080}, "downside_cluster": {"low": 19850, "high": 19820},
                       "battle_zone": {"low": 19940, "high": 19960}}}
            """;

        [Fact]
        public void PayloadBecomesLevelsZonesContextAndStrikes()
        {
            var ind = new GexLevelsIndicator();
            var host = Chart.Host(ind);
            Chart.Parse(ind, Core);
            var ctx = host.Render();
            // Prices are shown with thousands separators and two decimals, so the call wall at
            // 20100 reads "20,100.00".
            Assert.True(ctx.HasRow("CW", "20,100.00"));
            Assert.True(ctx.HasRow("PW", "19,800.00"));
            Assert.True(ctx.HasRow("GF", "19,900.00"));
            Assert.True(ctx.HasRow("VT/HVL", "19,920.00"));
            Assert.True(ctx.HasRow("MP", "19,950.00"));
            // Zone rows pad the zone name to 18 characters and then show "low - high".
            Assert.True(ctx.Has("UP".PadRight(18) + "20,050.00 - 20,080.00"));
            Assert.True(ctx.Has("BZ".PadRight(18) + "19,940.00 - 19,960.00"));
            Assert.DoesNotContain(ctx.Texts, t => t.Text.StartsWith("DOWN "));   // high below low
            Assert.True(ctx.LineAt(ind, 20100m));
            // The five counted levels are CW, PW, GF, VT/HVL and MP; zones are not part of the
            // count.
            Assert.StartsWith("GEX Levels: 5 levels — ", ctx.Texts.Last().Text);

            // Click only switches the tab, so the context must be rendered again before the
            // Context rows can be read.
            ind.Click(ctx, "Context");
            ctx = host.Render();
            Assert.Equal("Positive Gamma", ctx.Value("Regime"));
            // A total_gex of 1500000000 is signed and scaled to "+1.5B"; Spot vs Flip is 20000 -
            // 19900 = +100.00.
            Assert.Equal("+1.5B", ctx.Value("Net GEX"));
            Assert.Equal("+100.00", ctx.Value("Spot vs Flip"));
            Assert.Equal("20%", ctx.Value("ATM IV"));

            ind.Click(ctx, "Strikes");
            ctx = host.Render();
            Assert.True(ctx.Has("TOP STRIKES BY |GEX|  ·  INTENSITY 0-100"));
            var rows = ctx.Texts.Where(t => t.Text.Contains("γ")).Select(t => t.Text.TrimEnd()).ToList();
            // Strikes are sorted by |gex| and scaled so the largest is 100: 1e9 gives 100, 5e8
            // gives 50 and 2e8 gives 20, and the sign picks +γ or -γ.
            Assert.Equal(new[] { "20,100.00   [100]  +γ", "19,800.00   [50]   -γ", "19,900.00   [20]   +γ" }, rows);
        }

        [Fact]
        public void ProviderLevelRules()
        {
            // UseModelGammaFlip, ShowOi and ShowZeroGamma switch on the model flip, the OI walls
            // and the zero-gamma band that this payload provides.
            var ind = new GexLevelsIndicator { UseModelGammaFlip = true, ShowOi = true, ShowZeroGamma = true };
            var ctx = Chart.Show(ind, """
                {"display_levels": {"spot": 20000, "gamma_flip": 19900, "call_oi_wall": 21100, "put_oi_wall": 19500,
                   "zero_gamma": {"price": 19910, "confidence": "high", "band": {"lower": 19890, "upper": 19930}},
                   "ndx_levels": {"call_wall": 20300, "gamma_flip": {"strike": 20250}}},
                 "points_of_interest": {"focus_2": {"value": 20020}, "focus_3": {"value": 20040}}}
                """);
            // With the model flip on, the zero_gamma price 19910 replaces the provider gamma_flip
            // 19900 and the row is labelled "(model)".
            Assert.True(ctx.HasRow("GF (model)", "19,910.00"));
            Assert.True(ctx.HasRow("0γ model (high)", "19,910.00"));
            // The zero-gamma band is drawn as a zone from its lower and upper bounds.
            Assert.True(ctx.Has("0γ".PadRight(18) + "19,890.00 - 19,930.00"));
            // OI walls are filtered by their distance from spot: 19500 is 500 points from 20000,
            // or 2.5%, while 21100 is 1100 points, or 5.5%.
            Assert.True(ctx.HasRow("Put OI", "19,500.00"));     // 2.5% from spot
            Assert.DoesNotContain(ctx.Texts, t => t.Text.StartsWith("Call OI"));   // 5.5% away
            Assert.True(ctx.HasRow("F2", "20,020.00"));          // focus_1 missing: F2 keeps its name
            Assert.True(ctx.HasRow("F3", "20,040.00"));
            // NDX levels carry an -NDX suffix, and the nested gamma_flip.strike is read as the
            // price.
            Assert.True(ctx.HasRow("CW-NDX", "20,300.00"));
            Assert.True(ctx.HasRow("GF-NDX", "20,250.00"));

            // Without the model value the provider field draws under its own name.
            ctx = Chart.Show(new GexLevelsIndicator { UseModelGammaFlip = true }, """{"display_levels": {"gamma_flip": 19900}}""");
            // This payload has no zero_gamma block, so the model flip setting falls back to the
            // provider field.
            Assert.True(ctx.HasRow("GF", "19,900.00"));
        }

        [Fact]
        public void ExtendersAndVolatilityZones()
        {
            // ExtendersPerSide = 3 asks for up to three extra strikes beyond each wall.
            var ctx = Chart.Show(new GexLevelsIndicator { ExtendersPerSide = 3 }, """
                {"display_levels": {"spot": 20000, "call_wall": 20100, "put_wall": 19800,
                   "gex_profile": [{"strike": 19500, "gex": -300}, {"strike": 19600, "gex": -5}, {"strike": 19700, "gex": -400},
                                   {"strike": 19750, "gex": -900}, {"strike": 19800, "gex": -1000}, {"strike": 20100, "gex": 800},
                                   {"strike": 20200, "gex": 50}]},
                 "vol_zones": {"anchor": 20000, "em_1sigma": 200}}
                """);
            // The strongest beyond the put wall, ordered outward; 19600 is under 1% of the side's max.
            Assert.True(ctx.HasRow("PW-1", "19,750.00"));
            // On the put side the largest |gex| is the wall's 1000, so the 1% cutoff is 10 and
            // 19600 at -5 is dropped; the others are named outward from the wall.
            Assert.True(ctx.HasRow("PW-2", "19,700.00"));
            Assert.True(ctx.HasRow("PW-3", "19,500.00"));
            Assert.DoesNotContain(ctx.Texts, t => t.Text.Contains("19,600.00"));
            // Only 20200 lies beyond the call wall, so the call side gets one extender.
            Assert.True(ctx.HasRow("CW+1", "20,200.00"));
            // The asserted offsets put one unit at 50 points from the 20000 anchor: 0.5 gives +25,
            // 1 gives -50 and 2 gives +100.
            Assert.True(ctx.HasRow("DVZ AVG", "20,000.00"));
            Assert.True(ctx.HasRow("DVZ 0.5+", "20,025.00"));
            Assert.True(ctx.HasRow("DVZ 1-", "19,950.00"));
            Assert.True(ctx.HasRow("DVZ 2+", "20,100.00"));
        }

        [Fact]
        public void UnstableCorridor()
        {
            // An active provider block wins; an inactive one falls back to VT and GF within 0.35% of spot.
            const string Levels = "\"display_levels\": {\"spot\": 20000, \"vol_trigger\": 19950, \"gamma_flip\": 20010}";
            // The corridor appears on the Context tab; an active block draws its own low and high.
            var ctx = Chart.Show(new GexLevelsIndicator(), "{" + Levels + ", \"unstable_corridor\": {\"active\": true, \"low\": 19900, \"high\": 19990}}", "Context");
            Assert.True(ctx.Has("UNSTABLE CORRIDOR"));
            Assert.True(ctx.Has("19,900.00 - 19,990.00"));
            ctx = Chart.Show(new GexLevelsIndicator(), "{" + Levels + ", \"unstable_corridor\": {\"active\": false, \"low\": 19900, \"high\": 19990}}", "Context");
            // The inactive block is ignored, and VT 19950 and GF 20010 are 60 points apart, inside
            // the 70 points that 0.35% of 20000 allows.
            Assert.True(ctx.Has("19,950.00 - 20,010.00"));
            ctx = Chart.Show(new GexLevelsIndicator(), """{"display_levels": {"spot": 20000, "vol_trigger": 19920, "gamma_flip": 20010}}""");
            Assert.DoesNotContain(ctx.Texts, t => t.Text.StartsWith("UNSTABLE"));   // 90 points apart: over 70
        }

        [Fact]
        public void HeatmapBandsNeedThreePointsAndMinimumStrength()
        {
            // With a 30% minimum, a row's net GEX must reach 30% of the largest |net| to get a
            // band.
            var ind = new GexLevelsIndicator { ShowGexHeatmap = true, HeatmapMinStrengthPercent = 30 };
            var ctx = Chart.Show(ind, """
                {"display_levels": {"gex_topo": {"rows": [{"strike": 19900, "cells": [100, -300]}, {"strike": 20000, "cells": [50]},
                                                          {"strike": 20100, "cells": [400]}]}}}
                """);
            // Band fills are picked out of all the fills by their 1200-pixel width.
            var bands = ctx.Fills.Where(f => f.Rect.Width == 1200).ToList();
            // -200 and 400 pass 30% of the largest; 50 does not. Bands run between the midpoints.
            Assert.Equal(2, bands.Count);
            // Row 19900 nets 100 - 300 = -200 and is drawn in red, so it is found by its red
            // channel of 255.
            var neg = bands.Single(b => b.Color.R == 255);
            // The band for 19900 runs from 19850 to 19950: half a strike step either side, where
            // the midpoint to 20000 sets the step.
            Assert.Equal(ind.ChartInfo.GetYByPrice(19950m, false), neg.Rect.Top);
            Assert.Equal(ind.ChartInfo.GetYByPrice(19850m, false), neg.Rect.Bottom);
            // Alpha for -200 out of a maximum of 400 is 0.2 × √0.5 × 255, rounded.
            Assert.Equal((int)Math.Round(0.2 * Math.Sqrt(0.5) * 255), neg.Color.A);

            ctx = Chart.Show(new GexLevelsIndicator { ShowGexHeatmap = true }, """
                {"display_levels": {"gex_topo": {"rows": [{"strike": 19900, "cells": [1]}, {"strike": 20000, "cells": [2]}]}}}
                """);
            // Two rows are not enough to make bands, whatever their strength.
            Assert.DoesNotContain(ctx.Fills, f => f.Rect.Width == 1200);
        }

        [Fact]
        public void ContextRowsOrderFlowAndForecast()
        {
            // Order flow is on and session delta is off, so the Context tab has no "Since" block.
            var ind = new GexLevelsIndicator { ShowOrderFlow = true, ShowSessionDelta = false };
            var ctx = Chart.Show(ind, """
                {"display_levels": {"spot": 20000, "call_wall": 20100, "gamma_flip": 20050, "regime": "Negative Gamma", "total_gex": -2500000,
                   "order_flow": {"trades": {"count": 42, "strike": 20000},
                                  "flow": {"net_premium": -1200, "notable": [{"strike": 20100, "right": "P", "side": "sell", "size": 1500, "price": 12.5}]},
                                  "sweeps": {"sweep_count": 7, "net_directional": 3}}},
                 "extended_levels": {"implied_density": {"available": true, "levels": [{"price": 20100, "p_touch_pct": 37.6}]},
                                     "hedge_flow": {"available": true, "charm": {"hedge_usd": -2500000, "direction": "sell"},
                                                    "pressure_zone": {"lower": 19950, "upper": 20050}}}}
                """, "Context");
            Assert.Equal("Negative Gamma", ctx.Value("Regime"));
            // -2500000 becomes "-2.5M"; Spot vs Flip is 20000 - 20050 = -50.00.
            Assert.Equal("-2.5M", ctx.Value("Net GEX"));
            Assert.Equal("-50.00", ctx.Value("Spot vs Flip"));
            // Net premium uses a lower-case "k", while the big print size 1500 reads "1.5K" in
            // upper case.
            Assert.Equal("-1.2k", ctx.Value("Net premium"));
            Assert.Equal("42 @ 20,000.00", ctx.Value("ATM trades"));
            Assert.Equal("20,100.00P SELL 1.5K @ 12.5", ctx.Value("Big print"));
            // A positive net_directional of 3 is shown as "net up" after the sweep count.
            Assert.Equal("7  net up", ctx.Value("Sweeps (15m)"));
            Assert.True(ctx.Has("Forecast"));
            Assert.True(ctx.Has("Charm sell -$2.5M into close  · Pressure 19950-20050"));
            // The p_touch_pct of 37.6 rounds to 38% and is attached to the CW axis label at the
            // same price.
            Assert.Contains(ctx.Texts, t => t.Text == "CW · P(touch) 38%  20,100.00");

            ctx = Chart.Show(new GexLevelsIndicator { ShowForecast = false, ShowSessionDelta = false }, """
                {"display_levels": {"spot": 20000, "regime": "Neutral", "order_flow": {"trades": {"count": 42}}},
                 "extended_levels": {"hedge_flow": {"available": true, "charm": {"hedge_usd": 1, "direction": "buy"}}}}
                """, "Context");
            // ShowForecast = false hides the Forecast section even though hedge_flow is available.
            Assert.False(ctx.Has("Forecast"));
            // This indicator does not set ShowOrderFlow, and its trades block has no strike; the
            // ATM trades row is absent.
            Assert.False(ctx.Has("ATM trades"));
        }

        [Fact]
        public void SessionDeltaSetsBaselineThenReportsChanges()
        {
            var ind = new GexLevelsIndicator();
            var host = Chart.Host(ind);
            Chart.Parse(ind, """{"regime": "Positive", "display_levels": {"spot": 20000, "gamma_flip": 19900, "call_wall": 20100, "put_wall": 19800}}""");
            var ctx = host.Render();
            ind.Click(ctx, "Context");
            ctx = host.Render();
            var since = ctx.Texts.First(t => t.Text.StartsWith("Since ")).Text;
            // The first parse seen on the Context tab records a baseline instead of changes; the
            // row label begins with "Since ".
            Assert.Equal("baseline set", ctx.Value(since));

            Chart.Parse(ind, """{"regime": "Negative", "display_levels": {"spot": 20020, "gamma_flip": 19950, "call_wall": 20103, "put_wall": 19800}}""");
            ctx = host.Render();
            // Regime, flip (+50) and spot (20 / 20000 = +0.10%) count as changes, and the 3-point
            // call wall move does not.
            Assert.Equal("3 changes", ctx.Value(since));
            Assert.True(ctx.Has("regime -> Negative   flip +50   spot +0.10%"));   // call wall moved under 6 points
        }

        [Fact]
        public void AxisExposureReparsesTheSavedPayload()
        {
            var ind = new GexLevelsIndicator();
            var host = Chart.Host(ind);
            Chart.Parse(ind, """
                {"display_levels": {"call_wall": 20100, "put_wall": 19800,
                   "label_exposures": {"strikes": [19800, 20100], "gamma": [-250000000, 1500000000], "delta": [3000000, 4000000]}}}
                """);
            // AxisExposure selects which exposures are added to axis labels: 3 shows GEX and DEX,
            // and 2 shows DEX only.
            ind.AxisExposure = 3;
            var ctx = host.Render();
            Assert.True(ctx.Has("CW · GEX 1.5B · DEX 4.00M  20,100.00"));
            Assert.True(ctx.Has("PW · GEX -250.00M · DEX 3.00M  19,800.00"));
            ind.AxisExposure = 2;
            Assert.True(host.Render().Has("CW · DEX 4.00M  20,100.00"));

            // Another symbol no longer matches the saved request: nothing is re-parsed.
            ind.LevelsSymbol = "ES";
            ind.AxisExposure = 1;
            Assert.True(host.Render().Has("CW · DEX 4.00M  20,100.00"));
        }

        [Fact]
        public void LockedSnapshotHoldsTheNextFetchUntilItsRefreshTime()
        {
            // Lock refresh times are Unix seconds, built relative to the current time.
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string Locked(long after) => "{\"locked_captured_at\": \"09:30\", \"locked_session\": \"RTH\", \"locked_refresh_after_unix\": "
                + after + ", \"display_levels\": {\"call_wall\": 20100}}";

            // The manual block gives the redraw a known result once a fetch is allowed.
            var ind = new GexLevelsIndicator { ManualBlock = "CW=20200" };
            var host = Chart.Host(ind);
            Chart.Parse(ind, Locked(now + 3600));
            host.AddCandles(Chart.Candle("2026-12-07T19:00:00Z", 19950m, 19960m, 19940m, 19955m));
            // A refresh time an hour ahead holds the next bar's fetch, so no redraw arrives within
            // a second and the footer stays locked.
            Assert.False(host.WaitForRedraw(TimeSpan.FromSeconds(1)));
            Assert.StartsWith("GEX Levels: 1 levels (locked RTH) — ", host.Render().Texts.Last().Text);

            // A refresh time already past lets the next bar fetch.
            ind = new GexLevelsIndicator { ManualBlock = "CW=20200" };
            host = Chart.Host(ind);
            Chart.Parse(ind, Locked(now - 60));
            host.AddCandles(Chart.Candle("2026-12-07T19:00:00Z", 19950m, 19960m, 19940m, 19955m));
            // With a refresh time a minute in the past, the new bar leads to a redraw and the
            // footer reports the manual block.
            Assert.True(host.WaitForRedraw(TimeSpan.FromSeconds(30)));
            Assert.True(host.Render().Has("GEX Levels: 1 levels (manual block)."));
        }

        [Fact]
        public void PayloadWithoutDisplayLevelsKeepsTheLastMap()
        {
            var ind = new GexLevelsIndicator();
            var host = Chart.Host(ind);
            Chart.Parse(ind, Core);
            // A payload without display_levels fails with this exact message.
            var e = Assert.Throws<InvalidOperationException>(() => Chart.Parse(ind, """{"levels": {}}"""));
            Assert.Equal("no display_levels", e.Message);
            // The failed parse leaves the earlier Core map in place, so the call wall line is
            // still drawn.
            Assert.True(host.Render().LineAt(ind, 20100m));
        }
    }
}
