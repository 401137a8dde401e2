// Stand-in for the host's image file writer (Rendario.Imaging.IO.AdornedImageIO): saves an AdornedImage as a
// plain uncompressed baseline TIFF (one strip, little-endian), gray for 8/16 bit, RGB for 24 bit.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rendario.Imaging.IO
{
    // Inside the namespace: the namespace Rendario.Imaging.AdornedImage would otherwise hide the type.
    using AdornedImage = Rendario.Applications.SAL.AdornedImage;

    public static partial class AdornedImageIO
    {
        public static void Save(string path, AdornedImage image)
        {
            if (image.Pixels == null) throw new ObjectDisposedException("image");
            int samples = image.BitsPerPixel == 24 ? 3 : 1;
            int bitsPerSample = image.BitsPerPixel / samples;
            if (bitsPerSample != 8 && bitsPerSample != 16)
                throw new NotSupportedException(image.BitsPerPixel + " bits per pixel cannot be saved.");

            // Layout: header (8), IFD (2 + 12 * n + 4), extra values (bits per sample, resolutions), pixels.
            var tags = new List<uint[]>(); // tag, type, count, value
            const uint Short = 3, Long = 4, Rational = 5;
            const int tagCount = 12;
            uint extra = (uint)(8 + 2 + 12 * tagCount + 4);
            uint bitsOffset = extra;             // 3 shorts, when RGB
            uint xResOffset = bitsOffset + 8;    // rational 72/1
            uint yResOffset = xResOffset + 8;
            uint pixelOffset = yResOffset + 8;
            uint byteCount = (uint)image.Pixels.Length;

            tags.Add(new uint[] { 256, Long, 1, (uint)image.Width });
            tags.Add(new uint[] { 257, Long, 1, (uint)image.Height });
            tags.Add(new uint[] { 258, Short, (uint)samples, samples == 1 ? (uint)bitsPerSample : bitsOffset });
            tags.Add(new uint[] { 259, Short, 1, 1 });                       // no compression
            tags.Add(new uint[] { 262, Short, 1, samples == 1 ? 1u : 2u });  // BlackIsZero or RGB
            tags.Add(new uint[] { 273, Long, 1, pixelOffset });
            tags.Add(new uint[] { 277, Short, 1, (uint)samples });
            tags.Add(new uint[] { 278, Long, 1, (uint)image.Height });
            tags.Add(new uint[] { 279, Long, 1, byteCount });
            tags.Add(new uint[] { 282, Rational, 1, xResOffset });
            tags.Add(new uint[] { 283, Rational, 1, yResOffset });
            tags.Add(new uint[] { 296, Short, 1, 2 });                       // inch

            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42); w.Write(8u);
                w.Write((ushort)tagCount);
                foreach (var t in tags)
                {
                    w.Write((ushort)t[0]); w.Write((ushort)t[1]); w.Write(t[2]);
                    if (t[1] == Short && t[2] == 1) { w.Write((ushort)t[3]); w.Write((ushort)0); }
                    else w.Write(t[3]);
                }
                w.Write(0u); // no next IFD
                for (int i = 0; i < 4; i++) w.Write((ushort)bitsPerSample); // bits per sample (3 used), padded to 8 bytes
                w.Write(72u); w.Write(1u);
                w.Write(72u); w.Write(1u);
                w.Write(image.Pixels);
            }
        }
    }
}
