/*
 * Drives the indicator from ManualBlock alone: pipe-separated NAME=price pairs with no licence
 * key. Each test loads one candle, waits for the refresh, and checks the lines, notes, table rows
 * and status line.
 */
using System.Linq;
using Xunit;

namespace GexLevels.Tests
{
    public class ManualBlockTests
    {
        [Fact]
        public void ManualBlockDrawsItsLinesAndStatus()
        {
            // VT and GF are 10 points apart, which is 16 px on this pane, so their notes merge.
            // SPOT fills the table's spot but draws no line, which is why the status counts 4
            // levels.
            var ind = new GexLevelsIndicator { ManualBlock = "CW=20100|PW=19800|GF=19950|VT=19960|SPOT=19990" };
            var ctx = Chart.Load(ind).Render();

            foreach (var p in new[] { 20100m, 19800m, 19950m, 19960m }) Assert.True(ctx.LineAt(ind, p));
            Assert.True(ctx.Has("CW  20,100.00"));
            Assert.True(ctx.Has("PW  19,800.00"));
            Assert.True(ctx.Has("VT/GF  19,960.00"));   // within one text row: one merged note
            Assert.True(ctx.HasRow("GF", "19,950.00"));
            Assert.True(ctx.Has("LEVELS   spot 19,990.00"));
            Assert.True(ctx.Has("GEX Levels: 4 levels (manual block)."));
        }

        [Fact]
        public void HarmlessMistakeDrawsNothing()
        {
            // "abc" is not a number and -5 is negative, so both entries are dropped and nothing is
            // drawn.
            var ind = new GexLevelsIndicator { ManualBlock = "CW=abc|PW=-5" };
            var ctx = Chart.Load(ind).Render();
            Assert.Empty(ctx.Lines);
            Assert.True(ctx.Has("No levels yet."));
        }

        [Fact]
        public void NeitherKeyNorBlockAsksForTheKey()
        {
            // With no key and no block, the hidden panel's pill reads Waiting.
            var ind = new GexLevelsIndicator { PanelState = "hid=1" };
            var ctx = Chart.Load(ind).Render();
            Assert.True(ctx.Has("GEX Levels: enter your license key (or paste a block)."));
            Assert.True(ctx.Has("GEX  NQ  Waiting"));
        }

        [Fact]
        public void SettingsGateTheManualFamilies()
        {
            // MaxPain and Focus are switched off, so the MP and F1 rows are absent. ShowVega is
            // switched on, so VW1 appears. VT stays, since it is not gated here.
            var ind = new GexLevelsIndicator
            {
                ManualBlock = "CW=20100|VT=19960|MP=19900|F1=20000|VF=19850|VW1=19750",
                ShowMaxPain = false, ShowFocus = false, ShowVega = true
            };
            var ctx = Chart.Load(ind).Render();
            Assert.True(ctx.HasRow("VT", "19,960.00"));
            Assert.True(ctx.HasRow("VW1", "19,750.00"));
            Assert.DoesNotContain(ctx.Texts, t => t.Text.StartsWith("MP ") || t.Text.StartsWith("F1 "));
        }
    }
}
