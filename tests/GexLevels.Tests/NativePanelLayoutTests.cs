/*
 * Unit checks of the static NativePanelLayout helpers and of CoreExpirySelection. The helpers
 * cover clamping, opacity conversion, panel width and height, word wrap and label stacking.
 * CoreExpirySelection validates an expiry mode and its dates, builds the request query and an
 * identity string, checks a reply against what was asked, and writes a one-line summary. None of
 * these checks needs a chart or a host.
 */
using System;
using System.Linq;
using GexLevels.Panel;
using Xunit;

namespace GexLevels.Tests
{
    public class NativePanelLayoutTests
    {
        [Fact]
        public void SizesClampAndAlphaConverts()
        {
            Assert.Equal(5, NativePanelLayout.Clamp(9, 0, 5));
            Assert.Equal(128, NativePanelLayout.Alpha(50));      // 127.5 rounds to even
            // A percentage above 100 is capped at 255.
            Assert.Equal(255, NativePanelLayout.Alpha(140));
            // Together these cases pin a floor of 220, a ceiling of 1000, the available width as a
            // tighter ceiling, and a result of 1 when nothing is available.
            Assert.Equal(220, NativePanelLayout.Width(0, 100, 800));    // natural, raised to 220
            Assert.Equal(1000, NativePanelLayout.Width(1500, 0, 1200));
            Assert.Equal(150, NativePanelLayout.Width(400, 0, 150));    // never wider than available
            Assert.Equal(1, NativePanelLayout.Width(0, 300, 0));
            Assert.Equal(600, NativePanelLayout.Height(0, 600));       // zero keeps the full height
            // A height of 50 is raised to 120, and 2000 is cut to the available 300.
            Assert.Equal(120, NativePanelLayout.Height(50, 600));
            Assert.Equal(300, NativePanelLayout.Height(2000, 300));
        }

        [Fact]
        public void WrapBreaksAtSpacesAndGraphemes()
        {
            // Width is measured in characters, so a limit of 6 fits "alpha" but not "alpha beta".
            // "\r\n" and "\n" each end a line, and the empty line between them is kept as "".
            Func<string, double> chars = s => s.Length;
            Assert.Equal(new[] { "alpha", "beta", "", "gamma" }, NativePanelLayout.Wrap("alpha beta\r\n\ngamma", 6, chars));
            // No space: the split falls between graphemes, so "e" keeps its combining accent.
            Assert.Equal(new[] { "ab", "e\u0301c" }, NativePanelLayout.Wrap("abe\u0301c", 3, chars));
            // A grapheme wider than the line still moves the text forward.
            Assert.Equal(new[] { "x", "y" }, NativePanelLayout.Wrap("xy", 0.5, chars));
        }

        [Fact]
        public void StackLabelTopsKeepsOrderAndGaps()
        {
            // Crowded labels stay at least height plus gap (12) apart: 8, then 20.
            Assert.Equal(new[] { 8, 20, 42 }, NativePanelLayout.StackLabelTops(new[] { 20, 25, 54 }, new[] { 10, 10, 10 }, 0, 100, 2));
            // Not enough room: the bottom label is pulled up and pushes the others above the top.
            Assert.Equal(new[] { -4, 8, 20 }, NativePanelLayout.StackLabelTops(new[] { 30, 30, 30 }, new[] { 10, 10, 10 }, 0, 30, 2));
            // Tops and heights of different lengths are rejected.
            Assert.Throws<ArgumentException>(() => NativePanelLayout.StackLabelTops(new[] { 1 }, new int[0], 0, 10, 0));
        }

