/*
 * Overlays options-derived price levels, bands and a strike histogram on an ATAS chart, alongside
 * session levels built from the chart's own candles, plus a draggable panel with Levels, Context
 * and Strikes tabs. OnCalculate throttles fetches and hands them to RefreshLevelsSafe on a worker
 * thread, which either calls the levels service through GetWithAuth (minting a session token
 * first) or parses the manual block. ParseLevelsPayload builds fresh lists and swaps them into the
 * shared fields under _lock. UpdateSessionSeries folds each closed candle once into a committed
 * SessionState and rebuilds the session levels from a clone plus the live bar. OnRender copies
 * every shared reference under _lock, draws bands, histogram, sweep markers, lines and merged
 * labels, then DrawPanel records the click rectangles that the mouse handlers hit-test. Panel UI
 * state round-trips through the PanelState string.
 */
using System;
using System.Linq;
using System.Threading;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Globalization;
using System.Drawing;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using ATAS.Indicators;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using OFT.Rendering;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using OFT.Rendering.Control;
using Color = System.Drawing.Color;
using Pen = OFT.Rendering.Tools.RenderPen;
using Font = OFT.Rendering.Tools.RenderFont;

namespace GexLevels
{
    /// <summary>
    /// Indicator whose visible output comes entirely from OnRender. The settings in the Data group
    /// reset _lastFetchUtc in their setters, so the next freshest-bar OnCalculate fetches again
    /// without waiting for the refresh interval. Most Levels toggles are only read inside
    /// ParseLevelsPayload, so they take effect when the next payload is parsed. Others, such as
    /// ShowProfile, ShowChartLines, ShowOverlayLabels and ShowDistance, are read at render time and
    /// take effect on the next repaint.
    /// </summary>
    [DisplayName("GEX Levels")]
    [Category("Order Flow")]
    public class GexLevelsIndicator : Indicator
    {
        // ---------------- user settings ----------------
        [Display(Name = "License key (live mode)", GroupName = "Data", Order = 10)]
        public string LicenseKey { get => _licenseKey; set { _licenseKey = value ?? ""; _sessionToken = null; _lastFetchUtc = DateTime.MinValue; } }
        /// <summary>
        /// A null symbol falls back to "NQ". The symbol is part of RequestIdentity, so changing it
        /// also lifts the locked-snapshot wait and stops AxisExposure from re-parsing the cached
        /// payload.
        /// </summary>
        [Display(Name = "Symbol (NQ, ES, QQQ, SPY...)", GroupName = "Data", Order = 20)]
        public string LevelsSymbol { get => _levelsSymbol; set { _levelsSymbol = value ?? "NQ"; _lastFetchUtc = DateTime.MinValue; } }
        /// <summary>
        /// OnCalculate raises anything below 3 to 3, so the allowed value 2 behaves like 3 minutes.
        /// </summary>
        [Range(2, 120)][Display(Name = "Refresh minutes (live)", GroupName = "Data", Order = 40)]
        public int RefreshMinutes { get; set; } = 5;
        /// <summary>
        /// On adds mode=locked to the request. Together with a matching RequestIdentity and
        /// extended levels off, it also enables the wait for the payload's published refresh time
        /// in OnCalculate.
        /// </summary>
        [Display(Name = "Locked at open", GroupName = "Data", Order = 30)]
        public bool LockedAtOpen { get => _lockedAtOpen; set { _lockedAtOpen = value; _lastFetchUtc = DateTime.MinValue; } }
        /// <summary>
        /// Sent through BasisParam and included in RequestIdentity. Signed-Flow adds no query
        /// parameter.
        /// </summary>
        [Display(Name = "GEX basis (Signed-Flow / Settlement OI / Estimated OI)", GroupName = "Data", Order = 35)]
        public GexBasis Basis { get => _basis; set { _basis = value; _lastFetchUtc = DateTime.MinValue; } }
        /// <summary>
        /// Only consulted when the license key is blank or whitespace; see ParseManualBlock for the
        /// KEY=price format.
        /// </summary>
        [Display(Name = "Manual levels block (fallback)", GroupName = "Data", Order = 50)]
        public string ManualBlock { get => _manualBlock; set { _manualBlock = value ?? ""; _lastFetchUtc = DateTime.MinValue; } }

        /// <summary>
        /// Gates both the VT/HVL line and, through ShowMaxPain, the MP line, in both the live and
        /// the manual parser.
        /// </summary>
        [Display(Name = "Vol Trigger + Max Pain", GroupName = "Levels", Order = 60)] public bool ShowVtMp { get; set; } = true;
        /// <summary>
        /// Read only inside the ShowVtMp branch, so with ShowVtMp off it has no effect either way.
        /// </summary>
        [Display(Name = "  └ include Max Pain", Description = "Off draws the Vol Trigger without the Max Pain line. Only has an effect while 'Vol Trigger + Max Pain' is ON.", GroupName = "Levels", Order = 61)] public bool ShowMaxPain { get; set; } = true;
        /// <summary>
        /// Focus levels come from the root object points_of_interest, not from display_levels.
        /// </summary>
        [Display(Name = "Focus levels", GroupName = "Levels", Order = 70)] public bool ShowFocus { get; set; } = true;
        /// <summary>
        /// Call and put OI walls are dropped when they lie more than 5% of spot away from spot.
        /// </summary>
        [Display(Name = "Open-interest walls", GroupName = "Levels", Order = 80)] public bool ShowOi { get; set; }
        [Display(Name = "Vanna + charm flips", GroupName = "Levels", Order = 90)] public bool ShowVannaCharm { get; set; } = true;
        /// <summary>
        /// Draws at most the first four entries of vega_walls, labelled VW1 to VW4.
        /// </summary>
        [Display(Name = "Vega walls", GroupName = "Levels", Order = 100)] public bool ShowVega { get; set; }
        [Display(Name = "Zero DEX", GroupName = "Levels", Order = 101)] public bool ShowZeroDex { get; set; } = true;
        /// <summary>
        /// NDX levels are drawn dashed, and FamilyOfLevel files every dashed level under core, so
        /// they stay visible in Simple mode.
        /// </summary>
        [Display(Name = "NDX institutional set", GroupName = "Levels", Order = 102)] public bool ShowNdx { get; set; } = true;
        /// <summary>
        /// At most four vanna walls, labelled VA1 to VA4 in array order.
        /// </summary>
        [Display(Name = "Vanna walls (lines)", GroupName = "Levels", Order = 103)] public bool ShowVannaWalls { get; set; } = true;
        /// <summary>
        /// At most three valid charm bands, each labelled CH; FamilyOfZone puts them in the flow
        /// family.
        /// </summary>
        [Display(Name = "Charm zones (bands)", GroupName = "Levels", Order = 104)] public bool ShowCharmZones { get; set; }
        /// <summary>
        /// Upside cluster, downside cluster and battle zone come from the root "zones" object; each
        /// needs high above low.
        /// </summary>
        [Display(Name = "Cluster + battle zones", GroupName = "Levels", Order = 105)] public bool ShowZones { get; set; } = true;
        /// <summary>
        /// Off clears _hits in OnRender, so FindHit finds nothing and every mouse handler returns
        /// false.
        /// </summary>
        [Display(Name = "Panel (Levels / Context / Strikes)", GroupName = "Levels", Order = 106)] public bool ShowContextPanel { get; set; } = true;
        /// <summary>
        /// 0 skips the extender pass. Otherwise up to this many of the strongest gex_profile
        /// strikes beyond each wall become PW-n / CW+n lines.
        /// </summary>
        [Display(Name = "Wall extenders per side", GroupName = "Levels", Order = 108)]
        [Range(0, 3)] public int ExtendersPerSide { get; set; } = 2;
        /// <summary>
        /// Drawn only when the profile has more than one strike and the panel is not in Simple
        /// mode.
        /// </summary>
        [Display(Name = "GEX profile histogram", GroupName = "Levels", Order = 109)] public bool ShowProfile { get; set; } = true;
        /// <summary>
        /// The strike with the largest |GEX| gets this many pixels and the others scale linearly.
        /// With 90, a strike at half the maximum gets a 45 px bar.
        /// </summary>
        [Display(Name = "Profile max width (px)", GroupName = "Style", Order = 140)]
        [Range(40, 220)] public int ProfileWidth { get; set; } = 90;
        /// <summary>
        /// Draws IV-C and IV-P from iv_walls.call.strike and iv_walls.put.strike.
        /// </summary>
        [Display(Name = "IV walls (OI-weighted IV concentration)", GroupName = "Levels", Order = 150)] public bool ShowIvWalls { get; set; }
        /// <summary>
        /// AddHeatZones clamps this to 1-60 and computes alpha = percent/100 × sqrt(|strength|) ×
        /// 255. At 20% a strike at a quarter of the maximum gets 0.2 × 0.5 × 255 = 25.5, which
        /// rounds to 26.
        /// </summary>
        [Range(1, 60)]
        [Display(Name = "Heatmap maximum opacity (%)", GroupName = "Levels", Order = 151)]
        public int HeatmapOpacityPercent { get; set; } = 20;
        /// <summary>
        /// Bands whose |value| / max falls below this fraction are skipped. At 10, a strike at 8%
        /// of the largest one draws nothing.
        /// </summary>
        [Range(0, 95)]
        [Display(Name = "Heatmap minimum strength (%)", GroupName = "Levels", Order = 152)]
        public int HeatmapMinStrengthPercent { get; set; }
        /// <summary>
        /// Enables ComputeIvZone; the band is hidden at render time by Simple or by the Zones
        /// button.
        /// </summary>
        [Display(Name = "IV expected-move zone", GroupName = "Levels", Order = 111)] public bool ShowIvZone { get; set; }
        /// <summary>
        /// Horizon fed into ComputeIvZone as minutes out of an average year.
        /// </summary>
        [Range(5, 240)]
        [Display(Name = "IV horizon (minutes)", GroupName = "Style", Order = 150)]
        public int IvHorizonMin { get; set; } = 30;
        /// <summary>
        /// Daily Volatility Zones: an anchor line plus three symmetric pairs at 0.5, 1 and 2 steps
        /// of premium × one-sigma.
        /// </summary>
        [Display(Name = "Daily Volatility Zones", GroupName = "Levels", Order = 112)] public bool ShowDvz { get; set; } = true;
        /// <summary>
        /// Uses the payload's active unstable_corridor when it has both edges. Otherwise it shades
        /// VT to GF when they sit within 0.35% of spot.
        /// </summary>
        [Display(Name = "Shade unstable corridor (VT ≈ GF)", GroupName = "Levels", Order = 113)] public bool ShowUnstableBand { get; set; } = true;
        /// <summary>
        /// Three gold dotted lines from hybrid_walls; their color puts them in the flow family.
        /// </summary>
        [Display(Name = "Hybrid observed walls", GroupName = "Levels", Order = 114)] public bool ShowHybrid { get; set; }
        /// <summary>
        /// Two unlabeled bands, each 2% of spot wide: call color above the flip, put color below.
        /// </summary>
        [Display(Name = "Regime tint around Gamma Flip", GroupName = "Levels", Order = 115)] public bool ShowRegimeTint { get; set; }
        /// <summary>
        /// Each gex_topo row becomes one band whose value is the sum of its cells.
        /// </summary>
        [Display(Name = "GEX heatmap over the chart", GroupName = "Levels", Order = 116)] public bool ShowGexHeatmap { get; set; }
        /// <summary>
        /// Bands from charm_by_strike, colored by the sign of each strike's charm.
        /// </summary>
        [Display(Name = "Charm map over the chart", GroupName = "Levels", Order = 117)] public bool ShowCharmMap { get; set; } = false;
        /// <summary>
        /// Bands from strike_greeks.delta, paired index by index with strike_greeks.strikes.
        /// </summary>
        [Display(Name = "Delta (DEX) map over the chart", GroupName = "Levels", Order = 118)] public bool ShowDeltaMap { get; set; } = false;
        [Display(Name = "Vanna map over the chart", GroupName = "Levels", Order = 119)] public bool ShowVannaMap { get; set; } = false;
        [Display(Name = "Vega map over the chart", GroupName = "Levels", Order = 120)] public bool ShowVegaMap { get; set; } = false;
        /// <summary>
        /// Adds a net cumulative premium row and a calls/puts/volume detail row, from net_drift.
        /// </summary>
        [Display(Name = "Net premium drift in panel", GroupName = "Levels", Order = 121)] public bool ShowNetDrift { get; set; } = false;
        /// <summary>
        /// Appends "P(touch) n%" to any level whose price exactly equals an implied-density level
        /// price, and adds a Forecast block to the Context rows.
        /// </summary>
        [Display(Name = "Forecast (P(touch) + hedging readout)", Description = "v4.1 Forecast engine. Needs 'Request extended levels (Forecast data)' ON to receive its data.", GroupName = "Levels", Order = 122)]
        public bool ShowForecast { get; set; } = true;
        /// <summary>
        /// Adds an "FC" band from the density stats p16 to p84, only when p84 is above p16.
        /// </summary>
        [Display(Name = "Forecast probability band (p16-p84)", Description = "v4.1: shades the implied-density central band. Needs 'Request extended levels (Forecast data)' ON.", GroupName = "Levels", Order = 123)]
        public bool ShowForecastBand { get; set; } = false;
        /// <summary>
        /// Also switches off the locked-snapshot wait in OnCalculate, so extended requests follow
        /// the normal refresh interval.
        /// </summary>
        [Display(Name = "Request extended levels (Forecast data)", Description = "Adds extended=1 to the levels request so the worker ships the v4.1 Forecast blocks (implied density, hedge flow). Bypasses the shared cache and the Locked-at-open replay, so it stays opt-in.", GroupName = "Levels", Order = 124)]
        public bool RequestExtendedLevels { get; set; } = false;
        /// <summary>
        /// Adds a dotted "0γ model" line at zero_gamma.price and a band from zero_gamma.band lower
        /// to upper.
        /// </summary>
        [Display(Name = "Zero Gamma (model) line + band", Description = "v4.2: the zero-gamma computed by GEX Levels from the displayed chain (total dealer gamma re-priced per spot), with the band where it sits close to zero. Available on every GEX basis, including Settlement OI. No extended request needed.", GroupName = "Levels", Order = 125)]
        public bool ShowZeroGamma { get; set; } = false;
        /// <summary>
        /// Takes effect only when zero_gamma.price is present; otherwise the GF line keeps the
        /// gamma_flip field and its plain label.
        /// </summary>
        [Display(Name = "Use model zero gamma as Gamma Flip", Description = "v4.2: draws the GF line at the model zero-gamma instead of the provider field (label 'GF (model)'). Falls back to the provider field when the model is unavailable.", GroupName = "Levels", Order = 126)]
        public bool UseModelGammaFlip { get; set; }
        /// <summary>
        /// Adds a HEDGE band from hedge_flow.pressure_zone, only when hedge_flow.available is true.
        /// </summary>
        [Display(Name = "Hedging pressure zone (band)", Description = "v4.4: shades extended_levels.hedge_flow.pressure_zone - where charm/vanna hedging is concentrated. Needs 'Request extended levels (Forecast data)' ON.", GroupName = "Levels", Order = 127)]
        public bool ShowHedgeZone { get; set; } = false;

        /// <summary>
        /// Backing fields, so the setters can reset the fetch throttle and normalise nulls.
        /// </summary>
        private string _licenseKey = "";
        private string _levelsSymbol = "NQ";
        /// <summary>
        /// Locked mode is on by default.
        /// </summary>
        private bool _lockedAtOpen = true;
        /// <summary>
        /// Starts at the enum's default value.
        /// </summary>
        private GexBasis _basis;
        private string _manualBlock = "";

        // ---------------- style ----------------
        [Display(Name = "Label font size", GroupName = "Style", Order = 110)] [Range(8, 20)] public int LabelFontSize { get; set; } = 11;
        /// <summary>
        /// Pen width for every level line, whatever its dash style.
        /// </summary>
        [Display(Name = "Line width", GroupName = "Style", Order = 120)] [Range(1, 4)] public int LineWidth { get; set; } = 1;
        /// <summary>
        /// Either this or the panel's Lines button being off skips the whole line loop in OnRender.
        /// The merged price notes are built from drawn lines, so they disappear too.
        /// </summary>
        [Display(Name = "Draw the level lines", Description = "Off keeps the zones, the panel and the session families but draws no level lines. The panel's Lines button does the same thing at runtime; either one off means no lines.", GroupName = "Style", Order = 129)] public bool ShowChartLines { get; set; } = true;
        /// <summary>
        /// Also hides the premium labels next to sweep markers; lines and panel are unaffected.
        /// </summary>
        [Display(Name = "Overlay labels on the chart", Description = "The merged price labels drawn on the lines. Off leaves the lines and the panel, with no text over the chart.", GroupName = "Style", Order = 131)] public bool ShowOverlayLabels { get; set; } = true;
        /// <summary>
        /// RequestIdentity at the time of the last successful ParseLevelsPayload. Compared against
        /// the current identity before honouring the locked wait or re-parsing the cached payload.
        /// </summary>
        private string _lockedRequest = "";
        /// <summary>
        /// Sigmas = |price − spot| / emSigma. A level 60 points away with emSigma 50 shows "1.20x
        /// EM"; at 10 sigmas or more one decimal is used.
        /// </summary>
        [Display(Name = "Expected-move distance (x EM)", Description = "Appends '. 1.20x EM' to the on-chart distance, from ATM IV and DTE. Only shown alongside 'Show distance to price'; silently absent when the payload carries no DTE/IV.", GroupName = "Style", Order = 132)] public bool ShowEmDistance { get; set; } = true;
        /// <summary>
        /// Also controls the distance column produced by DistStr in the Levels and Strikes tabs.
        /// </summary>
        [Display(Name = "Show distance to price", GroupName = "Style", Order = 130)] public bool ShowDistance { get; set; }
        /// <summary>
        /// The setter clamps to 0-3 and, when a cached payload belongs to the current key, symbol
        /// and basis, re-parses it at once. Exposure suffixes then change without a new request.
        /// </summary>
        [Display(Name = "Price label exposure: 0 off, 1 gamma, 2 delta, 3 both", GroupName = "Style", Order = 134)] [Range(0, 3)]
        public int AxisExposure { get { return _axisExposure; } set { _axisExposure = Math.Clamp(value, 0, 3); if (!string.IsNullOrEmpty(_lastLevelsPayload) && _lockedRequest == RequestIdentity()) { ParseLevelsPayload(_lastLevelsPayload); RedrawChart(); } } }
        /// <summary>
        /// 0 off, 1 GEX only, 2 DEX only, 3 both, as tested in the label_exposures loop.
        /// </summary>
        private int _axisExposure;
        /// <summary>
        /// Raw JSON of the last parsed payload, kept for the AxisExposure re-parse.
        /// </summary>
        private string _lastLevelsPayload;
        /// <summary>
        /// Unix seconds before which a locked snapshot is not re-requested; 0 means no wait.
        /// </summary>
        private double _lockedRefreshAfter;
        /// <summary>
        /// Key, symbol and basis joined with "|". Locked mode and the extended flag are not part of
        /// it.
        /// </summary>
        private string RequestIdentity() { return LicenseKey + "|" + LevelsSymbol + "|" + Basis.ToString(); }
        /// <summary>
        /// Adds "SYMBOL price/ratio" to the merged note. A level at 20480 with ratio 40 shows "QQQ
        /// 512.00" when the source symbol is QQQ.
        /// </summary>
        [Display(Name = "Show source strike on labels", Description = "Appends the originating option strike (e.g. 'QQQ 512.40') to on-chart labels on converted symbols. Needs conversion_ratio in the payload; direct symbols show nothing.", GroupName = "Style", Order = 133)] public bool ShowSourcePrice { get; set; }
        /// <summary>
        /// OVN-H/OVN-L and PRC come from the chart's candles via ApplyBar, not from the payload;
        /// this also gates the OVN inventory Context row.
        /// </summary>
        [Display(Name = "Overnight High/Low + Prior RTH Close", GroupName = "Session Suite", Order = 300)] public bool ShowOvernight { get; set; } = true;
        /// <summary>
        /// VWAP and its ±1σ band reset at each 18:00 ET crossing and appear only after the first
        /// such crossing in the loaded history.
        /// </summary>
        [Display(Name = "Session VWAP (±1σ band)", GroupName = "Session Suite", Order = 310)] public bool ShowSessionVwap { get; set; } = true;
        /// <summary>
        /// Extra pair at twice the volume-weighted standard deviation; needs Session VWAP on.
        /// </summary>
        [Display(Name = "VWAP ±2σ band", GroupName = "Session Suite", Order = 311)] public bool ShowVwap2Sigma { get; set; }
        [Display(Name = "VWAP ±3σ band", GroupName = "Session Suite", Order = 312)] public bool ShowVwap3Sigma { get; set; }
        /// <summary>
        /// PDH/PDL are the high and low of the last completed RTH window; RTH-O is the open of the
        /// first bar at or after 09:30 ET.
        /// </summary>
        [Display(Name = "PDH/PDL + RTH Open", GroupName = "Session Suite", Order = 320)] public bool ShowPdhPdl { get; set; } = true;
        /// <summary>
        /// OR-H/OR-L track the high and low from 09:30 ET until OpeningRangeMinutes later.
        /// </summary>
        [Display(Name = "Opening range (first N minutes)", GroupName = "Session Suite", Order = 321)] public bool ShowOpeningRange { get; set; }
        /// <summary>
        /// ApplyBar also floors the value at 1 minute.
        /// </summary>
        [Range(5, 120)]
        [Display(Name = "Opening range minutes", GroupName = "Session Suite", Order = 322)]
        public int OpeningRangeMinutes { get; set; } = 30;
        /// <summary>
        /// Unlike the other Session Suite items, these ranges and the midnight open come from the
        /// payload's ict_sessions object.
        /// </summary>
        [Display(Name = "ICT session ranges (Asia/London/NY AM)", GroupName = "Session Suite", Order = 330)] public bool ShowIct { get; set; }

