// Stand-in for Unity's ImageConversion.LoadImage (UnityEngine): a PNG decoder for 8-bit RGB and RGBA, non-interlaced
// images, inflating with the framework's ZLibStream and undoing all five row filters.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>Decodes the PNG into the texture, resizing it; false (texture untouched) for data it cannot read.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            // Only 8-bit RGB or RGBA non-interlaced PNG decodes here, and anything else returns
            // false, including JPG, palette, greyscale and 16-bit PNG data. Unity's LoadImage
            // decodes all of these.
            if (!Png.TryDecode(data, out int width, out int height, out bool alpha, out Color32[] pixels)) return false;
            tex.Load(width, height, pixels, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, markNonReadable);
            return true;
        }
    }

    internal static class Png
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool TryDecode(byte[] data, out int width, out int height, out bool alpha, out Color32[] pixels)
        {
            width = height = 0;
            alpha = false;
            pixels = null;
            if (data == null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
            var idat = new MemoryStream();
            int pos = 8, colorType = -1;
            bool sawHeader = false;
            while (pos + 12 <= data.Length)
            {
                int length = ReadInt(data, pos);
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                int body = pos + 8;
                if (length < 0 || body + length + 4 > data.Length) return false;
                if (type == "IHDR")
                {
                    width = ReadInt(data, body);
                    height = ReadInt(data, body + 4);
                    int bitDepth = data[body + 8];
                    colorType = data[body + 9];
                    int interlace = data[body + 12];
                    if (bitDepth != 8 || (colorType != 2 && colorType != 6) || interlace != 0 || width <= 0 || height <= 0) return false;
                    sawHeader = true;
                }
                else if (type == "IDAT")
                {
                    idat.Write(data, body, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                pos = body + length + 4;
            }
            if (!sawHeader) return false;
            alpha = colorType == 6;
            int bpp = alpha ? 4 : 3;
            int stride = width * bpp;
            byte[] raw = new byte[(stride + 1) * height];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0, n;
                while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                if (read < raw.Length) return false;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            byte[] prev = new byte[stride];
            byte[] line = new byte[stride];
            pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                int off = y * (stride + 1);
                int filter = raw[off];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= bpp ? line[i - bpp] : 0;
                    int b = prev[i];
                    int c = i >= bpp ? prev[i - bpp] : 0;
                    int x = raw[off + 1 + i];
                    switch (filter)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) >> 1; break;
                        case 4: x += Paeth(a, b, c); break;
                        default: return false;
                    }
                    line[i] = (byte)x;
                }
                // PNG rows run top-down; Unity's texture rows run bottom-up.
                int row = (height - 1 - y) * width;
                for (int px = 0; px < width; px++)
                {
                    int i = px * bpp;
                    pixels[row + px] = new Color32(line[i], line[i + 1], line[i + 2], alpha ? line[i + 3] : (byte)255);
                }
                (prev, line) = (line, prev);
            }
            return true;
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc) return a;
            return pb <= pc ? b : c;
        }

        private static int ReadInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];
    }
}
