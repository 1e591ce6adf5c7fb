/*
 * Test helpers that stand in for the platform. They build a ChartHost over a 1200 x 800 pane, feed
 * it candles, and call the indicator's non-public payload parser by reflection. They then read
 * back what was drawn from the RenderContext: texts, rows, values and horizontal lines. A click is
 * only a position, taken from where a text was drawn. A click changes what the next Render draws,
 * not the context already returned, so every check after a click renders again.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ATAS.Indicators;
using OFT.Rendering.Context;
using OFT.Rendering.Control;
using Xunit;

namespace GexLevels.Tests
{
    // Plays the platform through the stand-in host; a pane of 1200 x 800 showing 19700-20200.
    internal static class Chart
    {
        /// <summary>
        /// With the default range of 500 points over 800 px, one point is 1.6 px and Y grows
        /// downward; for example, 20000 maps to (20200 - 20000) / 500 x 800 = 320.
        /// </summary>
        public static ChartHost Host(GexLevelsIndicator ind, decimal low = 19700m, decimal high = 20200m)
            => new(ind, new Rectangle(0, 0, 1200, 800), low, high);

        /// <summary>
        /// AdjustToUniversal keeps a "Z" time as UTC rather than shifting it to the machine's zone.
        /// Volume defaults to 1 because only the price fields matter to these tests.
        /// </summary>
        public static IndicatorCandle Candle(string utc, decimal o, decimal h, decimal l, decimal c, decimal v = 1m) => new()
        {
            Time = DateTime.Parse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
            Open = o, High = h, Low = l, Close = c, Volume = v
        };

        // Loads one candle (14:00 ET, outside every session boundary) and waits for the refresh.
        public static ChartHost Load(GexLevelsIndicator ind)
        {
            var host = Host(ind);
            host.AddCandles(Candle("2026-12-07T19:00:00Z", 19950m, 19960m, 19940m, 19955m));
            // Fails the test if no redraw arrives within 30 seconds. A redraw from an earlier load
            // does not count, because AddCandles marks the count before feeding.
            Assert.True(host.WaitForRedraw(TimeSpan.FromSeconds(30)));
            return host;
        }

        // The levels payload lies behind the licence check: it is reached directly.
        public static void Parse(GexLevelsIndicator ind, string json)
        {
            try
            {
                // Reflection wraps whatever the parser throws in a TargetInvocationException.
                // Unwrapping it lets Assert.Throws see the parser's own exception type. If the
                // method is renamed, GetMethod returns null and the call fails with a
                // NullReferenceException.
                typeof(GexLevelsIndicator).GetMethod("ParseLevelsPayload", BindingFlags.NonPublic | BindingFlags.Instance)!
                    .Invoke(ind, new object[] { json });
            }
            catch (TargetInvocationException e) { throw e.InnerException!; }
        }

        // Parses the payload and renders, after a click on the tab when one is named.
        public static RenderContext Show(GexLevelsIndicator ind, string json, string tab = null)
        {
            var host = Host(ind);
            Parse(ind, json);
            var ctx = host.Render();
            if (tab == null) return ctx;
            ind.Click(ctx, tab);
            return host.Render();
        }

        public static bool Has(this RenderContext ctx, string text) => ctx.Texts.Any(t => t.Text == text);

        /// <summary>
        /// A table row is one text: the label padded to 18 characters, then the price. For example,
        /// "GF" matches "GF" followed by 16 spaces and "19,950.00". Anything after the price is
        /// ignored.
        /// </summary>
        public static bool HasRow(this RenderContext ctx, string label, string price)
            => ctx.Texts.Any(t => t.Text.StartsWith(label.PadRight(18) + price, StringComparison.Ordinal));

        public static string Value(this RenderContext ctx, string rowLabel)
        {
            // First throws if the label was never drawn. The value is the first text on the same Y
            // to the label's right, or null when there is none.
            var left = ctx.Texts.First(t => t.Text == rowLabel);
            return ctx.Texts.FirstOrDefault(t => t.Y == left.Y && t.X > left.X)?.Text;
        }

        /// <summary>
        /// Matches only horizontal lines at the pixel the host maps the price to. Prices that round
        /// to the same pixel, under 0.625 points apart here, cannot be told apart.
        /// </summary>
        public static bool LineAt(this RenderContext ctx, GexLevelsIndicator ind, decimal price)
            => ctx.Lines.Any(l => l.Y1 == l.Y2 && l.Y1 == ind.ChartInfo.GetYByPrice(price, false));

        public static void Click(this GexLevelsIndicator ind, int x, int y)
        {
            // Sends down, up and click in the order the platform delivers them. Whether the
            // indicator handled each event is not checked.
            var e = new RenderControlMouseEventArgs(x, y, RenderControlMouseButtons.Left);
            ind.ProcessMouseDown(e);
            ind.ProcessMouseUp(e);
            ind.ProcessMouseClick(e);
        }

        public static void Click(this GexLevelsIndicator ind, RenderContext ctx, string text)
        {
            var t = ctx.Texts.First(x => x.Text == text);
            // Adds 2 px to the text's top-left corner so the click lands inside the text's box
            // rather than on its edge.
            ind.Click(t.X + 2, t.Y + 2);
        }
    }
}