        // ---------------- order flow: Context rows + sweep markers ----------------
        // Read from display_levels.order_flow; no requests of its own.
        [Display(Name = "Order-flow rows in Context (tape, big prints, sweeps)", Description = "Adds the extension's order-flow rows to the Context tab: ATM trade count, the session's largest aggressive prints, and the 15-minute sweep tally. Reads display_levels.order_flow - nothing draws when the worker sends none.", GroupName = "Order Flow", Order = 350)]
        public bool ShowOrderFlow { get; set; }
        /// <summary>
        /// Checked together with ShowOrderFlow and Simple mode at render time; the sweeps
        /// themselves are parsed on every payload.
        /// </summary>
        [Display(Name = "Sweep markers on the chart", Description = "Draws the last aggressive multi-exchange sweeps as small triangles at their strike, near the right edge. Requires 'Order-flow rows in Context' ON - sweeps are order-flow data.", GroupName = "Order Flow", Order = 360)]
        public bool ShowSweepMarkers { get; set; } = true;

        // ---------------- the panel (Levels / Context / Strikes) ----------------
        [Display(Name = "Panel corner", Description = "Where the panel is anchored. Drag it by its title to move it anywhere; the offset is remembered with the chart template.", GroupName = "Panel", Order = 400)]
        public GexPanelCorner PanelCorner { get; set; }
        /// <summary>
        /// Applied by RestorePanelState before the saved tab, so a saved PanelState overrides it.
        /// </summary>
        [Display(Name = "Panel default tab", Description = "Levels (grouped by family), Context (regime, drift, corridor, diagnostics) or Strikes. Click the tabs on the panel to switch.", GroupName = "Panel", Order = 410)]
        public GexPanelTab PanelDefaultTab { get; set; }
        /// <summary>
        /// Off draws no chips and the title can use the full header width.
        /// </summary>
        [Display(Name = "Panel buttons (Simple / Lines / Zones / fold / hide)", Description = "The header buttons, like the Chrome extension. Simple keeps the core map only; Lines and Zones toggle what is drawn on the chart; hide leaves a small pill that brings the panel back.", GroupName = "Panel", Order = 420)]
        public bool PanelButtons { get; set; } = true;
        /// <summary>
        /// Default for the collapsed flag; a saved "col" entry in PanelState wins.
        /// </summary>
        [Display(Name = "Panel starts folded", Description = "Header row only until you expand it.", GroupName = "Panel", Order = 430)]
        public bool PanelStartCollapsed { get; set; }
        /// <summary>
        /// Off removes group headers, and the closed-group set is then ignored, so every family's
        /// rows are listed.
        /// </summary>
        [Display(Name = "Group levels by family", Description = "Core levels / Zones / Flow walls / Session, each group folding on a click on its header.", GroupName = "Panel", Order = 440)]
        public bool PanelGroupLevels { get; set; } = true;
        /// <summary>
        /// Rows are inserted at the top of the Context tab by AddSessionDeltaRows.
        /// </summary>
        [Display(Name = "Session delta rows (what changed since you loaded)", Description = "Two Context rows comparing the current structure against the first snapshot loaded for this symbol today: regime flips, gamma-flip and wall moves, spot drift. The baseline re-arms on a new ET day or a symbol change.", GroupName = "Panel", Order = 450)]
        public bool ShowSessionDelta { get; set; } = true;

        /// <summary>
        /// Semicolon-separated key=value pairs written by SavePanelState. RestorePanelState reads
        /// them once, on the first render.
        /// </summary>
        [Browsable(false)] public string PanelState { get; set; } = "";   // tab/collapsed/hidden + drag offset

        // ---------------- data service ----------------
        // GEXLEVELS_API_BASE, read on every use, points the indicator at another service.
        private static string ApiBase => Environment.GetEnvironmentVariable("GEXLEVELS_API_BASE") ?? "https://levels-service.example";
        /// <summary>
        /// One shared client for every instance. With redirects off, a 3xx response comes back as a
        /// non-success status and is reported like any other HTTP error. The 20-second timeout
        /// surfaces as a TaskCanceledException, which RefreshLevelsSafe reports as a network error.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient(
            new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };

        // ---------------- state ----------------
        private readonly object _lock = new();
        /// <summary>
        /// Replaced as a whole under _lock by the parsers. OnRender takes the reference and
        /// iterates outside the lock, which relies on a published list not being edited afterwards.
        /// </summary>
        private List<Level> _levels = new();
        /// <summary>
        /// Zones and heat bands from the last payload, swapped the same way as _levels.
        /// </summary>
        private List<Zone> _zones = new();
        /// <summary>
        /// 0 means spot is unknown; distance text and the spot in the titles are then omitted.
        /// </summary>
        private decimal _spot;
        /// <summary>
        /// Edges of the IV expected-move band; null when the zone is off or spot or IV is missing.
        /// </summary>
        private decimal? _ivLow, _ivHigh;
        /// <summary>
        /// Null when spot or ATM IV is missing or not positive; the "x EM" suffix is then dropped.
        /// </summary>
        private decimal? _emSigma;          // expected move ONE SIGMA by expiry, price terms
        /// <summary>
        /// Null when the payload has no positive conversion_ratio, which turns off the source-price
        /// tag.
        /// </summary>
        private decimal? _srcRatio;         // spot -> option strike ratio
        /// <summary>
        /// Values captured from the first payload of the ET day for the current symbol.
        /// </summary>
        private decimal? _sdFlip, _sdCw, _sdPw, _sdSpot;  // session-delta baseline
        /// <summary>
        /// "SYMBOL|yyyy-MM-dd" in ET; a different key re-arms the baseline.
        /// </summary>
        private string _sdKey = "";
        /// <summary>
        /// ET clock time ("HH:mm") when the baseline was captured, shown as "Since hh:mm ET".
        /// </summary>
        private string _sdAt = "";
        /// <summary>
        /// Regime string at the baseline; an empty value disables the regime-change chip.
        /// </summary>
        private string _sdRegime = "";
        private string _srcSymbol = "";     // the option symbol behind the converted levels
        /// <summary>
        /// Text drawn above the IV band, e.g. "±1σ 30m · IV 18%".
        /// </summary>
        private string _ivLabel = "";
        /// <summary>
        /// Rows of (label, value, value color) shown in the Context tab; an empty label continues
        /// the row above.
        /// </summary>
        private List<(string, string, Color)> _context = new();
        /// <summary>
        /// Candle-derived Context rows (the overnight inventory), appended after the payload rows
        /// at render time.
        /// </summary>
        private List<(string, string, Color)> _sessionContext = new();
        /// <summary>
        /// Also scanned by StatusToken for the words "reconnecting", "manual" and "locked" to pick
        /// the panel pill.
        /// </summary>
        private string _status = "GEX Levels: enter your license key (or paste a block).";
        /// <summary>
        /// GEX by strike, sorted by ascending strike; feeds the histogram and the Strikes tab.
        /// </summary>
        private List<(decimal strike, decimal gex)> _profile = new();
        /// <summary>
        /// 1 while a refresh task is in flight. Set with Interlocked.Exchange in OnCalculate and
        /// cleared in RefreshLevelsSafe's finally block, so at most one refresh runs at a time.
        /// </summary>
        private int _fetchRunning;
        /// <summary>
        /// MinValue makes the elapsed time huge, so the next freshest-bar calculation fetches
        /// immediately.
        /// </summary>
        private DateTime _lastFetchUtc = DateTime.MinValue;
        /// <summary>
        /// Session levels rebuilt by PublishLive on every calculation; swapped under _lock like
        /// _levels.
        /// </summary>
        private List<Level> _sessionLevels = new();
        /// <summary>
        /// Bearer token for the levels endpoint. Null or empty makes GetWithAuth mint a new one.
        /// </summary>
        private string _sessionToken;
        /// <summary>
        /// At most 12 sweeps from the last payload; the manual block clears them.
        /// </summary>
        private List<Sweep> _sweeps = new();
        /// <summary>
        /// Separate from _lock, so hit tests from the mouse handlers only contend with DrawPanel
        /// publishing a new hit list.
        /// </summary>
        private readonly object _hitLock = new();
        /// <summary>
        /// Rebuilt from scratch on each panel draw. Order matters because FindHit scans from the
        /// end, so later entries win.
        /// </summary>
        private List<HitRect> _hits = new();
        // panel state - persisted through PanelState
        private bool _panelRestored;
        /// <summary>
        /// Values outside the tabs currently shown are reset to Levels by DrawPanel.
        /// </summary>
        private int _panelTab;              // 0 Levels, 1 Context, 2 Strikes
        private bool _panelCollapsed;
        private bool _panelHidden;
        private bool _panelSimple;
        /// <summary>
        /// Lines button state; together with ShowChartLines it decides whether level lines are
        /// drawn.
        /// </summary>
        private bool _panelLinesOff;
        /// <summary>
        /// Zones button state; hides non-core zones, the IV band and zone-family lines at draw
        /// time.
        /// </summary>
        private bool _panelZonesOff;
        /// <summary>
        /// Families whose panel groups are folded; replaced with a new set on each toggle.
        /// </summary>
        private HashSet<string> _panelGroupsClosed = new();
        private int _panelDx, _panelDy;     // drag offset from the chosen corner
        /// <summary>
        /// True between a mouse-down on the title row and the next mouse-up.
        /// </summary>
        private bool _dragging;
        /// <summary>
        /// Set when ProcessMouseDown already handled a press, so the click event that follows it is
        /// consumed without applying the action a second time.
        /// </summary>
        private bool _actedOnDown;
        /// <summary>
        /// Mouse position and panel offset at drag start; the live offset is the start offset plus
        /// the mouse delta.
        /// </summary>
        private int _dragX0, _dragY0, _dragDx0, _dragDy0;
        /// <summary>
        /// Session state after every committed closed bar; never given the live bar directly.
        /// </summary>
        private SessionState _committed = new();
        /// <summary>
        /// Index of the last committed bar; -1 means none, and it resets with _committed when bar 0
        /// is calculated again.
        /// </summary>
        private int _frozenThroughBar = -1;

        // Palette - call-wall green / put-wall red.
        private static readonly Color ColCall = Color.FromArgb(38, 166, 154);       // call wall = green
        private static readonly Color ColHeatPos = Color.FromArgb(115, 240, 176);   // bright green
        private static readonly Color ColHeatNeg = Color.FromArgb(255, 139, 139);   // red for negatives
        private static readonly Color ColCharmPos = Color.FromArgb(120, 214, 224);  // cyan for positive charm
        private static readonly Color ColCharmNeg = Color.FromArgb(230, 169, 74);   // amber for negative charm
        private static readonly Color ColDeltaPos = Color.FromArgb(150, 120, 255);  // violet for positive DEX
        private static readonly Color ColDeltaNeg = Color.FromArgb(255, 110, 110);  // red for negative DEX
        private static readonly Color ColVannaPos = Color.FromArgb(209, 140, 255);  // magenta/violet for positive vanna
        private static readonly Color ColVannaNeg = Color.FromArgb(255, 159, 122);  // orange for negative vanna
        private static readonly Color ColVegaPos = Color.FromArgb(120, 220, 200);   // teal for positive vega
        private static readonly Color ColVegaNeg = Color.FromArgb(255, 150, 170);   // pink/red for negative vega
        private static readonly Color ColPut = Color.FromArgb(239, 83, 80);         // put wall = red
        private static readonly Color ColGamma = Color.FromArgb(246, 180, 95);      // VT / HVL
        private static readonly Color ColFocus = Color.FromArgb(105, 194, 255);
        /// <summary>
        /// FamilyOfLevel compares level colors against this, ColCharm, ColVega and ColHybrid to
        /// file a level as flow, so these values double as family markers.
        /// </summary>
        private static readonly Color ColVanna = Color.FromArgb(176, 133, 245);     // purple
        /// <summary>
        /// Also the charm family marker in FamilyOfLevel.
        /// </summary>
        private static readonly Color ColCharm = Color.FromArgb(224, 169, 74);      // amber
        private static readonly Color ColVega = Color.FromArgb(94, 214, 224);       // cyan
        private static readonly Color ColMuted = Color.FromArgb(149, 152, 161);
        /// <summary>
        /// Zero DEX is dotted and drawn in this color, which is not a flow marker, so it files as
        /// core.
        /// </summary>
        private static readonly Color ColZero = Color.FromArgb(139, 184, 208);      // 0DEX - steel blue
        private static readonly Color ColOvn = Color.FromArgb(217, 165, 102);      // overnight - warm tan
        private static readonly Color ColVwap = Color.FromArgb(224, 114, 182);     // session VWAP - magenta
        private static readonly Color ColPd = Color.FromArgb(141, 193, 99);        // prior day - olive green
        /// <summary>
        /// Gold marker used by FamilyOfLevel to file the hybrid walls under flow.
        /// </summary>
        private static readonly Color ColHybrid = Color.FromArgb(230, 200, 120);   // hybrid walls - gold
        /// <summary>
        /// The model zero-gamma line and its band; the band's "0γ" label files it as core.
        /// </summary>
        private static readonly Color ColZeroGamma = Color.FromArgb(94, 214, 196); // model 0γ - teal

        // panel palette
        private static readonly Color ColIct = Color.FromArgb(255, 140, 90);       // session ranges - orange
        private static readonly Color ColPanelBg = Color.FromArgb(224, 11, 8, 5);  // rgba(11,8,5,.88)
        private static readonly Color ColAccent = Color.FromArgb(224, 199, 154);   // #e0c79a - gold
        private static readonly Color ColChipBg = Color.FromArgb(230, 26, 22, 18); // rgba(26,22,18,.9)
        /// <summary>
        /// Dark ink for text on active (gold-filled) chips and tabs.
        /// </summary>
        private static readonly Color ColChipInk = Color.FromArgb(11, 8, 5);       // pill label on gold
        /// <summary>
        /// Text color for inactive chips and tabs.
        /// </summary>
        private static readonly Color ColPanelText = Color.FromArgb(210, 213, 218);
        /// <summary>
        /// Used for the corridor range, a non-zero session-delta summary and the non-Live,
        /// non-Offline status pills.
        /// </summary>
        private static readonly Color ColWarn = Color.FromArgb(230, 184, 90);      // #e6b85a - corridor values

        // ET = America/New_York with DST through the Windows id; fixed UTC-5 fallback.
        private static readonly TimeZoneInfo EasternTz = ResolveEasternTz();
        /// <summary>
        /// Start of the trading day; Crossed shifts all times so this moment becomes midnight.
        /// </summary>
        private static readonly TimeSpan GlobexOpenT = new(18, 0, 0);    // 18:00 ET - new trading day
        private static readonly TimeSpan RthOpenT = new(9, 30, 0);       // 09:30 ET
        private static readonly TimeSpan RthCloseT = new(16, 0, 0);      // 16:00 ET

        /// <summary>
        /// Serves as the previous time when the live bar is applied and when the next closed bar is
        /// committed; null until the first commit.
        /// </summary>
        private DateTime? _frozenEt;   // ET time of the last committed candle
        /// <summary>
        /// Order in which families appear in the Levels tab.
        /// </summary>
        private static readonly string[] FamilyOrder = { "core", "zones", "flow", "session" };

        /// <summary>
        /// Hides the default data series and subscribes to the Final drawing layout, so the
        /// indicator shows only what OnRender paints.
        /// </summary>
        public GexLevelsIndicator() : base(true)
        {
            DenyToChangePanel = true;
            EnableCustomDrawing = true;
            SubscribeToDrawingEvents(DrawingLayouts.Final);
            DataSeries[0].IsHidden = true;
        }

        /// <summary>
        /// Runs for each bar. Session levels update on every call, while the fetch logic runs only
        /// on the newest bar. It passes, in order, the locked-snapshot wait, the refresh interval
        /// and the in-flight flag before starting a background refresh.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            // Runs before the freshest-bar check so historical bars are committed as the chart
            // loads.
            UpdateSessionSeries(bar);
            if (bar != CurrentBar - 1) return;   // fetch on the freshest bar only
            // The locked wait applies only to a locked, non-extended request whose last parsed
            // payload came from the same key, symbol and basis.
            if (LockedAtOpen && !RequestExtendedLevels && _lockedRequest == RequestIdentity())
            {
                // _lockedRefreshAfter is 0 when the payload gave no usable refresh time, so this
                // comparison then never blocks.
                if (_lockedRefreshAfter > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return;   // locked snapshot: wait for its published refresh time
            }
            var every = Math.Max(3, RefreshMinutes); // never faster than every 3 minutes
            // With RefreshMinutes 5 and the last fetch 4.5 minutes ago this returns; one tick
            // after the 5-minute mark it goes on.
            if ((DateTime.UtcNow - _lastFetchUtc).TotalMinutes < every) return;
            // Exchange returns the old value: 1 means a refresh is already running and this call
            // leaves without touching the flag.
            if (Interlocked.Exchange(ref _fetchRunning, 1) == 1) return;
            _lastFetchUtc = DateTime.UtcNow;  // claim regardless, so a failure retries next interval
            // Runs off the calculation thread; RefreshLevelsSafe publishes results under _lock and
            // triggers a redraw when it finishes.
            Task.Run(RefreshLevelsSafe);
        }

