// Stand-in for the host's image type AdornedImage (an image with its size and depth).
// It is placed in Rendario.Applications.SAL, not Rendario.Imaging: XtNavCamAcquisitionJobEngine and
// XtTileAcquisitionJobEngine import a namespace Rendario.Imaging.AdornedImage (so no type of that full name can
// exist), and every file that writes `AdornedImage` unqualified imports Rendario.Applications.SAL.
using System;

namespace Rendario.Applications.SAL
{
    /// <summary>Pixels row by row, top row first; 8 bit: one byte a pixel, 16 bit: two bytes little-endian, 24 bit: RGB.</summary>
    public partial class AdornedImage : IDisposable
    {
        public AdornedImage(int width, int height, int bitsPerPixel, byte[] pixels)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("width", "An image needs a positive size.");
            if (bitsPerPixel % 8 != 0 || bitsPerPixel <= 0) throw new ArgumentOutOfRangeException("bitsPerPixel");
            int expected = width * height * (bitsPerPixel / 8);
            if (pixels == null) pixels = new byte[expected];
            if (pixels.Length != expected)
                throw new ArgumentException(string.Format("{0}x{1} at {2} bit needs {3} bytes, got {4}.", width, height, bitsPerPixel, expected, pixels.Length));
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
            Pixels = pixels;
        }

        public int Width { get; private set; }

        public int Height { get; private set; }

        public int BitsPerPixel { get; private set; }

        /// <summary>The pixel buffer; null once disposed.</summary>
        public byte[] Pixels { get; private set; }

        public void Dispose()
        {
            Pixels = null;
        }

        public override string ToString() { return string.Format("{0}x{1} {2} bit", Width, Height, BitsPerPixel); }
    }
}

namespace Rendario.Imaging.AdornedImage
{
    // The namespace two plug-in files import; it holds no public type.
    internal class NsPlaceholder { }
}
