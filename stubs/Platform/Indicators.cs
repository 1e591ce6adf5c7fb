// Stand-in for the trading platform's indicator API (ATAS.Indicators): only the members that
// GexLevelsIndicator calls, plus ChartHost, which plays the platform's part for the example and
// the tests. The real platform is a whole desktop host program and is not rebuilt here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using OFT.Rendering;
using OFT.Rendering.Context;
using OFT.Rendering.Control;

namespace ATAS.Indicators
{
    public interface IContainer
    {
        Rectangle Region { get; }
    }

    public enum DrawingLayouts
    {
        Final
    }

    public sealed class IndicatorCandle
    {
        public DateTime Time { get; set; }   // UTC
        public decimal Open { get; set; }
        public decimal High { get; set; }
        public decimal Low { get; set; }
        public decimal Close { get; set; }
        public decimal Volume { get; set; }
    }

    public sealed class ValueDataSeries
    {
        public bool IsHidden { get; set; }
    }

    public sealed class RedrawArg
    {
        public RedrawArg(Rectangle region) { }
    }

    // Maps the visible price range linearly onto the pane: the high at the top, the low at the bottom.
    public sealed class ChartInfo
    {
        private readonly Rectangle _pane;
        private readonly decimal _low, _high;

        internal ChartInfo(Rectangle pane, decimal low, decimal high)
        {
            _pane = pane;
            _low = low;
            _high = high;
        }

        public int GetYByPrice(decimal price, bool isStartOfBar)
        {
            var range = _high - _low;
            if (range <= 0m) return _pane.Top;
            return _pane.Top + (int)Math.Round((_high - price) / range * _pane.Height);
        }
    }

    public abstract class Indicator
    {
        private readonly List<IndicatorCandle> _candles = new();
        private readonly object _redrawGate = new();
        private int _redraws;

        protected Indicator(bool useCandles)
        {
            DataSeries = new List<ValueDataSeries> { new ValueDataSeries() };
        }

        public bool DenyToChangePanel { get; set; }
        public bool EnableCustomDrawing { get; set; }
        public List<ValueDataSeries> DataSeries { get; }
        public int CurrentBar { get; private set; }
        public IContainer Container { get; internal set; }
        public ChartInfo ChartInfo { get; internal set; }
        internal DrawingLayouts? Subscribed { get; private set; }

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => Subscribed = layouts;

        public IndicatorCandle GetCandle(int bar) => _candles[bar];

        public void RedrawChart()
        {
            lock (_redrawGate)
            {
                _redraws++;
                Monitor.PulseAll(_redrawGate);
            }
        }

        public void RedrawChart(RedrawArg arg) => RedrawChart();

        protected internal abstract void OnCalculate(int bar, decimal value);

        protected internal virtual void OnRender(RenderContext context, DrawingLayouts layout) { }

        public virtual bool ProcessMouseDown(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseMove(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseUp(RenderControlMouseEventArgs e) => false;
        public virtual bool ProcessMouseClick(RenderControlMouseEventArgs e) => false;
        public virtual StdCursor GetCursor(RenderControlMouseEventArgs e) => StdCursor.Arrow;

        internal int AddCandles(IEnumerable<IndicatorCandle> candles)
        {
            int first = _candles.Count;
            _candles.AddRange(candles);
            CurrentBar = _candles.Count;
            return first;
        }

        internal int Redraws
        {
            get { lock (_redrawGate) return _redraws; }
        }

        internal bool WaitForRedrawAfter(int mark, TimeSpan timeout)
        {
            var until = DateTime.UtcNow + timeout;
            lock (_redrawGate)
            {
                while (_redraws <= mark)
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_redrawGate, left)) return false;
                }
                return true;
            }
        }
    }

    // The platform's side: sets the pane and price range, feeds candles and renders.
    public sealed class ChartHost
    {
        private readonly Indicator _indicator;
        private int _mark;

        public ChartHost(Indicator indicator, Rectangle pane, decimal low, decimal high)
        {
            _indicator = indicator;
            indicator.Container = new Pane(pane);
            indicator.ChartInfo = new ChartInfo(pane, low, high);
        }

        // Like loading history: CurrentBar becomes the new count, then each new bar is calculated
        // in order. A later single candle is the next live bar.
        public void AddCandles(params IndicatorCandle[] candles)
        {
            _mark = _indicator.Redraws;
            int first = _indicator.AddCandles(candles);
            for (int bar = first; bar < _indicator.CurrentBar; bar++)
                _indicator.OnCalculate(bar, _indicator.GetCandle(bar).Close);
        }

        // Waits for a redraw requested since the last AddCandles, e.g. by the refresh it started.
        public bool WaitForRedraw(TimeSpan timeout) => _indicator.WaitForRedrawAfter(_mark, timeout);

        public RenderContext Render()
        {
            var context = new RenderContext();
            if (_indicator.EnableCustomDrawing && _indicator.Subscribed is { } layout)
                _indicator.OnRender(context, layout);
            return context;
        }

        private sealed class Pane : IContainer
        {
            public Pane(Rectangle region) { Region = region; }
            public Rectangle Region { get; }
        }
    }
}
