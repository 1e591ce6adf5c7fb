// Host run: loads GexLevelsIndicator the way the trading platform does, through the stand-in
// host in stubs/Platform. Usage:
//   HostRun candles.csv [Name=Value ...] [click=X,Y ...]
// Name=Value sets a public setting; each click goes through mouse down, up and click, then the
// chart is rendered and printed again.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using ATAS.Indicators;
using GexLevels;
using OFT.Rendering.Control;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: HostRun candles.csv [Name=Value ...] [click=X,Y ...]");
    return 1;
}

var indicator = new GexLevelsIndicator();
var clicks = new List<Point>();
foreach (var arg in args.Skip(1))
{
    int eq = arg.IndexOf('=');
    var name = eq > 0 ? arg.Substring(0, eq) : arg;
    var value = eq > 0 ? arg.Substring(eq + 1) : "";
    if (name == "click")
    {
        var xy = value.Split(',');
        clicks.Add(new Point(int.Parse(xy[0], CultureInfo.InvariantCulture), int.Parse(xy[1], CultureInfo.InvariantCulture)));
        continue;
    }
    var prop = typeof(GexLevelsIndicator).GetProperty(name);
    if (prop == null || !prop.CanWrite)
    {
        Console.Error.WriteLine("unknown setting: " + name);
        return 1;
    }
    prop.SetValue(indicator, TypeDescriptor.GetConverter(prop.PropertyType).ConvertFromInvariantString(value));
}

// CSV: time (UTC), open, high, low, close, volume; the first line is the header.
var candles = File.ReadLines(args[0]).Skip(1).Where(l => l.Trim().Length > 0).Select(l =>
{
    var f = l.Split(',');
    decimal D(int i) => decimal.Parse(f[i], CultureInfo.InvariantCulture);
    return new IndicatorCandle
    {
        Time = DateTime.Parse(f[0], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal),
        Open = D(1), High = D(2), Low = D(3), Close = D(4), Volume = D(5)
    };
}).ToArray();

var low = candles.Min(c => c.Low);
var high = candles.Max(c => c.High);
var margin = (high - low) * 0.1m;
var host = new ChartHost(indicator, new Rectangle(0, 0, 1200, 720), low - margin, high + margin);
host.AddCandles(candles);
host.WaitForRedraw(TimeSpan.FromSeconds(30));

void Print(string heading)
{
    Console.WriteLine("--- " + heading);
    foreach (var t in host.Render().Texts)
        Console.WriteLine(t.X + "," + t.Y + "  " + t.Text);
}

Print("render");
foreach (var p in clicks)
{
    var e = new RenderControlMouseEventArgs(p.X, p.Y, RenderControlMouseButtons.Left);
    indicator.ProcessMouseDown(e);
    indicator.ProcessMouseUp(e);
    indicator.ProcessMouseClick(e);
    Print("click " + p.X + "," + p.Y);
}
Console.WriteLine("PanelState: " + indicator.PanelState);
return 0;
