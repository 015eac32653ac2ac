// Stand-in for UnityEngine.Texture2D (a pixel buffer: SetPixel(s), Apply, raw RGBA32 data, the white
// built-in), its enums, and ImageConversion.LoadImage (decodes 8-bit non-interlaced PNG).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class Texture
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public partial class Texture2D : Texture
    {
        private int _width, _height;
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// Both textureFormat and mipChain are ignored here, so every texture acts as RGBA32
        /// without mips. Unity keeps the format and builds a mip chain when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        private void Resize(int w, int h)
        {
            _width = Math.Max(1, w); _height = Math.Max(1, h);
            _pixels = new Color[_width * _height];
        }

        public override int width { get => _width; set => Resize(value, _height); }
        public override int height { get => _height; set => Resize(_width, value); }

        private static Texture2D _white;
        public static Texture2D whiteTexture => _white ??= Filled("UnityWhite", Color.white);
        private static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Array.Fill(t._pixels, c);
            return t;
        }

        public void SetPixel(int x, int y, Color c)
        {
            if (x < 0 || y < 0 || x >= _width || y >= _height) return;
            _pixels[y * _width + x] = c;
        }
        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length) throw new ArgumentException("SetPixels: wrong number of pixels");
            Array.Copy(colors, _pixels, colors.Length);
        }

        /// <summary>Uploads to the GPU in Unity; here the pixel buffer is already what is drawn.</summary>
        public void Apply() { }

        /// <summary>Fills the texture from raw RGBA32 bytes, bottom row first.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            // Always reads four bytes per pixel, whatever format the texture was created with.
            // Unity reads the data in the texture's own format.
            if (data == null || data.Length < _pixels.Length * 4) throw new UnityException("LoadRawTextureData: not enough data");
            for (int i = 0; i < _pixels.Length; i++)
                _pixels[i] = new Color32(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
        }

        internal void SetSizeAndPixels(int w, int h, Color[] pixels) { _width = w; _height = h; _pixels = pixels; }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8-bit grey, grey+alpha, RGB, RGBA or palette; not interlaced) into the texture.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// Only PNG is decoded here, and markNonReadable is ignored. Unity's LoadImage also reads
        /// JPG, and when markNonReadable is true it makes the texture no longer readable from
        /// script.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                if (data == null || data.Length < 8 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
                int pos = 8, w = 0, h = 0, depth = 0, colorType = 0, interlace = 0;
                byte[] palette = null, alpha = null;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (type == "IHDR")
                    {
                        w = (data[body] << 24) | (data[body + 1] << 16) | (data[body + 2] << 8) | data[body + 3];
                        h = (data[body + 4] << 24) | (data[body + 5] << 16) | (data[body + 6] << 8) | data[body + 7];
                        depth = data[body + 8]; colorType = data[body + 9]; interlace = data[body + 12];
                    }
                    else if (type == "PLTE") palette = data.AsSpan(body, len).ToArray();
                    else if (type == "tRNS") alpha = data.AsSpan(body, len).ToArray();
                    else if (type == "IDAT") idat.Write(data, body, len);
                    else if (type == "IEND") break;
                    pos = body + len + 4;
                }
                if (w <= 0 || h <= 0 || depth != 8 || interlace != 0) return false;
                int channels = colorType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (channels == 0 || (colorType == 3 && palette == null)) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                byte[] bytes = raw.ToArray();
                int stride = w * channels;
                if (bytes.Length < (stride + 1) * h) return false;
                var prev = new byte[stride];
                var line = new byte[stride];
                var pixels = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    int off = y * (stride + 1);
                    byte filter = bytes[off];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= channels ? line[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                        int x = bytes[off + 1 + i];
                        line[i] = (byte)(filter switch
                        {
                            1 => x + a,
                            2 => x + b,
                            3 => x + ((a + b) >> 1),
                            4 => x + Paeth(a, b, c),
                            _ => x
                        });
                    }
                    int row = h - 1 - y;
                    for (int px = 0; px < w; px++)
                    {
                        int i = px * channels;
                        Color32 col = colorType switch
                        {
                            0 => new Color32(line[i], line[i], line[i], 255),
                            2 => new Color32(line[i], line[i + 1], line[i + 2], 255),
                            3 => new Color32(palette[line[i] * 3], palette[line[i] * 3 + 1], palette[line[i] * 3 + 2], alpha != null && line[i] < alpha.Length ? alpha[line[i]] : (byte)255),
                            4 => new Color32(line[i], line[i], line[i], line[i + 1]),
                            _ => new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]),
                        };
                        pixels[row * w + px] = col;
                    }
                    (prev, line) = (line, prev);
                }
                tex.SetSizeAndPixels(w, h, pixels);
                return true;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is IndexOutOfRangeException || ex is ArgumentException)
            {
                return false;
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
