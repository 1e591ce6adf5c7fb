/*
 * Exercises the panel through clicks on drawn texts: tabs, fold, hide, the Simple, Lines and Zones
 * toggles, group folding and dragging. Each change must show in the next render and be saved in
 * PanelState, a string of name=value fields (tab, col, hid, sim, lin, zon, dx, dy, grp). One test
 * shows a new indicator restoring that state. The payload holds one level of each family, so each
 * toggle's effect on a specific line can be seen.
 */
using System.Linq;
using OFT.Rendering;
using OFT.Rendering.Control;
using Xunit;

namespace GexLevels.Tests
{
    public class PanelTests
    {
        // CW is core, VF a flow wall, DVZ zones; the zone bands are zones too.
        private const string Payload = """
            {"display_levels": {"spot": 20000, "call_wall": 20100, "vanna_charm_flips": {"vanna_flip": 19850}},
             "vol_zones": {"anchor": 19950, "em_1sigma": 40}}
            """;

        /// <summary>
        /// Parses without loading a candle, so no refresh or network call runs and each render
        /// draws the parsed payload alone.
        /// </summary>
        private static ATAS.Indicators.ChartHost Open(GexLevelsIndicator ind)
        {
            var host = Chart.Host(ind);
            Chart.Parse(ind, Payload);
            return host;
        }

        [Fact]
        public void TabsFoldHideAndStateRoundTrip()
        {
            var ind = new GexLevelsIndicator();
            var host = Open(ind);
            var ctx = host.Render();
            Assert.True(ctx.Has("LEVELS   spot 20,000.00"));
            // Context is the second tab; the state saved later records it as tab=1.
            ind.Click(ctx, "Context");
            ctx = host.Render();
            Assert.True(ctx.Has("CONTEXT"));

            // Folding shrinks the panel to a title line with spot, and the chip then reads Expand.
            ind.Click(ctx, "Fold");
            ctx = host.Render();
            Assert.True(ctx.Has("GEX LEVELS · NQ  · 20,000.00"));
            Assert.False(ctx.Has("CONTEXT"));
            ind.Click(ctx, "Expand");
            ctx = host.Render();
            Assert.True(ctx.Has("CONTEXT"));

            // Hiding leaves only the pill; the saved state keeps tab=1 alongside hid=1.
            ind.Click(ctx, "×");
            ctx = host.Render();
            Assert.True(ctx.Has("GEX  NQ  Live"));
            Assert.False(ctx.Has("CONTEXT"));
            Assert.Equal("tab=1;col=0;hid=1;sim=0;lin=0;zon=0;dx=0;dy=0;grp=", ind.PanelState);

            // A reloaded indicator gets the saved state back: hidden, then the pill shows the Context tab.
            var again = new GexLevelsIndicator { PanelState = ind.PanelState };
            // The new indicator starts hidden. Clicking its pill reopens it on the saved Context
            // tab.
            host = Open(again);
            ctx = host.Render();
            Assert.True(ctx.Has("GEX  NQ  Live"));
            again.Click(ctx, "GEX  NQ  Live");
            Assert.True(host.Render().Has("CONTEXT"));
        }

        [Fact]
        public void SimpleLinesAndZonesGateTheChart()
        {
            var ind = new GexLevelsIndicator();
            var host = Open(ind);
            var ctx = host.Render();
            // The lines come from three families: core (CW 20100), flow wall (vanna flip 19850)
            // and zone anchor (19950).
            Assert.True(ctx.LineAt(ind, 20100m) && ctx.LineAt(ind, 19850m) && ctx.LineAt(ind, 19950m));

            ind.Click(ctx, "Zones");
            ctx = host.Render();
            Assert.True(ctx.LineAt(ind, 20100m) && ctx.LineAt(ind, 19850m));
            Assert.False(ctx.LineAt(ind, 19950m));
            // The second click reuses the context from before the toggle, so it relies on the
            // Zones chip not moving.
            ind.Click(ctx, "Zones");

            ind.Click(ctx, "Simple");
            ctx = host.Render();
            Assert.True(ctx.LineAt(ind, 20100m));
            // Simple keeps core levels only, so both the flow-wall line and the zone line go.
            Assert.False(ctx.LineAt(ind, 19850m) || ctx.LineAt(ind, 19950m));
            Assert.True(ctx.Has("LEVELS   spot 20,000.00   · SIMPLE (core only)"));
            ind.Click(ctx, "Simple");

            ind.Click(ctx, "Lines");
            Assert.Empty(host.Render().Lines);
            // Simple and Zones were each clicked twice, so only lin=1 remains set.
            Assert.Equal("tab=0;col=0;hid=0;sim=0;lin=1;zon=0;dx=0;dy=0;grp=", ind.PanelState);

            // The ShowChartLines setting gives the same empty result with no clicks at all.
            var off = new GexLevelsIndicator { ShowChartLines = false };
            Assert.Empty(Open(off).Render().Lines);
        }

