/* Stand-in for SixLabors.ImageSharp.Drawing (served only under a paid licence): RichTextOptions, Clear
   and DrawText as ImageTextHelper calls them. DrawText takes the glyph outlines from SixLabors.Fonts'
   TextRenderer, flattens the curves and fills them with the non-zero winding rule, one sample a pixel. */
using System;
using System.Collections.Generic;
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing.Processing
{
    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font) : base(font) { }
    }

    public static class DrawingExtensions
    {
        public static IImageProcessingContext Clear(this IImageProcessingContext source, Color color)
        {
            Vector4 value = color.ToPixel<RgbaVector>().ToVector4();
            return source.ProcessPixelRowsAsVector4(row => row.Fill(value));
        }

        /// <summary>
        /// Unlike ImageSharp.Drawing, which antialiases text by default, each pixel here is either
        /// in or out by the winding test at its centre, so glyph edges come out stepped.
        /// </summary>
        public static IImageProcessingContext DrawText(this IImageProcessingContext source, RichTextOptions textOptions, string text, Color color)
        {
            var outline = new OutlineCollector();
            TextRenderer.RenderTextTo(outline, text, textOptions);
            Vector4 ink = color.ToPixel<RgbaVector>().ToVector4();
            return source.ProcessPixelRowsAsVector4((row, point) =>
            {
                float y = point.Y + 0.5f;
                foreach (var (start, end) in outline.Spans(y))
                {
                    int from = Math.Max(0, (int)Math.Ceiling(start - 0.5f));
                    int to = Math.Min(row.Length - 1, (int)Math.Floor(end - 0.5f));
                    for (int x = from; x <= to; x++)
                    {
                        Vector4 under = row[x];
                        row[x] = ink * ink.W + under * (1 - ink.W);
                        row[x].W = ink.W + under.W * (1 - ink.W);
                    }
                }
            });
        }

        /// <summary>Collects glyph outlines as straight edges, curves split into short segments.</summary>
        private sealed class OutlineCollector : IGlyphRenderer
        {
            private const int CurveSteps = 8;
            private readonly List<(Vector2 A, Vector2 B)> _edges = new List<(Vector2, Vector2)>();
            private Vector2 _start, _current;

            /// <summary>Spans of x where the winding number at height y is not zero.</summary>
            public IEnumerable<(float Start, float End)> Spans(float y)
            {
                var crossings = new List<(float X, int Dir)>();
                foreach (var (a, b) in _edges)
                {
                    if (a.Y == b.Y || y < Math.Min(a.Y, b.Y) || y >= Math.Max(a.Y, b.Y)) continue;
                    float x = a.X + (y - a.Y) * (b.X - a.X) / (b.Y - a.Y);
                    crossings.Add((x, b.Y > a.Y ? 1 : -1));
                }
                crossings.Sort((p, q) => p.X.CompareTo(q.X));
                int winding = 0;
                for (int i = 0; i < crossings.Count; i++)
                {
                    int before = winding;
                    winding += crossings[i].Dir;
                    if (before != 0 && i > 0) yield return (crossings[i - 1].X, crossings[i].X);
                }
            }

            public void BeginFigure() { }
            public void MoveTo(Vector2 point) { _start = _current = point; }
            public void LineTo(Vector2 point) { _edges.Add((_current, point)); _current = point; }
            public void QuadraticBezierTo(Vector2 control, Vector2 point)
            {
                Vector2 p0 = _current;
                for (int i = 1; i <= CurveSteps; i++)
                {
                    float t = i / (float)CurveSteps, u = 1 - t;
                    LineTo(u * u * p0 + 2 * u * t * control + t * t * point);
                }
            }
            public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point)
            {
                Vector2 p0 = _current;
                for (int i = 1; i <= CurveSteps; i++)
                {
                    float t = i / (float)CurveSteps, u = 1 - t;
                    LineTo(u * u * u * p0 + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * point);
                }
            }
            public void EndFigure() { if (_current != _start) LineTo(_start); }
            public void EndGlyph() { }
            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
            public void EndText() { }
            public void BeginText(in FontRectangle bounds) { }
            /// <summary>
            /// Returning None means underline, overline and strikethrough are never drawn, whereas
            /// the library draws the decorations its text runs ask for.
            /// </summary>
            public TextDecorations EnabledDecorations() => TextDecorations.None;
            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }
        }
    }
}
