// Stand-in for WPF's System.Windows.Media.PixelFormat / PixelFormats (PresentationCore, which Mono lacks):
// only the bits per pixel and the gray formats the plug-in and the host stand-in use.
using System;

namespace System.Windows.Media
{
    [Serializable]
    public partial struct PixelFormat : IEquatable<PixelFormat>
    {
        private readonly string name;

        internal PixelFormat(string name, int bitsPerPixel)
        {
            this.name = name;
            BitsPerPixel = bitsPerPixel;
        }

        public int BitsPerPixel { get; private set; }

        public bool Equals(PixelFormat other) { return name == other.name && BitsPerPixel == other.BitsPerPixel; }

        public override bool Equals(object obj) { return obj is PixelFormat && Equals((PixelFormat)obj); }

        public override int GetHashCode() { return BitsPerPixel; }

        public static bool operator ==(PixelFormat a, PixelFormat b) { return a.Equals(b); }

        public static bool operator !=(PixelFormat a, PixelFormat b) { return !a.Equals(b); }

        public override string ToString() { return name ?? "Default"; }
    }

    public static partial class PixelFormats
    {
        public static PixelFormat Gray8 { get { return new PixelFormat("Gray8", 8); } }

        public static PixelFormat Gray16 { get { return new PixelFormat("Gray16", 16); } }
    }
}