        // Windows time zone id; falls back to a fixed UTC-5 zone (an hour off in summer).
        private static TimeZoneInfo ResolveEasternTz()
        {
            // If the id can't be found, FindSystemTimeZoneById throws and the catch builds the
            // fixed-offset zone.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch { return TimeZoneInfo.CreateCustomTimeZone(
                "ET-fallback", TimeSpan.FromHours(-5), "ET (fallback, no DST)", "ET"); }
        }

        /// <summary>
        /// SpecifyKind marks the candle time as UTC regardless of its Kind, so the code assumes
        /// candle times are UTC.
        /// </summary>
        private static DateTime ToEastern(DateTime barTimeUtc) =>
            TimeZoneInfo.ConvertTimeFromUtc(
                DateTime.SpecifyKind(barTimeUtc, DateTimeKind.Utc), EasternTz);

        // True when the bar steps over the threshold time of day, also across a date change.
        // Times count on the trading day that opens at 18:00 ET, so a weekend or holiday gap
        // (Friday 16:00 to Sunday 18:00) crosses the Globex open but not the idle days' RTH times.
        private static bool Crossed(TimeSpan threshold, DateTime prevEt, DateTime curEt)
        {
            // 1 day − 18:00 = 6 hours, so 18:00 ET maps to midnight and every time is counted
            // within its trading day.
            var shift = TimeSpan.FromDays(1) - GlobexOpenT;   // 18:00 ET becomes midnight
            // The modulo wraps shifted thresholds past midnight. 09:30 becomes 15:30, and 18:00 +
            // 6 h = 24:00 becomes 00:00.
            threshold = TimeSpan.FromTicks((threshold + shift).Ticks % TimeSpan.TicksPerDay);
            prevEt += shift; curEt += shift;
            // For 09:30: previous 09:25 (shifted 15:25) and current 09:31 (15:31) gives true.
            // Across a weekend, Friday 15:55 to Sunday 18:00 shifts to Monday 00:00, which is not
            // past 15:30, so RTH open does not fire, while the Globex threshold 00:00 fires
            // because the shifted date advanced.
            return curEt.TimeOfDay >= threshold &&
                (prevEt.TimeOfDay < threshold || prevEt.Date < curEt.Date);
        }

        // Commits every closed bar once into the carrier, then publishes the live bar on top.
        private void UpdateSessionSeries(int bar)
        {
            // Any exception skips the rest of this bar's session work, leaving the last published
            // session levels in place.
            try
            {
                // Bar 0 is calculated again on a reload, so the carrier, the commit index and the
                // last committed time are cleared to avoid folding bars twice.
                if (bar == 0)   // rebuild from scratch: a reloaded chart passes bar 0 again
                {
                    _committed = new SessionState();
                    _frozenThroughBar = -1;
                    _frozenEt = null;
                }
                // Commits every bar below the current one that is not yet committed. When bar 7
                // arrives after bar 6 was live, bar 6 is committed with its final values before
                // bar 7 is published live.
                while (_frozenThroughBar < bar - 1)
                {
                    CommitClosedBar(_frozenThroughBar + 1);
                    _frozenThroughBar++;
                }
                // The current bar is only merged into a copy, so its changing values never enter
                // _committed.
                PublishLive(bar);
            }
            catch { /* never break the calculation */ }
        }

        /// <summary>
        /// Folds one closed candle into _committed, using the previous committed time to detect
        /// session boundaries.
        /// </summary>
        private void CommitClosedBar(int barIdx)
        {
            var c = GetCandle(barIdx);
            var et = ToEastern(c.Time);
            ApplyBar(_committed, _frozenEt, et, c.Open, c.High, c.Low, c.Close, c.Volume);
            // Updating after ApplyBar keeps the previous time available for the boundary checks of
            // this bar.
            _frozenEt = et;
        }

        // Working copy = committed carrier + the live (unclosed) final bar, merged but
        // never committed - so the next tick re-merges from committed.
        private void PublishLive(int bar)
        {
            // Rebuilds every session level from committed state plus the live bar, then publishes
            // them along with the overnight inventory row.
            var c = GetCandle(bar);
            var et = ToEastern(c.Time);
            // Deep copy, so merging the live bar leaves the committed accumulators untouched.
            var s = _committed.Clone();
            ApplyBar(s, _frozenEt, et, c.Open, c.High, c.Low, c.Close, c.Volume);

            // ------- session families (overnight -> vwap -> PD/RTH -> ORB) -------
            var sessLv = new List<Level>();
            // Skips null and non-positive prices, so an empty accumulator or an unset prior close
            // adds nothing.
            void Add(string label, decimal? p, Color col, bool dotted = false)
            { if (p is > 0m) sessLv.Add(new Level { Label = label, Price = p.Value, Color = col, Dotted = dotted }); }

            if (ShowOvernight)
            {
                // High/Low are only read when the window has merged at least one bar; otherwise
                // they are left at zero and skipped.
                Add("OVN-H", s.Ovn.HasData ? s.Ovn.High : null, ColOvn);
                Add("OVN-L", s.Ovn.HasData ? s.Ovn.Low : null, ColOvn);
                // Prior RTH close is the last close seen inside the most recently finished RTH
                // window.
                Add("PRC", s.PriorRthClose, ColOvn);
            }
            // Requires at least one 18:00 crossing since load and positive accumulated volume,
            // which also prevents division by zero.
            if (ShowSessionVwap && s.VwapArmed && s.VwapSumV > 0m)
            {
                // Volume-weighted mean of typical prices.
                var vwap = s.VwapSumPv / s.VwapSumV;
                // Variance as E[p²] − E[p]². Two bars at typical prices 100 and 102 with volume 1
                // each give sums 2, 202 and 20404, so VWAP 101, variance 10202 − 10201 = 1 and
                // bands at 100 and 102.
                var var = s.VwapSumP2v / s.VwapSumV - vwap * vwap;
                // Rounding can leave a tiny negative variance; it is treated as zero, which puts
                // the bands on the VWAP line.
                var sd = var > 0m ? (decimal)Math.Sqrt((double)var) : 0m;
                Add("VWAP", vwap, ColVwap);
                Add("VWAP+1", vwap + sd, ColVwap, true);
                Add("VWAP-1", vwap - sd, ColVwap, true);
                if (ShowVwap2Sigma)
                {
                    Add("VWAP+2", vwap + 2m * sd, ColVwap, true);
                    Add("VWAP-2", vwap - 2m * sd, ColVwap, true);
                }
                if (ShowVwap3Sigma)
                {
                    Add("VWAP+3", vwap + 3m * sd, ColVwap, true);
                    Add("VWAP-3", vwap - 3m * sd, ColVwap, true);
                }
            }
            if (ShowPdhPdl)
            {
                // Prior day high and low are the range of the last completed RTH window, copied at
                // the 16:00 crossing.
                Add("PDH", s.Pdh, ColPd); Add("PDL", s.Pdl, ColPd);
                // Open of the first bar at or after 09:30 ET of the current RTH session.
                Add("RTH-O", s.RthOpen, ColPd, true);
            }
            if (ShowOpeningRange)
            {
                // Stays on the chart after the opening window ends, until the next 09:30 crossing
                // restarts it.
                Add("OR-H", s.OpenRange.HasData ? s.OpenRange.High : null, ColPd, true);
                Add("OR-L", s.OpenRange.HasData ? s.OpenRange.Low : null, ColPd, true);
            }

            // Overnight inventory row for the Context tab.
            var ovnCtx = new List<(string, string, Color)>();
            // Appears only after an RTH open has computed the percentage from a non-empty
            // overnight window.
            if (ShowOvernight && s.OvnInventoryPct is { } pct)
            {
                // Percentage of overnight bars that closed above the prior RTH close, with an
                // EXTREME tag when it is at least 80 or at most 20.
                var t = pct.ToString("0.#", CultureInfo.InvariantCulture) + "% above"
                        + (s.OvnExtreme ? " · EXTREME" : "");
                // Extreme and at least 80 uses the call color, extreme and at most 20 the put
                // color; otherwise muted.
                Color c2 = s.OvnExtreme ? (pct >= 80 ? ColCall : ColPut) : ColMuted;
                ovnCtx.Add(("OVN inventory", t, c2));
            }

            // Swapped together so a render never sees session levels and session rows from
            // different bars.
            lock (_lock)
            {
                _sessionLevels = sessLv;
                _sessionContext = ovnCtx;
            }
        }

        // Folds one candle into a session carrier. Session boundaries are found by time
        // of day, never by bar count.
        private void ApplyBar(SessionState s, DateTime? prevEt, DateTime et,
            decimal open, decimal high, decimal low, decimal close, decimal volume)
        {
            // The first bar ever folded has no previous time, so no boundary fires and the windows
            // stay inactive until a later crossing opens them.
            if (prevEt is { } pe)
            {
                // At RTH open the overnight window closes, its inventory percentage is finalised,
                // and the RTH and opening-range windows restart.
                if (Crossed(RthOpenT, pe, et))
                {
                    if (s.Ovn.HasData && s.Ovn.Total > 0)
                    {
                        // 300 overnight bars with 250 closing above the prior RTH close give
                        // 83.3%, which is extreme.
                        var pct = 100.0 * s.Ovn.Above / s.Ovn.Total;
                        s.OvnInventoryPct = pct;
                        s.OvnExtreme = pct >= 80.0 || pct <= 20.0;
                    }
                    s.Ovn.Active = false;
                    // A new accumulator discards the previous RTH high and low; PDH/PDL were
                    // already copied at the last 16:00 crossing.
                    s.Rth = new HiLoAcc { Active = true };
                    s.OpenRange = new HiLoAcc { Active = true };
                    s.RthOpen = open;   // open of the first bar at/after 09:30
                }
                // Checked before the bar is merged, so the bar that crosses 16:00 is not part of
                // the RTH range or the pending close.
                if (Crossed(RthCloseT, pe, et))
                {
                    // PendingRthClose is the close of the last bar merged while RTH was active.
                    s.PriorRthClose = s.PendingRthClose;
                    // A window that never merged a bar leaves the previous PDH/PDL in place.
                    if (s.Rth.HasData) { s.Pdh = s.Rth.High; s.Pdl = s.Rth.Low; }
                    s.Rth.Active = false;
                }
                // VWAP sums reset and arming happens here, so the VWAP covers the Globex day from
                // 18:00 ET, including the crossing bar.
                if (Crossed(GlobexOpenT, pe, et))
                {
                    s.VwapSumV = s.VwapSumPv = s.VwapSumP2v = 0m;
                    s.VwapArmed = true;
                    // The overnight window opens at 18:00 and runs until the next 09:30 crossing.
                    s.Ovn = new HiLoAcc { Active = true };
                }
                // With 30 minutes the window closes at 10:00 ET, and the bar that crosses 10:00 is
                // not merged. If one bar jumps from before 09:30 to after the end time, both
                // checks fire on that bar and the opening range stays empty.
                if (Crossed(RthOpenT + TimeSpan.FromMinutes(Math.Max(1, OpeningRangeMinutes)), pe, et))
                {
                    s.OpenRange.Active = false;
                }
            }
            // Total counts every overnight bar; Above counts only bars closing above a known prior
            // RTH close.
            if (s.Ovn.Active)
            {
                s.Ovn.Merge(high, low);
                s.Ovn.Total++;
                if (s.PriorRthClose is { } pc && close > pc) s.Ovn.Above++;
            }
            if (s.Rth.Active)
            {
                s.Rth.Merge(high, low);
                // Overwritten on every RTH bar, so at the 16:00 crossing it holds the last RTH
                // close.
                s.PendingRthClose = close;
            }
            if (s.OpenRange.Active) s.OpenRange.Merge(high, low);
            // VWAP uses the typical price (H+L+C)/3 weighted by bar volume; zero-volume bars
            // change nothing.
            if (s.VwapArmed)
            {
                var tp = (high + low + close) / 3m;
                s.VwapSumV += volume;
                s.VwapSumPv += tp * volume;
                s.VwapSumP2v += tp * tp * volume;
            }
        }

        /// <summary>
        /// Picks one path per run: live fetch when a key is set, the manual block otherwise, or a
        /// prompt. On failure the status is rewritten and the published lists stay as they were.
        /// The finally block clears _fetchRunning and redraws on every path.
        /// </summary>
        private async Task RefreshLevelsSafe()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(LicenseKey)) { await FetchLive(); }
                else if (!string.IsNullOrWhiteSpace(ManualBlock)) { ParseManualBlock(ManualBlock); }
                else SetStatus("GEX Levels: enter your license key (or paste a block).");
            }
            catch (Exception ex)
            {
                // Fail loud AND keep the last good snapshot; name the real cause plainly.
                var m = ex.Message ?? "";
                // Chooses the status text from the exception message, checked in order.
                string friendly;
                // "levels 503 ..." from GetWithAuth lands here. Because this test runs first, a
                // session error whose text contains 503 also reads as a feed outage.
                if (m.Contains("503") || m.Contains("unavailable")) friendly = "data feed down upstream — retrying automatically, your license is fine";
                else if (m.StartsWith("session") || m.Contains("401") || m.Contains("403")) friendly = "license/session issue: " + m;
                else if (ex is HttpRequestException || ex is TaskCanceledException) friendly = "network error — retrying automatically";
                else friendly = m.Length > 0 ? m : ex.GetType().Name;
                // The word "reconnecting" makes StatusToken show the Offline pill until a later
                // parse replaces the status.
                SetStatus("GEX Levels: reconnecting (" + friendly + ") — last map kept.");
            }
            finally { Interlocked.Exchange(ref _fetchRunning, 0); RedrawChart(); }
        }

        // Mints a session only when none is cached; on 401/403 re-mints once and retries.
        private async Task<string> GetWithAuth(string url)
        {
            // MintSession either sets _sessionToken or throws, so the request below only runs with
            // a token in hand.
            if (string.IsNullOrEmpty(_sessionToken))
                await MintSession();                          // throws when no session can be created
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // TryAddWithoutValidation skips header-format checks on the "Bearer <token>" value.
            req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _sessionToken);
            using var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            // 401 and 403 drop the token and trigger exactly one re-mint and retry; a second
            // failure throws.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                _sessionToken = null;                         // expired/replaced - forced re-mint, one retry
                await MintSession();
                using var req2 = new HttpRequestMessage(HttpMethod.Get, url);
                req2.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _sessionToken);
                using var resp2 = await Http.SendAsync(req2);
                body = await resp2.Content.ReadAsStringAsync();
                // Message format "levels <status> <error>", e.g. "levels 403 x" when the body is
                // {"error":"x"}.
                if (!resp2.IsSuccessStatusCode) throw new InvalidOperationException("levels " + (int)resp2.StatusCode + ExtractErrCode(body));
                return body;
            }
            // Other non-success codes throw with the same "levels <status>" format, which
            // RefreshLevelsSafe's text checks rely on.
            if (!resp.IsSuccessStatusCode) throw new InvalidOperationException("levels " + (int)resp.StatusCode + ExtractErrCode(body));
            return body;
        }

        /// <summary>
        /// Returns " " plus the string "error" field of a JSON body, or "" when the body is not
        /// JSON, has no such field or the field is not a string. The parse exception is swallowed
        /// here.
        /// </summary>
        private static string ExtractErrCode(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.TryGetProperty("error", out var en) && en.ValueKind == JsonValueKind.String)
                    return " " + en.GetString();
            }
            catch { }
            return "";
        }

        // An explicit basis choice goes out as a query param; Signed-Flow sends none.
        private string BasisParam() => Basis switch
        {
            GexBasis.SettlementOI => "&basis=settlement_oi",
            GexBasis.EstimatedOI => "&basis=estimated_oi",
            _ => ""
        };

        /// <summary>
        /// Builds the levels URL from the trimmed, upper-cased, escaped symbol (" nq " becomes
        /// "NQ"), then the locked, basis and extended flags, and hands the response body to
        /// ParseLevelsPayload.
        /// </summary>
        private async Task FetchLive()
        {
            // Order of the parameters: symbol, then mode=locked, then the basis parameter, then
            // extended=1.
            var url = ApiBase + "/extension/levels?symbol=" + Uri.EscapeDataString(LevelsSymbol.Trim().ToUpperInvariant())
                + (LockedAtOpen ? "&mode=locked" : "") + BasisParam() + (RequestExtendedLevels ? "&extended=1" : "");
            var json = await GetWithAuth(url);
            ParseLevelsPayload(json);
        }

        /// <summary>
        /// Posts the trimmed license key, a device string built from the machine name and fixed
        /// client fields. On success it stores session_token; otherwise it throws "session: "
        /// followed by the body's error field or the numeric status.
        /// </summary>
        private async Task MintSession()
        {
            var device = "atas-" + Environment.MachineName;
            var payload = JsonSerializer.Serialize(new { license_key = LicenseKey.Trim(), device_fingerprint = device, client = "extension", app = "atas-4.6.4" });
            using var resp = await Http.PostAsync(ApiBase + "/session/create",
                new StringContent(payload, System.Text.Encoding.UTF8, "application/json"));
            // The response body is parsed as JSON before the status is checked, so both success
            // and error bodies must be JSON.
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            if (resp.IsSuccessStatusCode && doc.RootElement.TryGetProperty("session_token", out var t))
            {
                _sessionToken = t.GetString();
                return;
            }
            // Falls back to the numeric status when the body has no "error" field.
            var em = doc.RootElement.TryGetProperty("error", out var ee) ? ee.GetString() : ((int)resp.StatusCode).ToString();
            throw new InvalidOperationException("session: " + em);
        }

        // Decodes display_levels into levels, zones, context rows and the GEX profile.
        private void ParseLevelsPayload(string json)
        {
            // Compact amounts with sign: 2,345,000,000 gives "2.35B", 1,240,000 gives "1.2M", 950
            // gives "950".
            string FmtBig(decimal v)
            {
                var a = Math.Abs(v);
                if (a >= 1000000000m) return (v / 1000000000m).ToString("0.##", CultureInfo.InvariantCulture) + "B";
                if (a >= 1000000m) return (v / 1000000m).ToString("0.#", CultureInfo.InvariantCulture) + "M";
                if (a >= 1000m) return (v / 1000m).ToString("0.#", CultureInfo.InvariantCulture) + "k";
                return v.ToString("0.##", CultureInfo.InvariantCulture);
            }
            // Puts the sign in front of "$" and formats the magnitude with one decimal: −2,500,000
            // gives "-$2.5M", 800 gives "+$800".
            string FmtDrift(decimal v)
            {
                var a = Math.Abs(v);
                var sign = v >= 0m ? "+$" : "-$";
                if (a >= 1000000000m) return sign + (a / 1000000000m).ToString("0.0", CultureInfo.InvariantCulture) + "B";
                if (a >= 1000000m) return sign + (a / 1000000m).ToString("0.0", CultureInfo.InvariantCulture) + "M";
                if (a >= 1000m) return sign + (a / 1000m).ToString("0.0", CultureInfo.InvariantCulture) + "k";
                return sign + a.ToString("0", CultureInfo.InvariantCulture);
            }
            // Contract counts without sign: 12,345 gives "12.3k".
            string FmtVol(decimal v)
            {
                var a = Math.Abs(v);
                if (a >= 1000000m) return (a / 1000000m).ToString("0.0", CultureInfo.InvariantCulture) + "M";
                if (a >= 1000m) return (a / 1000m).ToString("0.0", CultureInfo.InvariantCulture) + "k";
                return a.ToString("0", CultureInfo.InvariantCulture);
            }
            // Reads a number directly, or from an object's "strike" field, and returns null
            // otherwise. Callers pass an object, since TryGetProperty on another JSON kind throws.
            static decimal? Num(JsonElement o, string k)
            {
                if (!o.TryGetProperty(k, out var v)) return null;
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
                if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("strike", out var st)
                    && st.ValueKind == JsonValueKind.Number && st.TryGetDecimal(out var sd)) return sd;
                return null;
            }

            // Parses the whole payload once; every local below reads from this document, which is
            // disposed at the end of the method.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A missing display_levels throws, which RefreshLevelsSafe reports while keeping the
            // previous map.
            if (!root.TryGetProperty("display_levels", out var dl) || dl.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException("no display_levels");

            var list = new List<Level>();
            // Captured by the AddNdx and AddZone closures and filled by later TryGetProperty
            // calls, so those closures are only called after the assignments at the NDX and zones
            // blocks.
            JsonElement ndx = default, zn = default;
            // Same positive-price filter as the session helper; the order of Add calls sets the
            // order of rows within each panel family.
            void Add(string label, decimal? p, Color c, bool dotted = false) { if (p is > 0m) list.Add(new Level { Label = label, Price = p.Value, Color = c, Dotted = dotted }); }
            // NDX levels are marked dashed, which FamilyOfLevel treats as core.
            void AddNdx(string label, string key, Color c) { var p = Num(ndx, key); if (p is > 0m) list.Add(new Level { Label = label, Price = p.Value, Color = c, Dashed = true }); }

            // Also used for the OI walls, extenders, corridor fallback, regime tint and Context
            // rows; missing spot disables the spot-relative parts.
            var spot = Num(dl, "spot");
            Add("CW", Num(dl, "call_wall"), ColCall);
            Add("PW", Num(dl, "put_wall"), ColPut);

            decimal? zg = null, zgLow = null, zgHigh = null;
            string zgConf = "";
            // zero_gamma is optional; its price, confidence text and band edges feed the model
            // line, the GF override and the 0γ band.
            if (dl.TryGetProperty("zero_gamma", out var zgEl) && zgEl.ValueKind == JsonValueKind.Object)
            {
                zg = Num(zgEl, "price");
                if (zgEl.TryGetProperty("confidence", out var conf) && conf.ValueKind == JsonValueKind.String) zgConf = conf.GetString() ?? "";
                if (zgEl.TryGetProperty("band", out var band) && band.ValueKind == JsonValueKind.Object) { zgLow = Num(band, "lower"); zgHigh = Num(band, "upper"); }
            }
            // The model GF replaces the provider field only when the model price exists.
            bool modelGf = UseModelGammaFlip && zg.HasValue;
            Add(modelGf ? "GF (model)" : "GF", modelGf ? zg : Num(dl, "gamma_flip"), ColGamma);
            // The confidence string, when present, is appended in parentheses to the label.
            if (ShowZeroGamma && zg.HasValue) Add("0γ model" + (zgConf.Length > 0 ? " (" + zgConf + ")" : ""), zg, ColZeroGamma, true);
            if (ShowVtMp) { Add("VT/HVL", Num(dl, "vol_trigger"), ColGamma, true); if (ShowMaxPain) Add("MP", Num(dl, "max_pain"), ColFocus, true); }
            if (ShowOi)
            {
                var callOi = Num(dl, "call_oi_wall");
                var putOi = Num(dl, "put_oi_wall");
                if (spot.HasValue)
                {
                    // OI walls more than 5% away from spot are dropped
                    if (callOi.HasValue && Math.Abs(callOi.Value - spot.Value) > spot.Value * 0.05m) callOi = null;
                    if (putOi.HasValue && Math.Abs(putOi.Value - spot.Value) > spot.Value * 0.05m) putOi = null;
                }
                Add("Call OI", callOi, ColCall, true);
                Add("Put OI", putOi, ColPut, true);
            }
            // Focus levels sit under the root object, not display_levels.
            if (ShowFocus && root.TryGetProperty("points_of_interest", out var poi) && poi.ValueKind == JsonValueKind.Object)
            {
                int n = 1;
                foreach (var key in new[] { "focus_1", "focus_2", "focus_3" })
                {
                    if (poi.TryGetProperty(key, out var fe) && fe.ValueKind == JsonValueKind.Object)
                        Add("F" + n, Num(fe, "value"), ColFocus);
                    // n advances even for missing keys, so labels keep their slot: a missing
                    // focus_2 leaves F1 and F3.
                    n++;
                }
            }
            if (ShowVannaCharm && dl.TryGetProperty("vanna_charm_flips", out var vcf) && vcf.ValueKind == JsonValueKind.Object)
            {
                Add("VF", Num(vcf, "vanna_flip"), ColVanna, true);
                Add("CF", Num(vcf, "charm_flip"), ColCharm, true);
            }
            if (ShowIvWalls && dl.TryGetProperty("iv_walls", out var ivw) && ivw.ValueKind == JsonValueKind.Object)
            {
                if (ivw.TryGetProperty("call", out var ivc) && ivc.ValueKind == JsonValueKind.Object) Add("IV-C", Num(ivc, "strike"), ColVega, true);
                if (ivw.TryGetProperty("put", out var ivp) && ivp.ValueKind == JsonValueKind.Object) Add("IV-P", Num(ivp, "strike"), ColVega, true);
            }
            if (ShowVega && dl.TryGetProperty("vega_walls", out var vw) && vw.ValueKind == JsonValueKind.Array)
            {
                int n = 1;
                foreach (var w in vw.EnumerateArray())
                {
                    // Stops after four walls whatever the array length.
                    if (n > 4) break;
                    Add("VW" + n, Num(w, "strike"), ColVega, true);
                    n++;
                }
            }
            if (ShowZeroDex) Add("0DEX", Num(dl, "zero_dex"), ColZero, true);
            if (ShowVannaWalls && dl.TryGetProperty("vanna_walls", out var va) && va.ValueKind == JsonValueKind.Array)
            {
                int n = 1;
                foreach (var w in va.EnumerateArray())
                {
                    if (n > 4) break;
                    Add("VA" + n, Num(w, "strike"), ColVanna, true);
                    n++;
                }
            }
            // Wall extenders: the strongest strikes beyond each wall, at least 1% of that side's max.
            if (ExtendersPerSide > 0 && dl.TryGetProperty("gex_profile", out var gp) && gp.ValueKind == JsonValueKind.Array)
            {
                // Wall extenders need the provider's walls as boundaries; a missing wall skips
                // that side.
                var cw = Num(dl, "call_wall");
                var pw = Num(dl, "put_wall");
                var mags = new List<(decimal strike, decimal mag)>();
                foreach (var row in gp.EnumerateArray())
                {
                    var s = Num(row, "strike");
                    var g = Num(row, "gex");
                    // Extenders rank by |GEX|, so large negative and positive strikes compete
                    // equally.
                    if (s.HasValue && g.HasValue) mags.Add((s.Value, Math.Abs(g.Value)));
                }
                // Side 0 looks below the put wall, side 1 above the call wall.
                for (int side = 0; side < 2; side++)
                {
                    bool low = side == 0;
                    decimal? bound = low ? pw : cw;
                    if (!bound.HasValue) continue;
                    decimal sideMax = 0m;
                    foreach (var m in mags)
                    {
                        // sideMax only counts strikes on the same side of spot; without spot every
                        // strike counts.
                        if (spot.HasValue && (low ? m.strike >= spot.Value : m.strike <= spot.Value)) continue;
                        if (m.mag > sideMax) sideMax = m.mag;
                    }
                    if (sideMax <= 0m) continue;
                    // Example: spot 100, PW 95, below-spot magnitudes 95:50, 90:30, 85:0.2, 80:10.
                    // sideMax is 50, the cutoff 0.5. Below 95 that keeps 90 and 80 and drops 85,
                    // and two picks give 90 and 80.
                    var picks = mags.Where(r => r.mag >= sideMax * 0.01m && (low ? r.strike < bound.Value : r.strike > bound.Value))
                                    .OrderByDescending(r => r.mag).Take(ExtendersPerSide).ToList();
                    // Re-sorted outward from the wall, so PW-1 is nearest the put wall (90 in the
                    // example) and PW-2 further away (80).
                    var ordered = low ? picks.OrderByDescending(r => r.strike).ToList() : picks.OrderBy(r => r.strike).ToList();
                    for (int i = 0; i < ordered.Count; i++)
                        Add((low ? "PW-" : "CW+") + (i + 1), ordered[i].strike, low ? ColPut : ColCall, true);
                }
            }
            if (ShowHybrid && dl.TryGetProperty("hybrid_walls", out var hw) && hw.ValueKind == JsonValueKind.Object)
            {
                Add("H-CW", Num(hw, "call_wall"), ColHybrid, true);
                Add("H-PW", Num(hw, "put_wall"), ColHybrid, true);
                Add("H-VT", Num(hw, "vol_trigger"), ColHybrid, true);
            }
            if (ShowDvz)
            {
                JsonElement vz = default; bool hasVz = false;
                // A root-level vol_zones wins over one inside display_levels.
                if (root.TryGetProperty("vol_zones", out var vz1) && vz1.ValueKind == JsonValueKind.Object) { vz = vz1; hasVz = true; }
                else if (dl.TryGetProperty("vol_zones", out var vz2) && vz2.ValueKind == JsonValueKind.Object) { vz = vz2; hasVz = true; }
                if (hasVz)
                {
                    var anchor = Num(vz, "anchor");
                    var em = Num(vz, "em_1sigma");
                    // A missing premium defaults to 0.25.
                    var premium = Num(vz, "premium") ?? 0.25m;
                    if (anchor.HasValue && em is > 0m)
                    {
                        // Anchor 20000, em 200 and premium 0.25 give step 50, so lines at ±25, ±50
                        // and ±100 around 20000.
                        decimal step = premium * em.Value;
                        Add("DVZ AVG", anchor, ColGamma);
                        // Draws DVZ 0.5, DVZ 1 and DVZ 2 above and below the anchor.
                        foreach (var mult in new[] { 0.5m, 1m, 2m })
                        {
                            var name = mult == 0.5m ? "DVZ 0.5" : mult == 1m ? "DVZ 1" : "DVZ 2";
                            Add(name + "+", anchor.Value + mult * step, ColGamma, true);
                            Add(name + "-", anchor.Value - mult * step, ColGamma, true);
                        }
                    }
                }
            }
            // The out parameter fills the ndx captured by AddNdx just before it is used.
            if (ShowNdx && dl.TryGetProperty("ndx_levels", out ndx) && ndx.ValueKind == JsonValueKind.Object)
            {
                AddNdx("CW-NDX", "call_wall", ColCall);
                AddNdx("PW-NDX", "put_wall", ColPut);
                AddNdx("GF-NDX", "gamma_flip", ColGamma);
                AddNdx("VT-NDX", "vol_trigger", ColGamma);
                AddNdx("MP-NDX", "max_pain", ColFocus);
            }

            var zones = new List<Zone>();
            // Each zone needs both edges with high strictly above low.
            void AddZone(string key, string label, Color c)
            {
                if (!zn.TryGetProperty(key, out var z) || z.ValueKind != JsonValueKind.Object) return;
                var lo = Num(z, "low");
                var hi = Num(z, "high");
                if (lo.HasValue && hi.HasValue && hi.Value > lo.Value) zones.Add(new Zone { Label = label, Low = lo.Value, High = hi.Value, Color = c });
            }
            // The band is drawn only with a positive width.
            if (ShowZeroGamma && zgLow.HasValue && zgHigh.HasValue && zgHigh.Value > zgLow.Value)
                zones.Add(new Zone { Label = "0γ", Low = zgLow.Value, High = zgHigh.Value, Color = ColZeroGamma });
            if (ShowCharmZones)
            {
                JsonElement cz = default; bool hasCz = false;
                // A non-empty display_levels array wins; otherwise the root array is used even if
                // it is empty.
                if (dl.TryGetProperty("charm_zones", out var cz1) && cz1.ValueKind == JsonValueKind.Array && cz1.GetArrayLength() > 0) { cz = cz1; hasCz = true; }
                else if (root.TryGetProperty("charm_zones", out var cz2) && cz2.ValueKind == JsonValueKind.Array) { cz = cz2; hasCz = true; }
                if (hasCz)
                {
                    int n = 0;
                    foreach (var z in cz.EnumerateArray())
                    {
                        if (n >= 3) break;
                        // Accepts either strike_low/strike_high or low/high field names.
                        var lo = Num(z, "strike_low") ?? Num(z, "low");
                        var hi = Num(z, "strike_high") ?? Num(z, "high");
                        if (lo.HasValue && hi.HasValue && hi.Value > lo.Value)
                        {
                            zones.Add(new Zone { Label = "CH", Low = lo.Value, High = hi.Value, Color = ColCharm });
                            // Only valid bands count toward the limit of three.
                            n++;
                        }
                    }
                }
            }
            if (ShowUnstableBand)
            {
                decimal? uLow = null, uHigh = null;
                JsonElement uc = default; bool hasUc = false;
                if (root.TryGetProperty("unstable_corridor", out var uc1) && uc1.ValueKind == JsonValueKind.Object) { uc = uc1; hasUc = true; }
                else if (dl.TryGetProperty("unstable_corridor", out var uc2) && uc2.ValueKind == JsonValueKind.Object) { uc = uc2; hasUc = true; }
                // The payload corridor is used only when its "active" field is literally true.
                if (hasUc && uc.TryGetProperty("active", out var act) && act.ValueKind == JsonValueKind.True)
                {
                    uLow = Num(uc, "low");
                    uHigh = Num(uc, "high");
                }
                if (!uLow.HasValue || !uHigh.HasValue)
                {
                    // VT and GF within 0.35% of spot: the boundary is a corridor
                    var vt = Num(dl, "vol_trigger");
                    // Fallback: spot 20000 allows 70 points, so VT 19980 and GF 20030 (50 apart)
                    // become a 19980-20030 corridor.
                    var gf = Num(dl, "gamma_flip");
                    if (vt.HasValue && gf.HasValue && spot is > 0m && Math.Abs(vt.Value - gf.Value) <= spot.Value * 0.0035m)
                    {
                        uLow = Math.Min(vt.Value, gf.Value);
                        uHigh = Math.Max(vt.Value, gf.Value);
                    }
                }
                // Equal VT and GF produce zero width and no band.
                if (uLow.HasValue && uHigh.HasValue && uHigh.Value > uLow.Value)
                    zones.Add(new Zone { Label = "UNSTABLE", Low = uLow.Value, High = uHigh.Value, Color = ColGamma, Alpha = 34 });
            }
            if (ShowRegimeTint)
            {
                var gf = Num(dl, "gamma_flip");
                if (gf.HasValue && spot is > 0m)
                {
                    // Spot 20000 gives 400-point tints on each side of the flip.
                    decimal w = spot.Value * 0.02m;
                    zones.Add(new Zone { Label = "", Low = gf.Value, High = gf.Value + w, Color = ColCall, Alpha = 12 });
                    zones.Add(new Zone { Label = "", Low = gf.Value - w, High = gf.Value, Color = ColPut, Alpha = 12 });
                }
            }
            if (ShowIct && root.TryGetProperty("ict_sessions", out var ict) && ict.ValueKind == JsonValueKind.Object)
            {
                // Each session range needs both edges and a positive width; the loop order sets
                // the band order.
                foreach (var (key, tag) in new[] { ("asia", "ASIA"), ("london", "LONDON"), ("ny_am", "NY AM") })
                {
                    if (ict.TryGetProperty(key, out var se) && se.ValueKind == JsonValueKind.Object)
                    {
                        var lo = Num(se, "low");
                        var hi = Num(se, "high");
                        if (lo.HasValue && hi.HasValue && hi.Value > lo.Value)
                            zones.Add(new Zone { Label = tag, Low = lo.Value, High = hi.Value, Color = ColIct, Alpha = 20 });
                    }
                }
                // The midnight open is a dotted line in the ICT color, which FamilyOfLevel moves
                // into the session family.
                Add("00:00", Num(ict, "midnight_open"), ColIct, true);
            }
            // Assigns zn, which the AddZone calls right below read.
            if (ShowZones && root.TryGetProperty("zones", out zn) && zn.ValueKind == JsonValueKind.Object)
            {
                AddZone("upside_cluster", "UP", ColCall);
                AddZone("downside_cluster", "DOWN", ColPut);
                AddZone("battle_zone", "BZ", ColMuted);
            }
            if (ShowGexHeatmap)
            {
                // Looks for gex_topo at the root first, then under display_levels, and requires
                // its rows array.
                if (((root.TryGetProperty("gex_topo", out var topo) && topo.ValueKind == JsonValueKind.Object)
                     || (dl.TryGetProperty("gex_topo", out topo) && topo.ValueKind == JsonValueKind.Object))
                    && topo.TryGetProperty("rows", out var topoRows) && topoRows.ValueKind == JsonValueKind.Array)
                {
                    var items = new List<KeyValuePair<decimal, decimal>>();
                    foreach (var row in topoRows.EnumerateArray())
                    {
                        var strike = Num(row, "strike");
                        if (strike.HasValue && row.TryGetProperty("cells", out var cells) && cells.ValueKind == JsonValueKind.Array)
                        {
                            decimal sum = 0m;
                            foreach (var cell in cells.EnumerateArray())
                                if (cell.ValueKind == JsonValueKind.Number && cell.TryGetDouble(out var d)) sum += (decimal)d;
                            items.Add(new KeyValuePair<decimal, decimal>(strike.Value, sum));
                        }
                    }
                    // The shared band builder needs at least three strikes; fewer draw nothing.
                    AddHeatZones(zones, items, ColHeatPos, ColHeatNeg);
                }
            }
            if (ShowCharmMap)
            {
                // Here display_levels wins over the root object, the reverse of the topo lookup.
                if ((dl.TryGetProperty("charm_by_strike", out var cbs) && cbs.ValueKind == JsonValueKind.Array)
                    || (root.TryGetProperty("charm_by_strike", out cbs) && cbs.ValueKind == JsonValueKind.Array))
                {
                    var items = new List<KeyValuePair<decimal, decimal>>();
                    foreach (var row in cbs.EnumerateArray())
                    {
                        var strike = Num(row, "strike");
                        var charm = Num(row, "charm");
                        if (strike.HasValue && charm.HasValue) items.Add(new KeyValuePair<decimal, decimal>(strike.Value, charm.Value));
                    }
                    AddHeatZones(zones, items, ColCharmPos, ColCharmNeg);
                }
            }
            // Delta, vanna and vega bands share one reader of the strike_greeks parallel arrays.
            if (ShowDeltaMap) AddGreekBands(zones, dl, root, "delta", ColDeltaPos, ColDeltaNeg);
            if (ShowVannaMap) AddGreekBands(zones, dl, root, "vanna", ColVannaPos, ColVannaNeg);
            if (ShowVegaMap) AddGreekBands(zones, dl, root, "vega", ColVegaPos, ColVegaNeg);

            // ---------------- Context rows ----------------
            var ctx = new List<(string, string, Color)>();
            // A root-level regime string wins over the one in display_levels.
            string regime = root.TryGetProperty("regime", out var rg1) && rg1.ValueKind == JsonValueKind.String ? rg1.GetString()
                : dl.TryGetProperty("regime", out var rg2) && rg2.ValueKind == JsonValueKind.String ? rg2.GetString() : null;
            var totalGex = Num(dl, "total_gex");
            // Colored by substring: "Positive" gives the call color, "Negative" the put color,
            // anything else muted.
            if (regime != null)
                ctx.Add(("Regime", regime, regime.IndexOf("Positive", StringComparison.OrdinalIgnoreCase) >= 0 ? ColCall
                    : regime.IndexOf("Negative", StringComparison.OrdinalIgnoreCase) >= 0 ? ColPut : ColMuted));
            if (totalGex.HasValue)
                ctx.Add(("Net GEX", (totalGex.Value >= 0m ? "+" : "") + FmtBig(totalGex.Value), totalGex.Value >= 0m ? ColCall : ColPut));
            var flip = Num(dl, "gamma_flip");
            // Spot 20100 with flip 20000 shows "+100.00" in the call color.
            if (spot.HasValue && flip.HasValue)
            {
                var d = spot.Value - flip.Value;
                ctx.Add(("Spot vs Flip", (d >= 0m ? "+" : "") + d.ToString("N2", CultureInfo.InvariantCulture), d >= 0m ? ColCall : ColPut));
            }
            var atmIv = Num(dl, "atm_iv");
            if (atmIv.HasValue) ctx.Add(("ATM IV", atmIv.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%", ColMuted));
            // Only produces a row when mode is a non-empty string; unknown modes show as Full and
            // unknown presets as Balanced.
            if (dl.TryGetProperty("account_map", out var amap) && amap.ValueKind == JsonValueKind.Object)
            {
                string mode = amap.TryGetProperty("mode", out var me) && me.ValueKind == JsonValueKind.String ? me.GetString() ?? "" : "";
                string preset = amap.TryGetProperty("focus_preset", out var fpr) && fpr.ValueKind == JsonValueKind.String ? fpr.GetString() ?? "balanced" : "balanced";
                var focusCount = Num(amap, "focus_count");
                if (mode.Length > 0)
                {
                    var modeT = mode == "gex_only" ? "GEX only" : mode == "minimal" ? "Minimal" : mode == "custom" ? "Custom" : "Full";
                    var presetT = preset == "gex_only" ? "GEX only" : preset == "oi" ? "OI" : preset == "flow" ? "Flow" : preset == "custom" ? "Custom" : "Balanced";
                    ctx.Add(("Your map", modeT + " · Focus: " + presetT + (focusCount.HasValue ? " (" + (int)focusCount.Value + ")" : ""), ColMuted));
                }
            }
            if (dl.TryGetProperty("own_model", out var omod) && omod.ValueKind == JsonValueKind.Object)
            {
                var bits = new List<string>();
                var pin = Num(omod, "pinning_score");
                // Rounded to a whole number out of 100.
                if (pin.HasValue) bits.Add("pin " + (int)Math.Round(pin.Value) + "/100");
                var hedge = Num(omod, "hedge_1pct_shares");
                if (hedge.HasValue)
                {
                    string dir = omod.TryGetProperty("hedge_direction", out var hd) && hd.ValueKind == JsonValueKind.String ? hd.GetString() ?? "" : "";
                    string dirT = dir == "dampening" ? " (dampening)" : dir == "pro_cyclical" ? " (pro-cyclical)" : "";
                    // Shown in thousands of shares per 1% move: −1,234,000 gives "hedge -1234k
                    // sh/1%".
                    bits.Add("hedge " + (hedge.Value < 0m ? "-" : "") + (int)Math.Round(Math.Abs(hedge.Value) / 1000m) + "k sh/1%" + dirT);
                }
                string flipSide = omod.TryGetProperty("flip_side", out var fsd) && fsd.ValueKind == JsonValueKind.String ? fsd.GetString() ?? "" : "";
                // Other flip_side values add nothing.
                if (flipSide == "above" || flipSide == "below") bits.Add("spot " + flipSide + " flip");
                // The row appears only when at least one part was found.
                if (bits.Count > 0) ctx.Add(("Own model", string.Join(" · ", bits), ColMuted));
            }
            if (dl.TryGetProperty("session_metrics", out var sm) && sm.ValueKind == JsonValueKind.Object)
            {
                var hp = Num(sm, "hedging_pressure");
                if (hp.HasValue) ctx.Add(("Hedging pressure", hp.Value.ToString("0.#", CultureInfo.InvariantCulture), ColMuted));
                var g30 = Num(sm, "gex_change_30m");
                if (g30.HasValue) ctx.Add(("GEX 30m", (g30.Value >= 0m ? "+" : "") + FmtBig(g30.Value), g30.Value >= 0m ? ColCall : ColPut));
            }
            // Both rows need order_flow.flow to be an object; they do not depend on ShowOrderFlow.
            if (dl.TryGetProperty("order_flow", out var ofl) && ofl.ValueKind == JsonValueKind.Object
                && ofl.TryGetProperty("flow", out var flow) && flow.ValueKind == JsonValueKind.Object)
            {
                var netPrem = Num(flow, "net_premium");
                if (netPrem.HasValue) ctx.Add(("Net premium", (netPrem.Value >= 0m ? "+" : "") + FmtBig(netPrem.Value), netPrem.Value >= 0m ? ColCall : ColPut));
                var pcr = Num(flow, "put_call_prem_ratio");
                if (pcr.HasValue) ctx.Add(("P/C prem", pcr.Value.ToString("0.##", CultureInfo.InvariantCulture), ColMuted));
            }
            if (ShowNetDrift)
            {
                JsonElement nd = default; bool hasNd = false;
                // display_levels wins over the root object.
                if (dl.TryGetProperty("net_drift", out var nd1) && nd1.ValueKind == JsonValueKind.Object) { nd = nd1; hasNd = true; }
                else if (root.TryGetProperty("net_drift", out var nd2) && nd2.ValueKind == JsonValueKind.Object) { nd = nd2; hasNd = true; }
                if (hasNd)
                {
                    var net = Num(nd, "net_cum");
                    if (net.HasValue)
                    {
                        var calls = Num(nd, "call_cum");
                        var puts = Num(nd, "put_cum");
                        var vol = Num(nd, "total_vol");
                        ctx.Add(("Net premium drift", FmtDrift(net.Value), net.Value >= 0m ? ColCall : ColPut));
                        var detail = "calls " + (calls.HasValue ? FmtDrift(calls.Value) : "n/a") + "  puts " + (puts.HasValue ? FmtDrift(puts.Value) : "n/a");
                        if (vol is > 0m) detail += "  · " + FmtVol(vol.Value) + " contracts";
                        // The empty label makes the panel draw this as a continuation of the drift
                        // row.
                        ctx.Add(("", detail, ColMuted));
                    }
                }
            }
            // Everything here needs extended_levels at the root, which the extended request asks
            // for.
            if (ShowForecast || ShowForecastBand || ShowHedgeZone)
            {
                bool hasExt = root.TryGetProperty("extended_levels", out var ext) && ext.ValueKind == JsonValueKind.Object;
                JsonElement density = default; bool hasDensity = false;
                if (hasExt && ext.TryGetProperty("implied_density", out var idEl) && idEl.ValueKind == JsonValueKind.Object) { density = idEl; hasDensity = true; }
                // The density block is skipped unless its "available" flag is literally true.
                if (hasDensity && density.TryGetProperty("available", out var avail) && avail.ValueKind == JsonValueKind.True)
                {
                    if (ShowForecast && density.TryGetProperty("levels", out var dlv) && dlv.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var fl in dlv.EnumerateArray())
                        {
                            var price = Num(fl, "price");
                            var touch = Num(fl, "p_touch_pct");
                            // Matches by exact price equality against every level added so far,
                            // e.g. "CW · P(touch) 42%". Session levels are built elsewhere and
                            // never receive this suffix.
                            if (price.HasValue && touch.HasValue)
                                for (int i = 0; i < list.Count; i++)
                                    if (list[i].Price == price.Value) list[i].Label += " · P(touch) " + decimal.Round(touch.Value) + "%";
                        }
                    }
                    if (ShowForecastBand && density.TryGetProperty("stats", out var stats) && stats.ValueKind == JsonValueKind.Object)
                    {
                        var p16 = Num(stats, "p16");
                        var p84 = Num(stats, "p84");
                        if (p16.HasValue && p84.HasValue && p84.Value > p16.Value)
                            zones.Add(new Zone { Label = "FC", Low = p16.Value, High = p84.Value, Color = ColGamma });
                    }
                }
                JsonElement hf = default; bool hasHf = false;
                if (hasExt && ext.TryGetProperty("hedge_flow", out var hfEl) && hfEl.ValueKind == JsonValueKind.Object) { hf = hfEl; hasHf = true; }
                // hfOn gates both the hedge band and the Forecast text on the flag being literally
                // true.
                bool hfOn = hasHf && hf.TryGetProperty("available", out var hfAvail) && hfAvail.ValueKind == JsonValueKind.True;
                if (ShowHedgeZone && hfOn && hf.TryGetProperty("pressure_zone", out var pz) && pz.ValueKind == JsonValueKind.Object)
                {
                    var lo = Num(pz, "lower");
                    var hi = Num(pz, "upper");
                    if (lo.HasValue && hi.HasValue && hi.Value > lo.Value)
                        zones.Add(new Zone { Label = "HEDGE", Low = lo.Value, High = hi.Value, Color = ColVanna, Alpha = 30 });
                }
                if (ShowForecast && hfOn)
                {
                    // Joins the charm, vanna and pressure parts with " · " into one row under a
                    // "Forecast" header.
                    string fc = "";
                    if (hf.TryGetProperty("charm", out var ch) && ch.ValueKind == JsonValueKind.Object)
                    {
                        var usd = Num(ch, "hedge_usd");
                        string dir = ch.TryGetProperty("direction", out var cd) ? cd.GetString() : null;
                        if (usd.HasValue && dir != null) fc += "Charm " + dir + " " + FmtDrift(usd.Value) + " into close";
                    }
                    if (hf.TryGetProperty("vanna", out var vn) && vn.ValueKind == JsonValueKind.Object)
                    {
                        var usd = Num(vn, "hedge_usd_per_volpt");
                        string dir = vn.TryGetProperty("direction", out var vd) ? vd.GetString() : null;
                        if (usd.HasValue && dir != null) fc += (fc.Length > 0 ? "  · " : "") + "Vanna " + dir + " " + FmtDrift(usd.Value) + "/IVpt";
                    }
                    if (hf.TryGetProperty("pressure_zone", out var pz2) && pz2.ValueKind == JsonValueKind.Object)
                    {
                        var lo = Num(pz2, "lower");
                        var hi = Num(pz2, "upper");
                        if (lo.HasValue && hi.HasValue) fc += (fc.Length > 0 ? "  · " : "") + "Pressure " + lo.Value.ToString() + "-" + hi.Value.ToString();
                    }
                    // Rows are added only when at least one part was present.
                    if (fc.Length > 0)
                    {
                        ctx.Add(("Forecast", "", ColGamma));
                        ctx.Add(("", fc, ColMuted));
                    }
                }
            }

            // Read independently of the extender pass; sorted by strike for the histogram and the
            // Strikes tab.
            var profile = new List<(decimal strike, decimal gex)>();
            if (dl.TryGetProperty("gex_profile", out var gprof) && gprof.ValueKind == JsonValueKind.Array)
            {
                foreach (var row in gprof.EnumerateArray())
                {
                    var s = Num(row, "strike");
                    var g = Num(row, "gex");
                    if (s.HasValue && g.HasValue) profile.Add((s.Value, g.Value));
                }
                profile.Sort((x, y) => x.strike.CompareTo(y.strike));
            }
            // Order-flow rows go at the end of the Context list.
            AddOrderFlowRows(dl, ctx);
            var deltaRows = new List<(string, string, Color)>();
            // Session-delta rows are built separately and placed first in the Context tab.
            AddSessionDeltaRows(dl, root, deltaRows);
            // InsertRange at 0 puts them ahead of the Regime row.
            if (deltaRows.Count > 0) ctx.InsertRange(0, deltaRows);
            var emSigma = ComputeEmSigma(dl);
            // Results are out parameters so they can be published with everything else under the
            // lock below.
            ReadSourceScale(dl, root, out var srcRatio, out var srcSymbol);
            var sweeps = ParseSweeps(dl);
            // The IV band uses the same ATM IV as the Context row.
            ComputeIvZone(spot, Num(dl, "atm_iv"), out var ivLow, out var ivHigh, out var ivLabel);

            // Exposure at the level's strike appended to its label.
            if (AxisExposure > 0 && dl.TryGetProperty("label_exposures", out var lx)
                && lx.TryGetProperty("strikes", out var lxs) && lxs.ValueKind == JsonValueKind.Array)
            {
                // For each level, the first strike in label_exposures.strikes within 0.000001 of
                // its price gets its GEX and/or DEX appended. Values of at least one billion use
                // "B" with one decimal; smaller ones use "M" with two decimals, e.g. 250,000 shows
                // "0.25M".
                foreach (var lv in list)
                {
                    for (int i = 0; i < lxs.GetArrayLength(); i++)
                    {
                        if (!lxs[i].TryGetDecimal(out var ls) || Math.Abs(ls - lv.Price) > 0.000001m) continue;
                        foreach (var greek in new[] { "gamma", "delta" })
                        {
                            // AxisExposure 2 skips gamma and 1 skips delta, so 3 appends both.
                            if (greek == "gamma" && AxisExposure == 2) continue;
                            if (greek == "delta" && AxisExposure == 1) continue;
                            if (lx.TryGetProperty(greek, out var ga) && ga.ValueKind == JsonValueKind.Array && i < ga.GetArrayLength()
                                && ga[i].ValueKind == JsonValueKind.Number && ga[i].TryGetDecimal(out var gv))
                                lv.Label += " · " + (greek == "gamma" ? "GEX " : "DEX ")
                                    + (Math.Abs(gv) >= 1000000000m
                                        ? (gv / 1000000000m).ToString("0.0", CultureInfo.InvariantCulture) + "B"
                                        : (gv / 1000000m).ToString("0.00", CultureInfo.InvariantCulture) + "M");
                        }
                        // Only the first matching strike is used for each level.
                        break;
                    }
                }
            }

            // A locked snapshot is not re-requested before its refresh time (at most 3 days out).
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Refresh time in unix seconds; missing counts as 0, which fails the "after now" test
            // below.
            decimal refreshAfter = Num(root, "locked_refresh_after_unix") ?? 0m;
            // Accepted only when locked_captured_at is a non-empty string and the time lies after
            // now and at most 259200 seconds (3 days) ahead; otherwise the wait is cleared to 0.
            _lockedRefreshAfter = root.TryGetProperty("locked_captured_at", out var lca) && lca.ValueKind == JsonValueKind.String
                && !string.IsNullOrEmpty(lca.GetString()) && refreshAfter > now && refreshAfter <= now + 259200L
                ? (double)refreshAfter : 0d;
            // Recorded on every successful parse, including the AxisExposure re-parse, so both the
            // locked gate and that re-parse see the identity the payload belongs to.
            _lockedRequest = RequestIdentity();
            _lastLevelsPayload = json;
            // Every derived value is swapped in one lock, so a render never mixes two payloads.
            lock (_lock)
            {
                _levels = list;
                _zones = zones;
                _spot = spot ?? 0m;
                _context = ctx;
                _profile = profile;
                _ivLow = ivLow;
                _ivHigh = ivHigh;
                _ivLabel = ivLabel;
                _emSigma = emSigma;
                _srcRatio = srcRatio;
                _srcSymbol = srcSymbol;
                _sweeps = sweeps;
            }
            // The word "locked" in this tag makes StatusToken show the Locked pill.
            string lockedTag = root.TryGetProperty("locked_session", out var lse) && lse.ValueKind == JsonValueKind.String
                ? " (locked " + lse.GetString() + ")" : "";
            // Uses local clock time, unlike the ET times elsewhere.
            SetStatus("GEX Levels: " + list.Count + " levels" + lockedTag + " — " + DateTime.Now.ToString("HH:mm"));
        }

        // One-sigma move over the IV horizon from ATM IV.
        private void ComputeIvZone(decimal? spot, decimal? atmIv, out decimal? lo, out decimal? hi, out string label)
        {
            lo = null;
            hi = null;
            label = "";
            // Leaves all outputs empty when the zone is off or spot or IV is missing or not
            // positive.
            if (!ShowIvZone || !spot.HasValue || !atmIv.HasValue || spot.Value <= 0m || atmIv.Value <= 0m) return;
            // 365.25 days × 1440 minutes = 525960.
            double years = IvHorizonMin / 525960d;   // minutes in an average year
            // Spot 20000, IV 20% and 30 minutes give sqrt(30/525960) ≈ 0.00755 and a move ≈ 20000
            // × 0.2 × 0.00755 ≈ 30.2, so the band is about 19969.8 to 20030.2.
            decimal move = spot.Value * (atmIv.Value / 100m) * (decimal)Math.Sqrt(years);
            lo = spot.Value - move;
            hi = spot.Value + move;
            label = "±1σ " + IvHorizonMin + "m · IV " + atmIv.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Same reading rules as Num, but a non-object element returns null instead of reaching
        /// TryGetProperty.
        /// </summary>
        private static decimal? JNum(JsonElement o, string k)
        {
            if (o.ValueKind != JsonValueKind.Object || !o.TryGetProperty(k, out var v)) return null;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d)) return d;
            if (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("strike", out var st)
                && st.ValueKind == JsonValueKind.Number && st.TryGetDecimal(out var sd)) return sd;
            return null;
        }

        // Expected move, one sigma, by expiry (DTE at least one day).
        private static decimal? ComputeEmSigma(JsonElement dl)
        {
            var spot = JNum(dl, "spot");
            var iv = JNum(dl, "atm_iv");
            if (!spot.HasValue || !iv.HasValue || spot.Value <= 0m || iv.Value <= 0m) return null;
            // A missing dte counts as one day.
            decimal dte = JNum(dl, "dte") ?? 1m;
            // Anything under one day, such as same-day expiry, is raised to one day.
            if (dte < 1m) dte = 1m;
            // Spot 20000, IV 18% and 4 DTE give 20000 × 0.18 × sqrt(4/365) ≈ 3600 × 0.1047 ≈
            // 376.9.
            decimal em = spot.Value * (iv.Value / 100m) * (decimal)Math.Sqrt((double)dte / 365d);
            return em > 0m ? em : (decimal?)null;
        }

        private static void ReadSourceScale(JsonElement dl, JsonElement root, out decimal? ratio, out string symbol)
        {
            // display_levels wins over the root object; zero or negative ratios are discarded.
            ratio = JNum(dl, "conversion_ratio") ?? JNum(root, "conversion_ratio");
            if (ratio.HasValue && ratio.Value <= 0m) ratio = null;
            symbol = "";
            // The symbol comes from raw_context_levels.symbol, then resolved_symbol, then the
            // fixed "QQQ". It is only shown when a ratio exists.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("raw_context_levels", out var raw) && raw.ValueKind == JsonValueKind.Object
                && raw.TryGetProperty("symbol", out var rs) && rs.ValueKind == JsonValueKind.String)
                symbol = rs.GetString() ?? "";
            if (symbol.Length == 0 && root.ValueKind == JsonValueKind.Object && root.TryGetProperty("resolved_symbol", out var res) && res.ValueKind == JsonValueKind.String)
                symbol = res.GetString() ?? "";
            if (symbol.Length == 0) symbol = "QQQ";
        }

        /// <summary>
        /// Takes at most 12 sweep entries with a positive strike; any other side value than "bear"
        /// (case-insensitive) counts as bullish.
        /// </summary>
        private static List<Sweep> ParseSweeps(JsonElement dl)
        {
            var sweeps = new List<Sweep>();
            if (dl.ValueKind != JsonValueKind.Object) return sweeps;
            if (!dl.TryGetProperty("order_flow", out var of) || of.ValueKind != JsonValueKind.Object) return sweeps;
            if (!of.TryGetProperty("sweeps", out var sw) || sw.ValueKind != JsonValueKind.Object) return sweeps;
            if (!sw.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array) return sweeps;
            foreach (var e in entries.EnumerateArray())
            {
                // Checked before validation, so up to 12 valid sweeps are kept and later entries
                // are ignored.
                if (sweeps.Count >= 12) break;
                if (e.ValueKind != JsonValueKind.Object) continue;
                var strike = JNum(e, "strike");
                if (!strike.HasValue || strike.Value <= 0m) continue;
                string side = e.TryGetProperty("side", out var sd) && sd.ValueKind == JsonValueKind.String ? sd.GetString() : null;
                string right = e.TryGetProperty("option_type", out var ot) && ot.ValueKind == JsonValueKind.String ? ot.GetString() : null;
                sweeps.Add(new Sweep
                {
                    Strike = strike.Value,
                    Bear = string.Equals(side, "bear", StringComparison.OrdinalIgnoreCase),
                    Premium = JNum(e, "premium"),
                    Right = right ?? ""
                });
            }
            return sweeps;
        }

        private void AddOrderFlowRows(JsonElement dl, List<(string, string, Color)> ctx)
        {
            // Produces nothing unless the order-flow option is on; the three sub-blocks are
            // independent of each other.
            if (!ShowOrderFlow || dl.ValueKind != JsonValueKind.Object) return;
            if (!dl.TryGetProperty("order_flow", out var of) || of.ValueKind != JsonValueKind.Object) return;
            if (of.TryGetProperty("trades", out var trades) && trades.ValueKind == JsonValueKind.Object)
            {
                var count = JNum(trades, "count");
                // The ATM trades row is skipped for a zero or missing count.
                if (count is > 0m)
                {
                    var strike = JNum(trades, "strike");
                    ctx.Add(("ATM trades", count.Value.ToString("0", CultureInfo.InvariantCulture) + (strike.HasValue ? " @ " + PxStr(strike.Value) : ""), ColMuted));
                }
            }
            if (of.TryGetProperty("flow", out var flow) && flow.ValueKind == JsonValueKind.Object
                && flow.TryGetProperty("notable", out var notable) && notable.ValueKind == JsonValueKind.Array)
            {
                int n = 0;
                foreach (var r in notable.EnumerateArray())
                {
                    if (n >= 3) break;
                    if (r.ValueKind != JsonValueKind.Object) continue;
                    var strike = JNum(r, "strike");
                    if (!strike.HasValue) continue;
                    // Any right other than "P" is shown as a call.
                    string right = r.TryGetProperty("right", out var rt) && rt.ValueKind == JsonValueKind.String && rt.GetString() == "P" ? "P" : "C";
                    bool sell = r.TryGetProperty("side", out var sd) && sd.ValueKind == JsonValueKind.String && sd.GetString() == "sell";
                    var size = JNum(r, "size");
                    var price = JNum(r, "price");
                    // Strike 20000, right P, sell, size 1500 and price 12.5 give "20,000.00P SELL
                    // 1.5K @ 12.5".
                    var text = PxStr(strike.Value) + right + " " + (sell ? "SELL" : "BUY")
                        + (size.HasValue ? " " + (size.Value >= 1000m
                            ? (size.Value / 1000m).ToString("0.#", CultureInfo.InvariantCulture) + "K"
                            : size.Value.ToString("0", CultureInfo.InvariantCulture)) : "")
                        + (price.HasValue ? " @ " + price.Value.ToString("0.##", CultureInfo.InvariantCulture) : "");
                    // Sells use the put color and buys the call color, whatever the option right.
                    ctx.Add(("Big print", text, sell ? ColPut : ColCall));
                    n++;
                }
            }
            if (of.TryGetProperty("sweeps", out var sw) && sw.ValueKind == JsonValueKind.Object)
            {
                var count = JNum(sw, "sweep_count");
                if (count.HasValue)
                {
                    var net = JNum(sw, "net_directional");
                    // A missing or zero net shows the plain count in the muted color.
                    bool flat = !net.HasValue || net.Value == 0m;
                    ctx.Add(("Sweeps (15m)", count.Value.ToString("0", CultureInfo.InvariantCulture) + (flat ? "" : net.Value > 0m ? "  net up" : "  net down"),
                        flat ? ColMuted : net.Value > 0m ? ColCall : ColPut));
                }
            }
        }

        // Compares the structure with the first snapshot of this symbol on this ET day.
        private void AddSessionDeltaRows(JsonElement dl, JsonElement root, List<(string, string, Color)> ctx)
        {
            // Builds two Context rows: a baseline notice on the first call of the day, then the
            // changes since that baseline.
            if (!ShowSessionDelta) return;
            var spot = JNum(dl, "spot");
            // Without a positive spot no rows are added and no baseline is recorded.
            if (!spot.HasValue || spot.Value <= 0m) return;
            string regime = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("regime", out var rg1) && rg1.ValueKind == JsonValueKind.String ? rg1.GetString()
                : dl.TryGetProperty("regime", out var rg2) && rg2.ValueKind == JsonValueKind.String ? rg2.GetString() : null;
            var flip = JNum(dl, "gamma_flip");
            var cw = JNum(dl, "call_wall");
            var pw = JNum(dl, "put_wall");
            var nowEt = ToEastern(DateTime.UtcNow);
            // The key is built from the ET date, so the baseline re-arms at ET midnight as well as
            // on a symbol change.
            var key = (LevelsSymbol ?? "").Trim().ToUpperInvariant() + "|" + nowEt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The first payload with a new key only stores the baseline and reports it;
            // comparisons start with the next parse.
            if (_sdKey != key)
            {
                _sdKey = key;
                _sdAt = nowEt.ToString("HH:mm", CultureInfo.InvariantCulture);
                _sdRegime = regime ?? "";
                _sdFlip = flip;
                _sdCw = cw;
                _sdPw = pw;
                _sdSpot = spot;
                ctx.Add(("Since " + _sdAt + " ET", "baseline set", ColMuted));
                ctx.Add(("", "tracking regime, flip and walls from here", ColMuted));
                return;
            }
            // Smallest change worth reporting: spot 20000 gives 6 points (0.03%), while spot 100
            // gives the 0.1 floor.
            decimal sig = Math.Max(0.1m, spot.Value * 0.0003m);
            var parts = new List<string>();
            // Adds "label ±delta" only when both values exist and the change reaches sig.
            void Chip(string label, decimal? was, decimal? now)
            {
                if (!was.HasValue || !now.HasValue) return;
                var v = now.Value - was.Value;
                if (Math.Abs(v) < sig) return;
                parts.Add(label + " " + (v >= 0m ? "+" : "-") + Math.Abs(v).ToString("0.##", CultureInfo.InvariantCulture));
            }
            // A regime change is reported only when both strings are non-empty and differ
            // case-insensitively.
            if (_sdRegime.Length > 0 && !string.IsNullOrEmpty(regime) && !string.Equals(_sdRegime, regime, StringComparison.OrdinalIgnoreCase))
                parts.Add("regime -> " + regime);
            Chip("flip", _sdFlip, flip);
            Chip("call wall", _sdCw, cw);
            Chip("put wall", _sdPw, pw);
            if (_sdSpot is > 0m)
            {
                // Baseline 20000 and spot 20030 give 0.15%, shown as "spot +0.15%"; changes under
                // 0.05% are ignored.
                decimal pct = (spot.Value - _sdSpot.Value) / _sdSpot.Value * 100m;
                if (Math.Abs(pct) >= 0.05m)
                    parts.Add("spot " + (pct >= 0m ? "+" : "-") + Math.Abs(pct).ToString("0.00", CultureInfo.InvariantCulture) + "%");
            }
            // The summary counts the changes, e.g. "2 changes", or says "steady".
            ctx.Add(("Since " + _sdAt + " ET", parts.Count > 0 ? parts.Count + (parts.Count > 1 ? " changes" : " change") : "steady", parts.Count > 0 ? ColWarn : ColMuted));
            ctx.Add(("", parts.Count > 0 ? string.Join("   ", parts) : "no structural change - flip, walls and regime steady", ColMuted));
        }

        // Manual fallback: "KEY=price[:metric]|KEY=price|..." with CW, PW, GF, VT, MP, F1-F3, VF, CF, VW1/VW2 and SPOT.
        private void ParseManualBlock(string raw)
        {
            var list = new List<Level>();
            var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Splits on "|" and then on the first "=". Entries without a key are skipped, and a
            // later duplicate key overwrites an earlier one case-insensitively.
            foreach (var pair in raw.Trim().Split('|'))
            {
                var i = pair.IndexOf('=');
                if (i > 0) fields[pair.Substring(0, i).Trim()] = pair.Substring(i + 1).Trim();
            }
            decimal? Get(string k)
            {
                if (!fields.TryGetValue(k, out var v)) return null;
                // Keeps the text before ":" and then before "-": "20500:big" gives 20500 and
                // "20100-20150" gives 20100. A leading minus leaves an empty string and yields
                // null. NumberStyles.Any accepts "20,500".
                return decimal.TryParse(v.Split(':')[0].Split('-')[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
            }
            void Add(string label, decimal? p, Color c, bool dotted = false) { if (p.HasValue && p.Value > 0) list.Add(new Level { Label = label, Price = p.Value, Color = c, Dotted = dotted }); }
            Add("CW", Get("CW"), ColCall);
            Add("PW", Get("PW"), ColPut);
            // GF is added regardless of the level toggles; VT, MP, focus, flips and vega walls
            // follow them.
            Add("GF", Get("GF"), ColGamma);
            if (ShowVtMp) { Add("VT", Get("VT"), ColGamma, true); if (ShowMaxPain) Add("MP", Get("MP"), ColFocus, true); }
            if (ShowFocus) { Add("F1", Get("F1"), ColFocus); Add("F2", Get("F2"), ColFocus); Add("F3", Get("F3"), ColFocus); }
            if (ShowVannaCharm) { Add("VF", Get("VF"), ColVanna, true); Add("CF", Get("CF"), ColCharm, true); }
            if (ShowVega) { Add("VW1", Get("VW1"), ColVega, true); Add("VW2", Get("VW2"), ColVega, true); }
            // Publishes the manual levels and clears every payload-derived value, so no zones,
            // profile, context or sweeps remain from a live payload. Session levels are separate
            // and untouched.
            lock (_lock)
            {
                _levels = list;
                _zones = new List<Zone>();
                // SPOT only feeds distance text and the panel's spot; a missing SPOT leaves spot
                // unknown.
                _spot = Get("SPOT") ?? 0m; _context = new List<(string, string, Color)>();
                _emSigma = null; _srcRatio = null; _srcSymbol = "";
                _sweeps = new List<Sweep>();   // manual blocks carry no sweep data
                _profile = new(); _ivLow = _ivHigh = null; _ivLabel = "";
            }
            // The word "manual" selects the Manual pill in StatusToken.
            SetStatus($"GEX Levels: {list.Count} levels (manual block).");
        }

        private void SetStatus(string s) { lock (_lock) _status = s; }

        /// <summary>
        /// Turns (strike, value) pairs into full-width bands that run from midpoint to midpoint
        /// between neighbouring strikes. Strikes 100, 105 and 110 give 97.5-102.5, 102.5-107.5 and
        /// 107.5-112.5. The color follows the sign, and alpha grows with the square root of |value|
        /// / max.
        /// </summary>
        private void AddHeatZones(List<Zone> zones, List<KeyValuePair<decimal, decimal>> items, Color pos, Color neg)
        {
            // Three or more strikes are required, so the first and last bands always have a
            // neighbour to size their outer half.
            if (items == null || items.Count < 3) return;
            decimal max = 0m;
            foreach (var pair in items)
            {
                decimal value = Math.Abs(pair.Value);
                if (value > max) max = value;
            }
            // All-zero values draw nothing.
            if (max <= 0m) return;
            // Sorts the caller's list in place before computing edges.
            items.Sort((a, b) => a.Key.CompareTo(b.Key));
            for (int i = 0; i < items.Count; i++)
            {
                decimal strike = items[i].Key;
                decimal low = i > 0 ? (items[i - 1].Key + strike) / 2m
                                    : strike - Math.Abs(items[i + 1].Key - strike) / 2m;
                decimal high = i < items.Count - 1 ? (items[i + 1].Key + strike) / 2m
                                                   : strike + Math.Abs(strike - items[i - 1].Key) / 2m;
                double strength = (double)(items[i].Value / max);
                // Zero-strength strikes and those under the minimum-strength setting are skipped.
                if (Math.Abs(strength) <= 0 || Math.Abs(strength) < HeatmapMinStrengthPercent / 100.0) continue;
                // The square root lifts weak strikes: a strike at 4% of max gets 0.2 of the full
                // opacity instead of 0.04.
                int alpha = (int)Math.Round(Math.Max(1, Math.Min(60, HeatmapOpacityPercent)) / 100.0 * Math.Sqrt(Math.Min(1.0, Math.Abs(strength))) * 255.0);
                // A strike equal to both neighbours produces no height and is skipped.
                if (high <= low) continue;
                zones.Add(new Zone { Label = "", Low = low, High = high, Color = strength >= 0 ? pos : neg, Alpha = alpha });
            }
        }

        /// <summary>
        /// Reads strike_greeks (display_levels first, then root) as parallel arrays and pairs
        /// strikes[i] with greek[i] up to the shorter length. Non-numeric entries on either side
        /// drop that pair.
        /// </summary>
        private void AddGreekBands(List<Zone> zones, JsonElement dl, JsonElement root, string greek, Color pos, Color neg)
        {
            JsonElement sg = default; bool has = false;
            if (dl.TryGetProperty("strike_greeks", out var sg1) && sg1.ValueKind == JsonValueKind.Object) { sg = sg1; has = true; }
            else if (root.TryGetProperty("strike_greeks", out var sg2) && sg2.ValueKind == JsonValueKind.Object) { sg = sg2; has = true; }
            if (!has) return;
            if (!sg.TryGetProperty("strikes", out var sgStrikes) || sgStrikes.ValueKind != JsonValueKind.Array) return;
            if (!sg.TryGetProperty(greek, out var gArr) || gArr.ValueKind != JsonValueKind.Array) return;
            var strikes = new List<decimal?>();
            foreach (var e in sgStrikes.EnumerateArray()) strikes.Add(e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var s) ? s : (decimal?)null);
            var greeks = new List<decimal?>();
            foreach (var e in gArr.EnumerateArray()) greeks.Add(e.ValueKind == JsonValueKind.Number && e.TryGetDecimal(out var g) ? g : (decimal?)null);
            var k = Math.Min(strikes.Count, greeks.Count);
            var items = new List<KeyValuePair<decimal, decimal>>();
            for (int i = 0; i < k; i++)
            {
                var s = strikes[i];
                var g = greeks[i];
                if (s != null && g != null) items.Add(new KeyValuePair<decimal, decimal>(s.Value, g.Value));
            }
            AddHeatZones(zones, items, pos, neg);
        }

        // ---------------- the panel ----------------
        private static string FamilyLabel(string f) => f == "core" ? "CORE LEVELS"
            : f == "zones" ? "ZONES" : f == "flow" ? "FLOW WALLS" : "SESSION";

        // Groups a level into core / zones / flow / session.
        private static string FamilyOfLevel(Level lv, bool session)
        {
            // Session-derived levels go to the session family whatever their label or color.
            if (session) return "session";
            var t = lv.Label ?? "";
            // Checked before the color tests, so NDX walls in call or put colors stay in core.
            if (lv.Dashed) return "core";                  // NDX cross references
            if (lv.Color == ColIct) return "session";      // ICT midnight open
            // DVZ lines share the gamma color with VT/HVL, so the label prefix is what separates
            // them.
            if (t.StartsWith("DVZ", StringComparison.Ordinal)) return "zones";
            // Wall extenders use the wall colors and are told apart by their PW-/CW+ prefixes.
            if (t.StartsWith("PW-", StringComparison.Ordinal) || t.StartsWith("CW+", StringComparison.Ordinal)) return "flow";
            if (lv.Color == ColVanna || lv.Color == ColCharm || lv.Color == ColVega || lv.Color == ColHybrid) return "flow";
            // Everything else, including walls, GF, VT, MP, focus, zero DEX and the model zero
            // gamma, counts as core.
            return "core";
        }

        private static string FamilyOfZone(Zone z)
        {
            var t = z.Label ?? "";
            // Unlabeled bands (heatmaps and the regime tint) file as zones and are hidden by
            // Simple or the Zones button.
            if (t.Length == 0) return "zones";             // heatmap bands stay zones
            if (t == "ASIA" || t == "LONDON" || t == "NY AM") return "session";
            if (t == "CH") return "flow";                  // charm cluster = strike flow
            // These labelled bands count as core and stay on the chart in Simple mode and with
            // Zones off.
            if (t == "0γ" || t == "UNSTABLE" || t == "FC" || t == "HEDGE" || t == "UP" || t == "DOWN" || t == "BZ") return "core";
            return "zones";
        }

        // Chart filter per family: core always draws; Simple and the Zones button hide the
        // rest at draw time only, so toggling back is a pure repaint.
        private bool ZoneOnChart(Zone z)
        {
            // Non-core bands of any family (zones, flow or session) are hidden by either Simple or
            // the Zones button.
            var f = FamilyOfZone(z);
            if (f == "core") return true;
            return !_panelSimple && !_panelZonesOff;
        }

        private bool LevelOnChart(Level lv, bool session)
        {
            // Unlike bands, flow and session lines survive the Zones button; only zones-family
            // lines are hidden by it.
            var f = FamilyOfLevel(lv, session);
            if (f == "core") return true;
            // Simple keeps only core lines.
            if (_panelSimple) return false;
            if (_panelZonesOff && f == "zones") return false;
            return true;
        }

        /// <summary>
        /// Starts from the settings defaults, then applies each "key=value" entry. Unknown keys and
        /// entries without exactly one "=" are ignored.
        /// </summary>
        private void RestorePanelState()
        {
            _panelTab = (int)PanelDefaultTab;
            _panelCollapsed = PanelStartCollapsed;
            try
            {
                // A null PanelState yields one empty entry, which the length check below skips.
                foreach (var kv in (PanelState ?? "").Split(';'))
                {
                    var pr = kv.Split('=');
                    if (pr.Length != 2) continue;
                    switch (pr[0])
                    {
                        case "tab":
                            // Parsed tab numbers are clamped into the panel tab enum's range.
                            if (int.TryParse(pr[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tv))
                                _panelTab = Math.Max(0, Math.Min((int)GexPanelTab.Fear, tv));
                            break;
                        // Flags are "1" for on; any other value reads as off.
                        case "col": _panelCollapsed = pr[1] == "1"; break;
                        case "hid": _panelHidden = pr[1] == "1"; break;
                        case "sim": _panelSimple = pr[1] == "1"; break;
                        case "lin": _panelLinesOff = pr[1] == "1"; break;
                        case "zon": _panelZonesOff = pr[1] == "1"; break;
                        case "dx":
                            if (int.TryParse(pr[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dxv))
                                _panelDx = dxv;
                            break;
                        case "dy":
                            if (int.TryParse(pr[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var dyv))
                                _panelDy = dyv;
                            break;
                        // Comma-separated family names; empty items are skipped.
                        case "grp":
                            var set = new HashSet<string>();
                            foreach (var g in pr[1].Split(',')) if (g.Length > 0) set.Add(g);
                            _panelGroupsClosed = set;
                            break;
                    }
                }
            }
            catch { /* a malformed string falls back to the settings defaults */ }
        }

        private void SavePanelState()
        {
            try
            {
                // Produces e.g.
                // "tab=1;col=0;hid=0;sim=0;lin=0;zon=0;dx=-40;dy=12;grp=flow,session", the same
                // keys RestorePanelState reads.
                PanelState = "tab=" + _panelTab.ToString(CultureInfo.InvariantCulture)
                    + ";col=" + (_panelCollapsed ? 1 : 0)
                    + ";hid=" + (_panelHidden ? 1 : 0)
                    + ";sim=" + (_panelSimple ? 1 : 0)
                    + ";lin=" + (_panelLinesOff ? 1 : 0)
                    + ";zon=" + (_panelZonesOff ? 1 : 0)
                    + ";dx=" + _panelDx.ToString(CultureInfo.InvariantCulture)
                    + ";dy=" + _panelDy.ToString(CultureInfo.InvariantCulture)
                    + ";grp=" + string.Join(",", _panelGroupsClosed);
            }
            catch { }
        }

        // Panel clicks: tabs, fold, hide/show, Simple / Lines / Zones and group folding.
        private void ApplyPanelAction(string action, string arg)
        {
            // Applies one hit action by name; names that match no case do nothing.
            switch (action)
            {
                case "tab":
                    // A non-numeric tab argument is ignored; DrawPanel falls back to Levels when
                    // the chosen tab is not shown.
                    if (!int.TryParse(arg, NumberStyles.Integer, CultureInfo.InvariantCulture, out var t)) break;
                    _panelTab = t;
                    break;
                case "collapse":
                    _panelCollapsed = !_panelCollapsed;
                    break;
                case "hide":
                    // Hiding leaves only the pill, whose hit action is "show".
                    _panelHidden = true;
                    break;
                case "show":
                    _panelHidden = false;
                    break;
                case "simple":
                    // gating at draw is enough; nothing to refetch
                    _panelSimple = !_panelSimple;
                    break;
                case "lines":
                    _panelLinesOff = !_panelLinesOff;
                    break;
                case "zones":
                    _panelZonesOff = !_panelZonesOff;
                    break;
                case "group":
                    // Toggles the family in a new set and swaps it in, rather than editing the set
                    // the renderer may be reading.
                    var set = new HashSet<string>(_panelGroupsClosed);
                    if (!set.Remove(arg)) set.Add(arg);
                    _panelGroupsClosed = set;
                    break;
            }
        }

        // Hit test; the newest rect wins.
        private bool FindHit(int x, int y, out HitRect hit)
        {
            hit = default;
            List<HitRect> snapshot;
            // Only the reference is taken under the lock; DrawPanel always publishes a new list
            // instead of editing the old one.
            lock (_hitLock) snapshot = _hits;
            // Scans from the end: the title drag rect sits at index 0, so chips, tabs and group
            // headers on top of it win.
            for (int i = snapshot.Count - 1; i >= 0; i--)
            {
                var h = snapshot[i];
                if (h.R.Contains(x, y)) { hit = h; return true; }
            }
            return false;
        }

        private void Repaint()
        {
            // Redraw errors are swallowed so a mouse handler never throws into the chart.
            try { RedrawChart(new RedrawArg(Container.Region)); } catch { }
        }

        /// <summary>
        /// Handles the press itself. A title-row press starts a drag, and any other hit applies its
        /// action at once and is persisted. Returns true only when the press landed on a panel hit
        /// rect.
        /// </summary>
        public override bool ProcessMouseDown(RenderControlMouseEventArgs e)
        {
            // Cleared first, so a press outside the panel lets the following click be handled
            // normally.
            _actedOnDown = false;
            _dragging = false;
            try
            {
                if (!ShowContextPanel || e is null || e.Button != RenderControlMouseButtons.Left) return false;
                if (!FindHit(e.X, e.Y, out var h)) return false;
                if (h.Action == "drag")
                {
                    // title row: start dragging the panel
                    _dragging = true;
                    _dragX0 = e.X; _dragY0 = e.Y;
                    _dragDx0 = _panelDx; _dragDy0 = _panelDy;
                    // Marks the press as handled, so the click that ends a drag does nothing.
                    _actedOnDown = true;
                    return true;
                }
                ApplyPanelAction(h.Action, h.Arg);
                // Saved immediately, so the template keeps the change even without another render.
                SavePanelState();
                _actedOnDown = true;
                Repaint();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// While dragging, the offset becomes the start offset plus the mouse delta. Pressing at x
        /// 500 with dx 0 and moving to 460 gives dx −40; AnchorX and AnchorY clamp the result on
        /// screen.
        /// </summary>
        public override bool ProcessMouseMove(RenderControlMouseEventArgs e)
        {
            try
            {
                if (_dragging && e is not null)
                {
                    _panelDx = _dragDx0 + (e.X - _dragX0);
                    _panelDy = _dragDy0 + (e.Y - _dragY0);
                    Repaint();
                    return true;
                }
            }
            catch { _dragging = false; }
            return false;
        }

        /// <summary>
        /// Ends a drag and saves the corner-relative offset.
        /// </summary>
        public override bool ProcessMouseUp(RenderControlMouseEventArgs e)
        {
            try
            {
                if (_dragging)
                {
                    _dragging = false;
                    SavePanelState();   // persist the corner-relative offset
                    Repaint();
                    return true;
                }
            }
            catch { _dragging = false; }
            return false;
        }

        /// <summary>
        /// Handles clicks whose press was not already handled on mouse-down, such as presses that
        /// did not reach ProcessMouseDown.
        /// </summary>
        public override bool ProcessMouseClick(RenderControlMouseEventArgs e)
        {
            try
            {
                // A click after a handled press is consumed once and the flag reset.
                if (_actedOnDown) { _actedOnDown = false; return true; }
                if (!ShowContextPanel || e is null || e.Button != RenderControlMouseButtons.Left) return false;
                if (!FindHit(e.X, e.Y, out var h)) return false;
                // Clicks on the title row are consumed without an action.
                if (h.Action == "drag") return true;
                ApplyPanelAction(h.Action, h.Arg);
                SavePanelState();
                Repaint();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Move cursor over the title drag area, hand over chips, tabs, group headers and the
        /// hidden pill.
        /// </summary>
        public override StdCursor GetCursor(RenderControlMouseEventArgs e)
        {
            try
            {
                if (ShowContextPanel && e is not null && FindHit(e.X, e.Y, out var h))
                    return h.Action == "drag" ? StdCursor.SizeAll : StdCursor.Hand;
            }
            catch { }
            return base.GetCursor(e);
        }

        /// <summary>
        /// Fixed-width column: shorter text is right-padded, and text at or over the width is cut
        /// to width−1 characters plus a space. Pad("VWAP+1", 4) gives "VWA ".
        /// </summary>
        private static string Pad(string s, int width)
            => (s ?? "").Length >= width ? (s ?? "").Substring(0, Math.Max(1, width - 1)) + " " : (s ?? "").PadRight(width);

        // Price formatting shared by the panel rows.
        private static string PxStr(decimal v) =>
            v.ToString(Math.Abs(v) >= 1000m ? "#,##0.00" : "0.00", CultureInfo.InvariantCulture);

        // Signed distance to spot.
        private string DistStr(decimal price, decimal spot)
        {
            // Empty when distance display is off or spot is unknown; 19950 against spot 20000
            // gives "-50".
            if (!ShowDistance || spot <= 0m) return "";
            var d = price - spot;
            return (d >= 0 ? "+" : "-") + Math.Abs(d).ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Any value not listed shows as Signed-Flow.
        /// </summary>
        private static string BasisLabel(GexBasis b) => b switch
        {
            GexBasis.EstimatedOI => "Estimated OI",
            GexBasis.SettlementOI => "Settlement OI",
            _ => "Signed-Flow"
        };

        // The pill vocabulary: Live / Locked / Offline / Manual / Waiting.
        private static string StatusToken(string status, int levelCount)
        {
            // Checked in order, so a reconnecting status shows Offline even when the text also
            // mentions locked or manual.
            var s = status ?? "";
            if (s.IndexOf("reconnecting", StringComparison.OrdinalIgnoreCase) >= 0) return "Offline";
            if (s.IndexOf("manual", StringComparison.OrdinalIgnoreCase) >= 0) return "Manual";
            if (s.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0) return "Locked";
            // No status keyword and no levels reads as Waiting.
            if (levelCount <= 0) return "Waiting";
            return "Live";
        }

        // Cuts text with an ellipsis to fit maxW pixels.
        private static string Ellipsize(RenderContext ctx, string s, RenderFont f, int maxW)
        {
            // Empty text or no width returns an empty string, which callers skip drawing.
            if (string.IsNullOrEmpty(s) || maxW <= 0) return "";
            if (ctx.MeasureString(s, f).Width <= maxW) return s;
            // Drops one character at a time and measures each candidate. If even one character
            // plus the ellipsis is too wide, it returns empty.
            for (int n = s.Length - 1; n > 0; n--)
            {
                var t = s.Substring(0, n) + "…";
                if (ctx.MeasureString(t, f).Width <= maxW) return t;
            }
            return "";
        }

        // ---------------- panel rows ----------------
        private void BuildLevelsRows(List<PanelRow> rows, List<Level> levels, List<Level> sessionLevels,
            List<Zone> zones, decimal spot)
        {
            // Payload levels get their computed family; session levels are forced into the session
            // family.
            var lvItems = new List<(Level lv, string fam)>();
            foreach (var lv in levels) lvItems.Add((lv, FamilyOfLevel(lv, false)));
            foreach (var lv in sessionLevels) lvItems.Add((lv, "session"));
            // Unlabeled bands (heatmaps, regime tint) are not listed in the panel.
            var zItems = zones.Where(z => !string.IsNullOrEmpty(z.Label))
                              .Select(z => (z, fam: FamilyOfZone(z))).ToList();

            if (lvItems.Count == 0 && zItems.Count == 0)
            {
                rows.Add(new PanelRow { Text = "No levels yet.", Color = ColMuted });
                return;
            }

            // Header row with spot and a marker when Simple mode hides the other families.
            rows.Add(new PanelRow
            {
                Text = "LEVELS" + (spot > 0m ? "   spot " + PxStr(spot) : "") + (_panelSimple ? "   · SIMPLE (core only)" : ""),
                Color = ColAccent, Bold = true
            });
            foreach (var fam in FamilyOrder)
            {
                // In Simple mode only the core family is listed, matching the chart filter.
                if (_panelSimple && fam != "core") continue;
                var lvInFam = lvItems.Where(x => x.fam == fam).ToList();
                var zInFam = zItems.Where(x => x.fam == fam).ToList();
                int count = lvInFam.Count + zInFam.Count;
                // Families with nothing to show get no header.
                if (count == 0) continue;
                // Folding only applies while grouping is on; with grouping off every family is
                // listed without headers.
                bool closed = PanelGroupLevels && _panelGroupsClosed.Contains(fam);
                if (PanelGroupLevels)
                    rows.Add(new PanelRow
                    {
                        Text = (closed ? "▸ " : "▾ ") + FamilyLabel(fam) + "  · " + count,
                        Color = ColAccent, Bold = true,
                        Kind = 1, Arg = fam                     // group header - clickable
                    });
                // A folded family keeps its header and count but lists no rows.
                if (closed) continue;
                // Columns: label padded to 18, price to 12, then the signed distance.
                foreach (var (lv, _) in lvInFam)
                    rows.Add(new PanelRow
                    {
                        Text = Pad(lv.Label, 18) + Pad(PxStr(lv.Price), 12) + DistStr(lv.Price, spot),
                        Color = lv.Color, Mono = true
                    });
                foreach (var (z, _) in zInFam)
                    rows.Add(new PanelRow
                    {
                        Text = Pad(z.Label, 18) + PxStr(z.Low) + " - " + PxStr(z.High),
                        Color = z.Color, Mono = true
                    });
            }
        }

        /// <summary>
        /// Builds the Context tab: payload and session rows, then the unstable corridor when such a
        /// band exists, then a diagnostics line with the settings and the raw status.
        /// </summary>
        private void BuildContextRows(List<PanelRow> rows, List<(string, string, Color)> ctxRows, List<Zone> zones,
            string status)
        {
            if (ctxRows.Count > 0)
            {
                rows.Add(new PanelRow { Text = "CONTEXT", Color = ColAccent, Bold = true });
                foreach (var (left, value, color) in ctxRows)
                    rows.Add(new PanelRow { Text = left, Value = value, Color = ColMuted, ValueColor = color });
            }
            // Finds the corridor through its "UNSTABLE" label.
            var unstable = zones.FirstOrDefault(z => z.Label == "UNSTABLE");
            if (unstable is not null)
            {
                rows.Add(new PanelRow { Text = "", Color = ColMuted });
                rows.Add(new PanelRow { Text = "UNSTABLE CORRIDOR", Color = ColAccent, Bold = true });
                rows.Add(new PanelRow { Text = PxStr(unstable.Low) + " - " + PxStr(unstable.High),
                                        Color = ColWarn, Mono = true });
                rows.Add(new PanelRow { Text = "VT \u2248 GF: the regime boundary is a zone, not a line.", Color = ColMuted });
            }
            rows.Add(new PanelRow { Text = "", Color = ColMuted });
            rows.Add(new PanelRow { Text = "DIAGNOSTICS", Color = ColAccent, Bold = true });
            // Shows the RefreshMinutes setting as entered, before OnCalculate's 3-minute floor.
            rows.Add(new PanelRow
            {
                Text = (LevelsSymbol ?? "").Trim().ToUpperInvariant() + " · " + BasisLabel(Basis)
                       + " · " + RefreshMinutes + "m" + (LockedAtOpen ? " · locked at open" : "")
                       + (RequestExtendedLevels ? " · extended" : ""),
                Color = ColMuted, Mono = true
            });
            rows.Add(new PanelRow { Text = status ?? "", Color = ColMuted });
        }

        // Top ten strikes by |GEX|, intensity 0-100 against the largest.
        private void BuildStrikesRows(List<PanelRow> rows, List<(decimal strike, decimal gex)> profile, decimal spot)
        {
            decimal max = 0m;
            foreach (var p in profile) { var a = Math.Abs(p.gex); if (a > max) max = a; }
            // Empty or all-zero profiles show a placeholder.
            if (profile.Count == 0 || max <= 0m)
            {
                rows.Add(new PanelRow { Text = "No strikes yet.", Color = ColMuted });
                return;
            }
            rows.Add(new PanelRow { Text = "TOP STRIKES BY |GEX|  ·  INTENSITY 0-100", Color = ColAccent, Bold = true });
            // Top ten by |GEX|, whatever their sign.
            foreach (var p in profile.OrderByDescending(x => Math.Abs(x.gex)).Take(10))
            {
                // Max 2.0B and a strike at 0.5B gives 25; half-way values round away from zero.
                int pct = (int)Math.Round(Math.Abs(p.gex) / max * 100m, MidpointRounding.AwayFromZero);
                rows.Add(new PanelRow
                {
                    Text = Pad(PxStr(p.strike), 12) + Pad("[" + pct + "]", 7) + (p.gex >= 0 ? "+γ" : "-γ") + "  " + DistStr(p.strike, spot),
                    Color = p.gex >= 0 ? ColCall : ColPut,
                    Mono = true
                });
            }
        }

        // `region` is the chart-pane region; `w` is measured by the caller.
        private int AnchorX(Rectangle region, int w)
        {
            // Right corners sit 12 px in from the right edge, left corners 8 px in from the left,
            // before the drag offset is added.
            var ax = (PanelCorner == GexPanelCorner.TopRight || PanelCorner == GexPanelCorner.BottomRight)
                ? region.Right - w - 12 : region.Left + 8;
            ax += _panelDx;
            // Keeps the panel inside the pane horizontally; a panel wider than the pane is pinned
            // to the left edge.
            return Math.Max(region.Left, Math.Min(Math.Max(region.Left, region.Right - w), ax));
        }

        private int AnchorY(Rectangle region, int h)
        {
            // Bottom corners sit 12 px above the bottom, top corners 8 px below the top.
            var ay = (PanelCorner == GexPanelCorner.BottomLeft || PanelCorner == GexPanelCorner.BottomRight)
                ? region.Bottom - h - 12 : region.Top + 8;
            ay += _panelDy;
            // The panel may hang below the pane, but at least min(h, 40) px stay visible so the
            // header can be grabbed. A 300 px panel in a pane ending at 800 can start no lower
            // than 760.
            return Math.Max(region.Top, Math.Min(Math.Max(region.Top, region.Bottom - Math.Min(h, 40)), ay));
        }

        // Draws the chip right-aligned at `xRight` and returns its width + 6 so the caller
        // can chain leftward.
        private int DrawChip(RenderContext ctx, Font font, string text, int xRight, int y, int h,
            bool active, string action, string arg, List<HitRect> hits)
        {
            // Chip width is the text width plus 16 px of padding; the text is centred vertically
            // in the pill height.
            var sz = ctx.MeasureString(text, font);
            int w = sz.Width + 16;
            var r = new Rectangle(xRight - w, y, w, h);
            ctx.FillRectangle(active ? ColAccent : ColChipBg, r, 3);
            ctx.DrawRectangle(new Pen(active ? ColAccent : Color.FromArgb(120, ColMuted), 1f), r, 3);
            ctx.DrawString(text, font, active ? ColChipInk : ColPanelText, r.X + 8, y + (h - sz.Height) / 2);
            // Each chip registers its own hit rect with its action and argument.
            hits.Add(new HitRect { R = r, Action = action, Arg = arg });
            return w + 6;
        }

        /// <summary>
        /// Lays out and draws the panel, collecting fresh hit rects that are published when it
        /// returns. It handles, in order, the hidden pill, the tab list, body rows, sizing, header
        /// chips, the title and drag area, the tab row and the body. It can also reset _panelTab
        /// when the chosen tab is not shown.
        /// </summary>
        private void DrawPanel(RenderContext ctx, Rectangle region, Font font, Font bold, Font mono,
            List<Level> levels, List<Level> sessionLevels, List<Zone> zones, List<(string, string, Color)> ctxRows,
            List<(decimal strike, decimal gex)> profile, decimal spot, string status)
        {
            var hits = new List<HitRect>();

            // Every row uses the height of "Ag" plus 4 px in the regular font.
            var metrics = ctx.MeasureString("Ag", font);
            int rowH = metrics.Height + 4;
            int pad = 10;
            int pillH = rowH + 4;
            int headerH = rowH + 10;            // header row height

            var symRaw = (LevelsSymbol ?? "").Trim().ToUpperInvariant();
            var symT = symRaw.Length == 0 ? "-" : symRaw;
            // Pill token chosen from the status text and the level count.
            var statusToken = StatusToken(status, levels.Count);
            // Live reads call-wall green, Offline put-wall red.
            var statusColor = statusToken == "Offline" ? ColPut : (statusToken == "Live" ? ColCall : ColWarn);

            // Hidden: a small pill that brings the panel back.
            if (_panelHidden)
            {
                // Hidden mode draws only a pill with symbol and status, which as a whole is the
                // "show" hit.
                var hideText = "GEX  " + symT + "  " + statusToken;
                var hideSz = ctx.MeasureString(hideText, bold);
                int hideW = hideSz.Width + 22;
                int hideH = rowH + 10;
                var hr = new Rectangle(AnchorX(region, hideW), AnchorY(region, hideH), hideW, hideH);
                ctx.FillRectangle(ColPanelBg, hr, 4);
                ctx.DrawRectangle(new Pen(ColAccent, 1f), hr, 4);
                ctx.DrawString(hideText, bold, statusColor, hr.X + 11, hr.Y + (hideH - hideSz.Height) / 2);
                hits.Add(new HitRect { R = hr, Action = "show", Arg = "" });
                // Publishes a list holding just the pill, so the rest of the panel can't be
                // clicked while hidden.
                lock (_hitLock) _hits = hits;
                return;
            }

            // Levels is always offered; Context and Strikes only when they have content.
            var tabs = new List<KeyValuePair<int, string>>
            {
                new KeyValuePair<int, string>((int)GexPanelTab.Levels, "Levels")
            };
            bool unstable = zones.Any(z => z.Label == "UNSTABLE");
            // Context appears when there are rows or an unstable corridor to describe.
            if (ctxRows.Count > 0 || unstable) tabs.Add(new KeyValuePair<int, string>((int)GexPanelTab.Context, "Context"));
            // Strikes needs at least two profile rows.
            if (profile.Count > 1) tabs.Add(new KeyValuePair<int, string>((int)GexPanelTab.Strikes, "Strikes"));
            bool tabExists = false;
            foreach (var t in tabs) if (t.Key == _panelTab) tabExists = true;
            // A saved or clicked tab that isn't offered falls back to Levels.
            if (!tabExists) _panelTab = (int)GexPanelTab.Levels;

            var bodyRows = new List<PanelRow>();
            // A folded panel builds no body rows, so its height and width come from the header
            // alone.
            if (!_panelCollapsed)
            {
                if (_panelTab == (int)GexPanelTab.Context) BuildContextRows(bodyRows, ctxRows, zones, status);
                else if (_panelTab == (int)GexPanelTab.Strikes) BuildStrikesRows(bodyRows, profile, spot);
                else BuildLevelsRows(bodyRows, levels, sessionLevels, zones, spot);
                bodyRows.Add(new PanelRow { Text = "", Color = ColMuted });
                bodyRows.Add(new PanelRow
                {
                    Text = "Descriptive dealer-positioning data · not advice, not a signal.",
                    Color = ColMuted
                });
            }

            // Folded state keeps the spot in the title.
            var title = "GEX LEVELS · " + symT
                + (_panelCollapsed && spot > 0m ? "  · " + PxStr(spot) : "");
            // The untruncated title width is used for sizing; it is ellipsized later when space
            // runs short.
            var titleSz = ctx.MeasureString(title, bold);
            int titleW = titleSz.Width;

            // chip widths first - the title must never run under the first pill
            int chipRowW = 0;
            // Estimates the chip row: text width + 22 per chip matches DrawChip's 16 px padding
            // plus the 6 px gap it returns.
            if (PanelButtons)
                foreach (var t in new[] { "Simple", "Lines", "Zones", _panelCollapsed ? "Expand" : "Fold", "×" })
                    chipRowW += ctx.MeasureString(t, font).Width + 22;

            int maxW = 0;
            foreach (var r in bodyRows)
            {
                var f = r.Mono ? mono : (r.Bold ? bold : font);
                int w = ctx.MeasureString(r.Text, f).Width;
                // A right-aligned value adds a 16 px gap plus its own width.
                if (r.Value.Length > 0) w += 16 + ctx.MeasureString(r.Value, font).Width;
                if (w > maxW) maxW = w;
            }
            int tabsW = 0;
            // Tab widths only count when a tab row is drawn.
            if (tabs.Count > 1) foreach (var (_, t) in tabs) tabsW += ctx.MeasureString(t, font).Width + 22;
            // Width is the larger of the content width and the title plus chips, each with
            // padding.
            int panelW = Math.Max(Math.Max(maxW, tabsW) + pad * 2, titleW + chipRowW + pad * 2 + 8);
            // Clamped to at least 220 px and at most the pane width − 20, with 220 winning in
            // panes narrower than 240 px.
            panelW = Math.Max(220, Math.Min(panelW, Math.Max(220, region.Width - 20)));
            int tabH = tabs.Count > 1 ? pillH + 8 : 0;
            // Body height: tab row plus one rowH per row plus 6 px; 0 when folded.
            int bodyH = _panelCollapsed ? 0 : tabH + bodyRows.Count * rowH + 6;
            int panelH = pad + headerH + bodyH + pad;

            int panelX = AnchorX(region, panelW);
            int panelY = AnchorY(region, panelH);
            var panel = new Rectangle(panelX, panelY, panelW, panelH);
            // The background and border are drawn once for the whole panel.
            ctx.FillRectangle(ColPanelBg, panel, 4);                                              // one backdrop
            ctx.DrawRectangle(new Pen(Color.FromArgb(120, ColAccent), 1f), panel, 4);            // 1px gold border

            // header row: title left, chips right-aligned
            int hy = panelY + pad;
            int xr = panelX + panelW - pad;
            // Chips are drawn right to left (×, Fold/Expand, Zones, Lines, Simple), with xr moving
            // left by each chip's width plus 6.
            if (PanelButtons)
            {
                xr -= DrawChip(ctx, font, "×", xr, hy, pillH, false, "hide", "", hits);   // rightmost
                xr -= DrawChip(ctx, font, _panelCollapsed ? "Expand" : "Fold", xr, hy, pillH, false, "collapse", "", hits);
                // Zones and Lines look active while what they control is shown; Simple looks
                // active while it is on.
                xr -= DrawChip(ctx, font, "Zones", xr, hy, pillH, !_panelZonesOff, "zones", "", hits);
                xr -= DrawChip(ctx, font, "Lines", xr, hy, pillH, !_panelLinesOff, "lines", "", hits);
                xr -= DrawChip(ctx, font, "Simple", xr, hy, pillH, _panelSimple, "simple", "", hits);
            }
            // The title gets whatever room is left left of the first chip. The drag rect inserted
            // at index 0 below covers the header up to the chips, so chips added earlier still win
            // in FindHit.
            var titleTxt = Ellipsize(ctx, title, bold, Math.Max(10, xr - panelX - pad - 6));
            if (titleTxt.Length > 0)
                ctx.DrawString(titleTxt, bold, ColAccent, panelX + pad, hy + (pillH - titleSz.Height) / 2);
            // title row doubles as the panel drag handle (the chips, added later, win)
            hits.Insert(0, new HitRect { R = new Rectangle(panelX, panelY,
                Math.Max(40, xr - panelX), pad + headerH), Action = "drag", Arg = "" });

            // A folded panel publishes the header hits (drag and chips) and stops.
            if (_panelCollapsed) { lock (_hitLock) _hits = hits; return; }   // header only

            int y = panelY + pad + headerH;
            // tab row
            if (tabs.Count > 1)
            {
                // Tab pills run left to right; the selected one is filled with the accent color.
                int tx = panelX + pad;
                foreach (var (key, label) in tabs)
                {
                    var lsz = ctx.MeasureString(label, font);
                    int pillW = lsz.Width + 16;
                    var pr = new Rectangle(tx, y, pillW, pillH);
                    bool on = key == _panelTab;
                    ctx.FillRectangle(on ? ColAccent : ColChipBg, pr, 3);
                    if (!on) ctx.DrawRectangle(new Pen(Color.FromArgb(110, ColMuted), 1f), pr, 3);
                    ctx.DrawString(label, font, on ? ColChipInk : ColPanelText, pr.X + 8, pr.Y + (pillH - lsz.Height) / 2);
                    // The argument is the tab's enum number, which ApplyPanelAction parses back
                    // into _panelTab.
                    hits.Add(new HitRect { R = pr, Action = "tab", Arg = key.ToString(CultureInfo.InvariantCulture) });
                    tx += pillW + 6;
                }
                y += tabH;
            }

            int textW = panelW - pad * 2;
            foreach (var r in bodyRows)
            {
                // Rows with no text and no value are blank spacers.
                if (r.Text.Length == 0 && r.Value.Length == 0) { y += rowH; continue; }
                var f = r.Mono ? mono : (r.Bold ? bold : font);
                int valueW = r.Value.Length == 0 ? 0 : ctx.MeasureString(r.Value, font).Width;
                // Group headers get a faint highlight and a full-width hit rect that toggles the
                // family's fold.
                if (r.Kind == 1)   // group header - full-row hit zone for the click
                {
                    var rr = new Rectangle(panelX + 2, y - 1, panelW - 4, rowH);
                    ctx.FillRectangle(Color.FromArgb(28, ColAccent), rr);
                    hits.Add(new HitRect { R = rr, Action = "group", Arg = r.Arg });
                }
                // The left text is cut so it stops 10 px before the right-aligned value.
                var left = Ellipsize(ctx, r.Text, f, textW - (valueW > 0 ? valueW + 10 : 0));
                if (left.Length > 0) ctx.DrawString(left, f, r.Color, panelX + pad, y);
                if (valueW > 0)
                    ctx.DrawString(r.Value, font, r.ValueColor, panelX + panelW - pad - valueW, y);
                y += rowH;
            }
            // Publishes all hits for the mouse handlers.
            lock (_hitLock) _hits = hits;
        }

        /// <summary>
        /// Takes one consistent copy of every shared reference under _lock and draws outside it.
        /// The order sets layering: bands, IV band, histogram, sweep markers, lines and merged
        /// notes, the panel, and last the status line.
        /// </summary>
        protected override void OnRender(RenderContext context, DrawingLayouts layout)
        {
            List<Level> levels; List<Zone> zones; string status; List<(string, string, Color)> ctxRows;
            List<(decimal strike, decimal gex)> profile;
            decimal? ivLow, ivHigh; string ivLabel; decimal spot; List<Level> sessionLevels; List<(string, string, Color)> sessionCtx; List<Sweep> sweeps;
            decimal? emSigma; decimal? srcRatio; string srcSymbol;
            // Only references are copied. The parsers always publish new lists, so iterating them
            // unlocked below does not race with a refresh.
            lock (_lock) { levels = _levels; zones = _zones; status = _status; spot = _spot; ctxRows = _context; profile = _profile; ivLow = _ivLow; ivHigh = _ivHigh; ivLabel = _ivLabel; sessionLevels = _sessionLevels; sessionCtx = _sessionContext; sweeps = _sweeps; emSigma = _emSigma; srcRatio = _srcRatio; srcSymbol = _srcSymbol; }

            var font = new Font("Segoe UI", LabelFontSize);
            var region = Container.Region;
            // Restored on the first render, after the template has assigned PanelState.
            if (!_panelRestored) { RestorePanelState(); _panelRestored = true; }

            // Zones, full width, under everything else.
            foreach (var z in zones)
            {
                // Zones are filtered by family and by the Simple and Zones buttons.
                if (!ZoneOnChart(z)) continue;
                // The higher price gives the smaller y, so y1 is the band's top.
                int y1 = ChartInfo.GetYByPrice(z.High, false);
                int y2 = ChartInfo.GetYByPrice(z.Low, false);
                // Skips bands entirely above or below the pane, then clips the rest to it.
                if (y2 < region.Top || y1 > region.Bottom) continue;
                y1 = Math.Max(y1, region.Top); y2 = Math.Min(y2, region.Bottom);
                // heatmap bands carry their strength-scaled alpha
                var band = Color.FromArgb(z.Alpha, z.Color);
                // At least one pixel tall, so very thin bands stay visible.
                context.FillRectangle(band, new Rectangle(region.Left, y1, region.Right - region.Left, Math.Max(1, y2 - y1)));
            }

            // IV expected-move zone: shaded band, dotted edges and its label.
            if (ivLow.HasValue && ivHigh.HasValue && !_panelSimple && !_panelZonesOff)
            {
                int yU = ChartInfo.GetYByPrice(ivHigh.Value, false);
                int yL = ChartInfo.GetYByPrice(ivLow.Value, false);
                // Drawn when the band overlaps the pane at all; the edges are then clipped.
                if (yL >= region.Top && yU <= region.Bottom)
                {
                    yU = Math.Max(yU, region.Top); yL = Math.Min(yL, region.Bottom);
                    context.FillRectangle(Color.FromArgb(16, ColMuted), new Rectangle(region.Left, yU, region.Right - region.Left, Math.Max(1, yL - yU)));
                    var band = new Pen(Color.FromArgb(120, ColMuted), 1f, DashStyle.Dot);
                    context.DrawLine(band, region.Left, yU, region.Right, yU);
                    context.DrawLine(band, region.Left, yL, region.Right, yL);
                    var tsz = context.MeasureString(ivLabel, font);
                    // The label sits just above the upper edge at the right side.
                    context.DrawString(ivLabel, font, Color.FromArgb(190, ColMuted), region.Right - tsz.Width - 8, yU - tsz.Height - 1);
                }
            }

            // GEX profile histogram on the right edge; bar height follows the strike spacing.
            if (ShowProfile && !_panelSimple && profile.Count > 1)
            {
                decimal maxV = 0m;
                foreach (var p in profile) { var a = Math.Abs(p.gex); if (a > maxV) maxV = a; }
                // An all-zero profile draws no bars.
                if (maxV > 0m)
                {
                    // Only strikes on screen are used to measure spacing.
                    var ySteps = new List<int>();
                    foreach (var p in profile)
                    {
                        int y = ChartInfo.GetYByPrice(p.strike, false);
                        if (y >= region.Top && y <= region.Bottom) ySteps.Add(y);
                    }
                    int barH = 3;   // fallback for windows too thin to measure
                    // The bar height follows the median on-screen gap between strikes minus 1,
                    // clamped to 2-12 px. Strikes 10 px apart give 9 px bars, 30 px apart give 12.
                    if (ySteps.Count > 2)
                    {
                        ySteps.Sort();
                        var gaps = new List<int>();
                        for (int g = 1; g < ySteps.Count; g++) gaps.Add(ySteps[g] - ySteps[g - 1]);
                        gaps.Sort();
                        // Median rather than minimum, so one unusually close pair does not thin
                        // every bar.
                        barH = Math.Max(2, Math.Min(12, gaps[gaps.Count / 2] - 1));   // median step, clamped
                    }
                    foreach (var p in profile)
                    {
                        int y = ChartInfo.GetYByPrice(p.strike, false);
                        if (y < region.Top || y > region.Bottom) continue;
                        // Bars grow leftward from the right edge; widths under 1 px are skipped.
                        int w = (int)(Math.Abs(p.gex) / maxV * ProfileWidth);
                        if (w < 1) continue;
                        var col = p.gex >= 0 ? ColCall : ColPut;   // positive green, negative red
                        context.FillRectangle(Color.FromArgb(120, col), new Rectangle(region.Right - w, y - barH / 2, w, barH));
                    }
                }
            }

            // Sweep markers - small triangles at their strikes near the right edge,
            // drawn after the profile so they read on the bars.
            if (ShowOrderFlow && ShowSweepMarkers && !_panelSimple && sweeps != null && sweeps.Count > 0)
            {
                // Mirrors the histogram's visibility test so markers shift left only when the bars
                // are actually drawn.
                bool profileOn = ShowProfile && profile.Count > 1;
                // Markers sit 10 px from the right edge, or just left of the histogram's full
                // width plus 8 px.
                int xSw = region.Right - 10 - (profileOn ? ProfileWidth + 8 : 0);
                var placed = new List<int>();
                foreach (var sw in sweeps)
                {
                    int ySw = ChartInfo.GetYByPrice(sw.Strike, false);
                    // A 6 px margin keeps the triangle's rows inside the pane.
                    if (ySw < region.Top + 6 || ySw > region.Bottom - 6) continue;
                    var sc = sw.Bear ? ColPut : ColCall;
                    // Draws six one-pixel rows. Bear widths run 11, 9, 7, 5, 3, 1 (pointing down),
                    // bullish ones 1 up to 11 (pointing up), centred on xSw.
                    for (int k = 0; k < 6; k++)   // small filled triangle, one pixel row at a time
                    {
                        int w = sw.Bear ? 11 - 2 * k : 1 + 2 * k;
                        if (w < 1) continue;
                        context.FillRectangle(Color.FromArgb(210, sc),
                            new Rectangle(xSw - w / 2, ySw - 3 + k, w, 1));
                    }
                    if (ShowOverlayLabels && sw.Premium is > 0m)
                    {
                        // Premium in thousands plus the option right: 125,000 gives "$125K"
                        // followed by the right text.
                        var label = "$" + Math.Round(sw.Premium.Value / 1000m).ToString("0", CultureInfo.InvariantCulture)
                                    + "K" + (sw.Right.Length > 0 ? " " + sw.Right : "");
                        var sz = context.MeasureString(label, font);
                        int minGap = sz.Height + 2;
                        // A label within one text height of an already placed label is skipped;
                        // its triangle is still drawn.
                        if (!placed.Any(prev => Math.Abs(prev - ySw) < minGap))
                        {
                            context.DrawString(label, font, Color.FromArgb(190, sc), xSw - 10 - sz.Width, ySw - sz.Height / 2);
                            placed.Add(ySw);
                        }
                    }
                }
            }

            var draw = new List<(int y, Level l)>();
            // Both the setting and the panel's Lines button must be on; otherwise no lines and
            // therefore no merged price notes are drawn.
            if (ShowChartLines && !_panelLinesOff)
                foreach (var (l, session) in levels.Select(l => (l, false)).Concat(sessionLevels.Select(l => (l, true))))
                {
                    // Lines are filtered by family and the Simple and Zones buttons, and kept only
                    // when on screen.
                    if (!LevelOnChart(l, session)) continue;
                    int y = ChartInfo.GetYByPrice(l.Price, false);
                    if (y < region.Top || y > region.Bottom) continue;
                    // Dashed takes precedence over dotted.
                    var style = l.Dashed ? DashStyle.Dash : (l.Dotted ? DashStyle.Dot : DashStyle.Solid);
                    var pen = new Pen(l.Color, LineWidth, style);
                    context.DrawLine(pen, region.Left, y, region.Right, y);   // full width
                    // Records each drawn line's y for the merged notes.
                    draw.Add((y, l));
                }

            // merge nearby lines into one price note, sorted ascending by Y
            draw.Sort((a, b) => a.y.CompareTo(b.y));
            // Lines within one row height of a group's first line share a single note.
            int rowH = context.MeasureString("Ag", font).Height + 4;
            var group = new List<Level>(); int groupY = 0;
            // Draws one note for the current group: labels joined with "/", then the first level's
            // price, then optional distance, EM multiple and source price, in the first level's
            // color just above the group's top line.
            void FlushGroup()
            {
                if (group.Count == 0) return;
                // With labels off the group is only cleared.
                if (!ShowOverlayLabels) { group.Clear(); return; }
                // The merged price note: slash-joined labels + price (+ signed distance).
                var tags = string.Join("/", group.Select(l => l.Label));
                decimal price = group[0].Price;
                // e.g. "GF/VT/HVL  20,100.00"; the price shown is the first level's even when
                // grouped levels differ slightly.
                var note = tags + "  " + price.ToString("N2", CultureInfo.InvariantCulture);
                if (ShowDistance && spot > 0m) {
                    var d = price - spot;
                    note += "  (" + (d >= 0 ? "+" : "") + d.ToString("N2", CultureInfo.InvariantCulture) + ")";
                    if (ShowEmDistance && emSigma is > 0m)
                    {
                        // With d = −60 and emSigma 50 this gives "1.20x EM"; from 10 sigmas on one
                        // decimal is used.
                        decimal sigmas = Math.Abs(d) / emSigma.Value;
                        note += " " + (sigmas < 10m ? sigmas.ToString("0.00", CultureInfo.InvariantCulture) : sigmas.ToString("0.0", CultureInfo.InvariantCulture)) + "x EM";
                    }
                }
                if (ShowSourcePrice && srcRatio is > 0m)   // tag-only: never into sort/group geometry
                    note += "  " + srcSymbol + " " + (price / srcRatio.Value).ToString("0.00", CultureInfo.InvariantCulture);
                var sz = context.MeasureString(note, font);
                int x = region.Right - sz.Width - 8;
                // The note's bottom sits 1 px above the top line of the group.
                int gy = groupY - sz.Height - 1;
                context.FillRectangle(Color.FromArgb(200, 11, 8, 5), new Rectangle(x - 4, gy, sz.Width + 8, sz.Height + 2));
                context.DrawString(note, font, group[0].Color, x, gy);
                group.Clear();
            }
            // Grouping measures from the group's first y, not the previous line. With rowH 19,
            // lines at 300, 310 and 318 merge and 321 starts a new note.
            foreach (var (y, l) in draw)
            {
                if (group.Count > 0 && y - groupY > rowH) FlushGroup();
                if (group.Count == 0) groupY = y;
                group.Add(l);
            }
            FlushGroup();

            // Session rows go after the payload rows in the Context tab.
            var ctxAll = ctxRows.Concat(sessionCtx).ToList();
            // With the panel off the hit list is emptied so clicks fall through.
            if (ShowContextPanel)
            {
                var boldF = new Font("Segoe UI", LabelFontSize, FontStyle.Bold);
                var mono = new Font("Consolas", LabelFontSize);
                DrawPanel(context, region, font, boldF, mono, levels, sessionLevels, zones,
                            ctxAll, profile, spot, status);
            }
            else lock (_hitLock) _hits = new List<HitRect>();

            // status line, bottom-left
            var statusSize = context.MeasureString(status, font);
            // The status line is drawn bottom-left on its own dark backing, independent of the
            // panel.
            context.FillRectangle(Color.FromArgb(180, 11, 8, 5), new Rectangle(region.Left + 6, region.Bottom - statusSize.Height - 8, statusSize.Width + 8, statusSize.Height + 4));
            context.DrawString(status, font, ColMuted, region.Left + 10, region.Bottom - statusSize.Height - 6);
        }

        // ---------------- data types ----------------
        private sealed class Level
        {
            /// <summary>
            /// Mutable: the parser appends P(touch) and exposure suffixes before the list is
            /// published.
            /// </summary>
            public string Label;
            public decimal Price;
            public Color Color;
            /// <summary>
            /// Dotted and dashed select the pen style; Dashed also marks the level as core in
            /// FamilyOfLevel.
            /// </summary>
            public bool Dotted;
            public bool Dashed;
        }

        private sealed class Zone
        {
            /// <summary>
            /// An empty label marks a band that the panel does not list and FamilyOfZone files as
            /// zones.
            /// </summary>
            public string Label;
            public decimal Low;
            public decimal High;
            public Color Color;
            /// <summary>
            /// Default alpha 26 (about 10%); heat bands and some zones set their own.
            /// </summary>
            public int Alpha = 26;
        }

        private sealed class Sweep
        {
            public decimal Strike;
            /// <summary>
            /// True only for sweeps whose side is "bear"; it picks the down triangle and the put
            /// color.
            /// </summary>
            public bool Bear;
            /// <summary>
            /// Optional; the label is drawn only when it is positive.
            /// </summary>
            public decimal? Premium;
            /// <summary>
            /// Option type text appended to the premium label; empty when absent.
            /// </summary>
            public string Right = "";
        }

        // Running high/low of a session window, with the overnight inventory counters.
        private sealed class HiLoAcc
        {
            /// <summary>
            /// Only an active window merges bars; boundaries in ApplyBar switch it on and off.
            /// </summary>
            public bool Active;
            /// <summary>
            /// False until the first merge; readers check it before using High/Low.
            /// </summary>
            public bool HasData;
            public decimal High;
            public decimal Low;
            /// <summary>
            /// Total and Above are only updated for the overnight window.
            /// </summary>
            public int Total;
            public int Above;

            public void Merge(decimal high, decimal low)
            {
                // The first merge sets both extremes from that bar.
                if (!HasData) { High = high; Low = low; HasData = true; return; }
                if (high > High) High = high;
                if (low < Low) Low = low;
            }

            /// <summary>
            /// Copies every field, so PublishLive's working copy can merge the live bar without
            /// touching the committed window.
            /// </summary>
            public HiLoAcc Clone() => new HiLoAcc { Active = Active, HasData = HasData, High = High, Low = Low, Total = Total, Above = Above };
        }

        private sealed class SessionState
        {
            /// <summary>
            /// Overnight window from 18:00 to 09:30 ET.
            /// </summary>
            public HiLoAcc Ovn = new();
            /// <summary>
            /// RTH window from 09:30 to 16:00 ET, source of PDH/PDL.
            /// </summary>
            public HiLoAcc Rth = new();
            /// <summary>
            /// Opening range from 09:30 for OpeningRangeMinutes.
            /// </summary>
            public HiLoAcc OpenRange = new();
            /// <summary>
            /// False until the first 18:00 crossing in loaded data; the VWAP sums only accumulate
            /// while it is true.
            /// </summary>
            public bool VwapArmed;
            public decimal VwapSumV;
            public decimal VwapSumPv;
            public decimal VwapSumP2v;
            /// <summary>
            /// Close of the latest RTH bar, promoted to PriorRthClose at the 16:00 crossing.
            /// </summary>
            public decimal PendingRthClose;
            /// <summary>
            /// Null until the first 16:00 crossing; overnight inventory counts nothing above it
            /// until then.
            /// </summary>
            public decimal? PriorRthClose;
            public decimal? Pdh;
            public decimal? Pdl;
            public decimal? RthOpen;
            /// <summary>
            /// Set at each 09:30 crossing from the overnight counters; null before the first.
            /// </summary>
            public double? OvnInventoryPct;
            public bool OvnExtreme;

            /// <summary>
            /// Deep copy: each HiLoAcc is cloned and everything else is a value field.
            /// </summary>
            public SessionState Clone() => new SessionState
            {
                Ovn = Ovn.Clone(), Rth = Rth.Clone(), OpenRange = OpenRange.Clone(),
                VwapArmed = VwapArmed, VwapSumV = VwapSumV, VwapSumPv = VwapSumPv, VwapSumP2v = VwapSumP2v,
                PendingRthClose = PendingRthClose, PriorRthClose = PriorRthClose, Pdh = Pdh, Pdl = Pdl,
                RthOpen = RthOpen, OvnInventoryPct = OvnInventoryPct, OvnExtreme = OvnExtreme
            };
        }

        private sealed class PanelRow
        {
            /// <summary>
            /// Color of the left text.
            /// </summary>
            public Color Color;
            /// <summary>
            /// Color of the right-aligned value; used only when Value is non-empty.
            /// </summary>
            public Color ValueColor;
            public bool Bold;
            public bool Mono;
            /// <summary>
            /// Any other value is a plain, non-clickable row.
            /// </summary>
            public int Kind;                // 1 = clickable group header
            public string Text = "";
            /// <summary>
            /// Right-aligned text; when present it also shrinks the room for the left text.
            /// </summary>
            public string Value = "";
            /// <summary>
            /// For group headers, the family name passed to the "group" action.
            /// </summary>
            public string Arg = "";
        }

        private struct HitRect
        {
            /// <summary>
            /// Area in chart pixels, tested with Contains in FindHit.
            /// </summary>
            public Rectangle R;
            /// <summary>
            /// One of the ApplyPanelAction names or "drag" for the title row.
            /// </summary>
            public string Action;
            /// <summary>
            /// Tab number or family name; empty for the header chips.
            /// </summary>
            public string Arg;
        }
    }
}
