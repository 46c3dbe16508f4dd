// Stand-in for the Cairo 2D drawing library the engine ships: a surface only keeps the text drawn on it.
using System;
using System.Collections.Generic;

namespace Cairo
{
    public enum Format { Argb32, Rgb24, A8 }
    public enum FontSlant { Normal, Italic, Oblique }
    public enum FontWeight { Normal, Bold }

    public struct TextExtents
    {
        public double XBearing, YBearing, Width, Height, XAdvance, YAdvance;
    }

    public class Surface : IDisposable
    {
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
        double fontSize = 10;

        public Context(Surface surface) { this.surface = surface; }

        public double LineWidth { get; set; } = 1;
        public void SetSourceRGBA(double r, double g, double b, double a) { }
        public void SetSourceRGB(double r, double g, double b) { }
        public void Rectangle(double x, double y, double width, double height) { }
        public void Fill() { }
        public void Stroke() { }
        public void MoveTo(double x, double y) { }
        public void SelectFontFace(string family, FontSlant slant, FontWeight weight) { }
        public void SetFontSize(double size) { fontSize = size; }

        /// <summary>A text's size for a fixed-width font of half the font size per letter.</summary>
        public TextExtents TextExtents(string text) => new TextExtents { Width = (text?.Length ?? 0) * fontSize / 2, Height = fontSize, XAdvance = (text?.Length ?? 0) * fontSize / 2, YBearing = -fontSize };

        public void ShowText(string text) => surface.Texts.Add(text);
        public void Dispose() { }
    }
}
