// Stand-in for the Cairo 2D drawing library the engine ships: surfaces and contexts draw nothing,
// they record the text shown on them so the host can print what a texture holds.
using System;
using System.Collections.Generic;

namespace Cairo
{
    public enum Format { Argb32, Rgb24, A8, A1 }
    public enum Operator { Clear, Source, Over }
    public enum FontSlant { Normal, Italic, Oblique }
    public enum FontWeight { Normal, Bold }

    public struct TextExtents
    {
        public double XBearing, YBearing, Width, Height, XAdvance, YAdvance;
    }

    public class Surface : IDisposable
    {
        /// <summary>Each text shown, with its place.</summary>
        public readonly List<string> Drawn = new List<string>();
        /// <summary>Each text shown, as is.</summary>
        public readonly List<string> Texts = new List<string>();
        public virtual void Dispose() { }
    }

    public class ImageSurface : Surface
    {
        public ImageSurface(Format format, int width, int height) { Format = format; Width = width; Height = height; }

        public Format Format { get; }
        public int Width { get; }
        public int Height { get; }
    }

    public class Context : IDisposable
    {
        readonly Surface surface;
        double fontSize = 10, x, y;

        public Context(Surface surface) { this.surface = surface; }

        public Operator Operator { get; set; }
        public double LineWidth { get; set; } = 1;
        public void SetSourceRGBA(double r, double g, double b, double a) { }
        public void SetSourceRGB(double r, double g, double b) { }
        public void Paint() { }
        public void Rectangle(double x, double y, double width, double height) { }
        public void Fill() { }
        public void Stroke() { }
        public void SelectFontFace(string family, FontSlant slant, FontWeight weight) { }
        public void SetFontSize(double size) => fontSize = size;
        public void MoveTo(double x, double y) { this.x = x; this.y = y; }

        /// <summary>Text is taken as 0.6 of the font size wide per letter and 0.7 high, standing on the baseline.</summary>
        public TextExtents TextExtents(string text)
            => new TextExtents { Width = (text?.Length ?? 0) * fontSize * 0.6, Height = fontSize * 0.7, YBearing = -fontSize * 0.7, XAdvance = (text?.Length ?? 0) * fontSize * 0.6 };

        public void ShowText(string text)
        {
            surface.Drawn.Add("text \"" + text + "\" at " + (int)x + "," + (int)y);
            surface.Texts.Add(text);
        }

        public void Dispose() { }

        public void Arc(double xc, double yc, double radius, double angle1, double angle2) => surface?.Drawn.Add("arc at " + (int)xc + "," + (int)yc + " r " + radius.ToString("0.#"));
        public void FillPreserve() { }
        public void NewPath() { }
        public void LineTo(double x, double y) { }
        public void ClosePath() { }
    }
}