        [Fact]
        public void GroupHeaderFoldsItsRows()
        {
            var ind = new GexLevelsIndicator();
            var host = Open(ind);
            var ctx = host.Render();
            Assert.True(ctx.HasRow("VF", "19,850.00"));
            // The header counts its rows (· 1). Folding flips the arrow, hides the VF row, leaves
            // core rows alone, and saves the group name.
            ind.Click(ctx, "▾ FLOW WALLS  · 1");
            ctx = host.Render();
            Assert.True(ctx.Has("▸ FLOW WALLS  · 1"));
            Assert.False(ctx.HasRow("VF", "19,850.00"));
            Assert.True(ctx.HasRow("CW", "20,100.00"));
            Assert.EndsWith(";grp=flow", ind.PanelState);
        }

        [Fact]
        public void DragMovesThePanelAndCursorsFollowTheHits()
        {
            var ind = new GexLevelsIndicator();
            var host = Open(ind);
            var ctx = host.Render();
            var title = ctx.Texts.First(t => t.Text == "GEX LEVELS · NQ");
            var chip = ctx.Texts.First(t => t.Text == "Fold");
            // The title is the drag handle, a chip is clickable, and empty chart area gets the
            // default cursor.
            Assert.Equal(StdCursor.SizeAll, ind.GetCursor(new RenderControlMouseEventArgs(title.X + 2, title.Y + 2)));
            Assert.Equal(StdCursor.Hand, ind.GetCursor(new RenderControlMouseEventArgs(chip.X + 2, chip.Y + 2)));
            Assert.Equal(StdCursor.Arrow, ind.GetCursor(new RenderControlMouseEventArgs(700, 700)));

            // Each handler returns true while a drag is under way. The 40 x 30 move is saved as dx
            // and dy.
            Assert.True(ind.ProcessMouseDown(new RenderControlMouseEventArgs(title.X + 2, title.Y + 2)));
            Assert.True(ind.ProcessMouseMove(new RenderControlMouseEventArgs(title.X + 42, title.Y + 32)));
            Assert.True(ind.ProcessMouseUp(new RenderControlMouseEventArgs(title.X + 42, title.Y + 32)));
            var moved = host.Render().Texts.First(t => t.Text == "GEX LEVELS · NQ");
            Assert.Equal((title.X + 40, title.Y + 30), (moved.X, moved.Y));
            Assert.Contains(";dx=40;dy=30;", ind.PanelState);

            // Dragged far off the pane, the panel stays inside it.
            ind.ProcessMouseDown(new RenderControlMouseEventArgs(moved.X + 2, moved.Y + 2));
            ind.ProcessMouseMove(new RenderControlMouseEventArgs(moved.X - 500, moved.Y - 500));
            ind.ProcessMouseUp(new RenderControlMouseEventArgs(moved.X - 500, moved.Y - 500));
            var clamped = host.Render().Texts.First(t => t.Text == "GEX LEVELS · NQ");
            // The panel stops 8 px left of and above its undragged position, the farthest it can
            // go while staying inside the pane.
            Assert.Equal((title.X - 8, title.Y - 8), (clamped.X, clamped.Y));
        }
    }
}