        [Fact]
        public void ExpirySelectionValidatesAndNamesItsQuery()
        {
            // The rejected inputs are a blank specific expiry, an impossible date (30 February), a
            // mode outside the enum, and a list of 25 dates.
            Assert.Throws<ArgumentException>(() => new CoreExpirySelection(CoreExpiryMode.Specific, null, " "));
            Assert.Throws<ArgumentException>(() => new CoreExpirySelection(CoreExpiryMode.Multi, "2026-02-30", null));
            Assert.Throws<ArgumentException>(() => new CoreExpirySelection((CoreExpiryMode)9, null, null));
            var many = string.Join(",", new string[25].Select((_, i) => new DateTime(2027, 1, 1).AddDays(i).ToString("yyyy-MM-dd")));
            Assert.Throws<ArgumentException>(() => new CoreExpirySelection(CoreExpiryMode.Multi, many, null));

            // The dates are trimmed, de-duplicated and sorted. The identity joins the mode, the
            // date list and the single expiry with "|".
            var multi = new CoreExpirySelection(CoreExpiryMode.Multi, "2026-12-19, 2026-12-18,2026-12-19", null);
            Assert.Equal("multi", multi.Name);
            Assert.Equal("&expiry_mode=multi&expiries=2026-12-18,2026-12-19", multi.Query);
            Assert.Equal("multi|2026-12-18,2026-12-19|", multi.Identity);
            Assert.Equal("&expiry_mode=specific&expiry=2026-12-18", new CoreExpirySelection(CoreExpiryMode.Specific, null, "2026-12-18").Query);
            // Legacy mode ignores both date inputs and adds nothing to the query.
            Assert.Equal("", new CoreExpirySelection(CoreExpiryMode.Legacy, "x", "y").Query);

            var zero = new CoreExpirySelection(CoreExpiryMode.ZeroDte, null, null);
            // 0DTE takes today's date in New York and puts it in the identity's third slot.
            Assert.Equal(CoreExpirySelection.NewYorkDay(), zero.Day);
            Assert.True(CoreExpirySelection.ValidDay(zero.Day));
            Assert.Equal("0dte||" + zero.Day, zero.Identity);
        }

        [Fact]
        public void AcceptChecksTheReplyAgainstTheRequest()
        {
            // A reply passes only if its mode matches, its dates have no duplicates, and they
            // cover the request and the top list. Order does not matter, since the reversed list
            // passes.
            var multi = new CoreExpirySelection(CoreExpiryMode.Multi, "2026-12-18,2026-12-19", null);
            string[] both = { "2026-12-19", "2026-12-18" };
            Assert.True(multi.Accept("multi", both, both));
            Assert.False(multi.Accept("specific", both, both));
            Assert.False(multi.Accept("multi", new[] { "2026-12-18", "2026-12-18" }, both));   // duplicates
            Assert.False(multi.Accept("multi", both, new[] { "2026-12-18" }));                 // not the top list
            Assert.False(multi.Accept("multi", new[] { "2026-12-18" }, new[] { "2026-12-18" })); // not what was asked
            // An empty multi request accepts any reply of the right mode, and Legacy accepts
            // anything, even nulls.
            Assert.True(new CoreExpirySelection(CoreExpiryMode.Multi, "", null).Accept("multi", both, both));
            Assert.True(new CoreExpirySelection(CoreExpiryMode.Legacy, null, null).Accept("x", null, null));

            var zero = new CoreExpirySelection(CoreExpiryMode.ZeroDte, null, null);
            Assert.True(zero.Accept("0dte", new[] { zero.Day }, new[] { zero.Day }));
            // A 0DTE reply for any day other than today is refused.
            Assert.False(zero.Accept("0dte", new[] { "2000-01-03" }, new[] { "2000-01-03" }));

            // Coverage below the total is labelled "partial/bounded book"; at 50 of 50 it is just
            // "bounded book".
            Assert.Equal("Core multi: 2026-12-18 | captured delayed OI | coverage 40/50 (partial/bounded book) | captured ms 1 / quotes ms 2"
                + " | gamma flip / max pain unavailable | no front-book extended complement",
                CoreExpirySelection.Summary("multi", new[] { "2026-12-18" }, "40", "50", "1", "2"));
            Assert.Contains("coverage 50/50 (bounded book)", CoreExpirySelection.Summary("multi", both, "50", "50", "1", "2"));
        }
    }
}
