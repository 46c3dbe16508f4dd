// Stand-in for the Cairo 2D drawing library the engine ships: surfaces and contexts that record nothing and draw nothing.
using System;

namespace Cairo
{
    public enum Format { Argb32, Rgb24, A8, A1 }

    public class ImageSurface : IDisposable
    {
        public readonly int Width, Height;

        public ImageSurface(Format format, int width, int height) { Width = width; Height = height; }
        public void Dispose() { }
    }

    public class Context : IDisposable
    {
        public Context(ImageSurface surface) { }

        public void NewPath() { }
        public void LineTo(double x, double y) { }
        public void ClosePath() { }
        public void SetSourceRGBA(double r, double g, double b, double a) { }
        public void Fill() { }
        public void Dispose() { }
    }

    public struct TextExtents
    {
        public double Width, Height;
    }
}
