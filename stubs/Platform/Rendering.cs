// Stand-in for the trading platform's rendering API (OFT.Rendering): only the members that
// GexLevelsIndicator calls. RenderContext records what is drawn so that a caller can read it back.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using OFT.Rendering.Tools;

namespace OFT.Rendering
{
    public enum StdCursor
    {
        Arrow,
        Hand,
        SizeAll
    }
}

namespace OFT.Rendering.Tools
{
    public sealed class RenderFont
    {
        public RenderFont(string name, float size, FontStyle style = FontStyle.Regular)
        {
            Size = size;
        }

        public float Size { get; }
    }

    public sealed class RenderPen
    {
        public RenderPen(Color color, float width, DashStyle style = DashStyle.Solid)
        {
            Color = color;
            DashStyle = style;
        }

        public Color Color { get; }
        public DashStyle DashStyle { get; }
    }
}

namespace OFT.Rendering.Control
{
    public enum RenderControlMouseButtons
    {
        Left
    }

    public sealed class RenderControlMouseEventArgs
    {
        public RenderControlMouseEventArgs(int x, int y, RenderControlMouseButtons button = RenderControlMouseButtons.Left)
        {
            X = x;
            Y = y;
            Button = button;
        }

        public int X { get; }
        public int Y { get; }
        public RenderControlMouseButtons Button { get; }
    }
}

namespace OFT.Rendering.Context
{
    public sealed record DrawnText(string Text, int X, int Y, Color Color);
    public sealed record DrawnRect(Color Color, Rectangle Rect);
    public sealed record DrawnLine(RenderPen Pen, int X1, int Y1, int X2, int Y2);

    public sealed class RenderContext
    {
        public List<DrawnText> Texts { get; } = new();
        public List<DrawnRect> Fills { get; } = new();
        public List<DrawnLine> Lines { get; } = new();

        // Approximation: an average glyph is 0.6 em wide and a line 1.5 em high.
        public Size MeasureString(string text, RenderFont font)
            => new((int)Math.Ceiling((text ?? "").Length * font.Size * 0.6f), (int)Math.Ceiling(font.Size * 1.5f));

        public void FillRectangle(Color color, Rectangle rect) => Fills.Add(new DrawnRect(color, rect));
        public void FillRectangle(Color color, Rectangle rect, int radius) => FillRectangle(color, rect);
        /// <summary>
        /// This stub draws and records nothing, so outlines never reach Lines or Fills. The
        /// platform's DrawRectangle draws the outline.
        /// </summary>
        public void DrawRectangle(RenderPen pen, Rectangle rect, int radius) { }
        public void DrawString(string text, RenderFont font, Color color, int x, int y) => Texts.Add(new DrawnText(text, x, y, color));
        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) => Lines.Add(new DrawnLine(pen, x1, y1, x2, y2));
    }
}
