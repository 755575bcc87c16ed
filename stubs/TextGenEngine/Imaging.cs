// Stand-in for the maker's TextGen engine (CoreGraphics imaging, not here): pixel buffers (32-bit
// premultiplied ARGB or half-float RGBA) locked for reading/writing, plain fills and copies.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CalsaVel.RaldaVo.TextGen.CoreGraphics
{
    public enum PixelFormat { PixelFormat_ARGB_32_PARGB, Float16 }

    /// <summary>A pixel buffer in memory the caller owns (or this object, when it allocated it).</summary>
    public class RawBitmap : IDisposable
    {
        private bool owned;

        public RawBitmap(IntPtr scan0, int stride, int width, int height, PixelFormat format)
        {
            Scan0 = scan0; Stride = stride; Width = width; Height = height; Format = format;
        }

        public RawBitmap(int width, int height, PixelFormat format)
            : this(IntPtr.Zero, width * BytesPerPixel(format), width, height, format)
        {
            Scan0 = Marshal.AllocHGlobal(Stride * height);
            owned = true;
        }

        public IntPtr Scan0 { get; private set; }
        public int Stride { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public PixelFormat Format { get; private set; }

        public static int BytesPerPixel(PixelFormat f) { return f == PixelFormat.Float16 ? 8 : 4; }

        public void Dispose()
        {
            if (owned && Scan0 != IntPtr.Zero) Marshal.FreeHGlobal(Scan0);
            Scan0 = IntPtr.Zero;
            owned = false;
        }
    }

    /// <summary>A locked pixel buffer; pixels read and written as floats (premultiplied RGBA, 0..1).</summary>
    public class ImageLock : IDisposable
    {
        private Bitmap bitmap;
        private BitmapData data;
        private bool ownsRaw;

        public ImageLock(RawBitmap raw, ImageManager.LockType type, object owner)
        {
            Raw = raw;
        }

        internal ImageLock(Bitmap bitmap, ImageManager.LockType type)
        {
            this.bitmap = bitmap;
            data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                type == ImageManager.LockType.Read ? ImageLockMode.ReadOnly : ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            Raw = new RawBitmap(data.Scan0, data.Stride, bitmap.Width, bitmap.Height, PixelFormat.PixelFormat_ARGB_32_PARGB);
        }

        internal static ImageLock Allocate(int width, int height, PixelFormat format)
        {
            return new ImageLock(new RawBitmap(width, height, format), ImageManager.LockType.Write, null) { ownsRaw = true };
        }

        public RawBitmap Raw { get; private set; }
        public int Width { get { return Raw.Width; } }
        public int Height { get { return Raw.Height; } }
        public PixelFormat Format { get { return Raw.Format; } }

        public void GetPixel(int x, int y, float[] rgba)
        {
            IntPtr p = Raw.Scan0 + y * Raw.Stride + x * RawBitmap.BytesPerPixel(Format);
            if (Format == PixelFormat.Float16)
            {
                for (int i = 0; i < 4; i++) rgba[i] = Half.ToFloat((ushort)Marshal.ReadInt16(p, i * 2));
            }
            else
            {
                int v = Marshal.ReadInt32(p);
                rgba[0] = ((v >> 16) & 255) / 255f; rgba[1] = ((v >> 8) & 255) / 255f; rgba[2] = (v & 255) / 255f; rgba[3] = ((v >> 24) & 255) / 255f;
            }
        }

        public void SetPixel(int x, int y, float[] rgba)
        {
            IntPtr p = Raw.Scan0 + y * Raw.Stride + x * RawBitmap.BytesPerPixel(Format);
            if (Format == PixelFormat.Float16)
            {
                for (int i = 0; i < 4; i++) Marshal.WriteInt16(p, i * 2, (short)Half.FromFloat(rgba[i]));
            }
            else
            {
                Func<float, int> b = f => Math.Max(0, Math.Min(255, (int)Math.Round(f * 255)));
                Marshal.WriteInt32(p, (b(rgba[3]) << 24) | (b(rgba[0]) << 16) | (b(rgba[1]) << 8) | b(rgba[2]));
            }
        }

        /// <summary>Copies the pixels of source (converting the format) into this buffer.</summary>
        public void Copy(ImageLock source)
        {
            float[] px = new float[4];
            int w = Math.Min(Width, source.Width), h = Math.Min(Height, source.Height);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) { source.GetPixel(x, y, px); SetPixel(x, y, px); }
        }

        public void Dispose()
        {
            if (bitmap != null && data != null) bitmap.UnlockBits(data);
            data = null; bitmap = null;
            if (ownsRaw) Raw.Dispose();
        }
    }

    /// <summary>IEEE half-float conversion.</summary>
    public static class Half
    {
        public static float ToFloat(ushort h)
        {
            int sign = (h >> 15) & 1, exp = (h >> 10) & 31, mant = h & 1023;
            // An exponent field of 31 gives infinity here whatever the mantissa holds, so a half
            // NaN reads back as signed infinity in this stub, unlike IEEE 754 half-precision
            // conversion (and System.Half), which gives NaN.
            float v = exp == 0 ? mant / 1024f * (float)Math.Pow(2, -14) : exp == 31 ? float.PositiveInfinity : (1 + mant / 1024f) * (float)Math.Pow(2, exp - 15);
            return sign == 1 ? -v : v;
        }

        public static ushort FromFloat(float f)
        {
            int bits = BitConverter.ToInt32(BitConverter.GetBytes(f), 0);
            int sign = (bits >> 16) & 0x8000, exp = ((bits >> 23) & 255) - 127 + 15, mant = bits & 0x7fffff;
            // A float below the smallest normal half (2^-14, about 6.1e-5) becomes a signed zero
            // in this stub, whereas IEEE 754 conversion gives a subnormal half for magnitudes down
            // to about 6e-8.
            if (exp <= 0) return (ushort)sign;
            // A float NaN, with its exponent of 255, also lands here and is written as signed
            // infinity (0x7c00 plus the sign bit), unlike IEEE 754 conversion, which keeps it a
            // NaN.
            if (exp >= 31) return (ushort)(sign | 0x7c00);
            return (ushort)(sign | (exp << 10) | ((mant + 0x1000) >> 13));
        }
    }

    public class ImageManager
    {
        public enum LockType { Read, Write }

        public static ImageManager Instance { get; } = new ImageManager();

        public ImageLock ConvertToImageLock(LockType type, Bitmap bitmap, bool copy) { return new ImageLock(bitmap, type); }

        public ImageLock GetFilledImageLock(int width, int height, PixelFormat format, Color color)
        {
            ImageLock l = ImageLock.Allocate(Math.Max(1, width), Math.Max(1, height), format);
            Composite.Fill(l, color);
            return l;
        }

        /// <summary>A bitmap over the lock's pixels (32-bit premultiplied only).</summary>
        public Bitmap BitmapFromImageLock(ImageLock l)
        {
            return new Bitmap(l.Width, l.Height, l.Raw.Stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, l.Raw.Scan0);
        }
    }

    public static class Composite
    {
        public static void Fill(ImageLock dst, Color color)
        {
            float a = color.A / 255f;
            float[] px = { color.R / 255f * a, color.G / 255f * a, color.B / 255f * a, a };
            for (int y = 0; y < dst.Height; y++)
                for (int x = 0; x < dst.Width; x++) dst.SetPixel(x, y, px);
        }
    }

    public class RenderSettings
    {
        public RenderSettings(int width, int height, double pixelAspect, double scale)
        {
            Width = width; Height = height; PixelAspect = pixelAspect; Scale = scale;
        }
        public int Width, Height;
        public double PixelAspect, Scale;
        public Color Background { get; set; }
    }

    /// <summary>User configuration files of the titler (XML), kept in the user's application data.</summary>
    public static class TitlerEnvironment
    {
        public static string ConfigurationFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TextGen");

        public static object LoadConfiguration(string name, Type type)
        {
            string path = System.IO.Path.Combine(ConfigurationFolder, name);
            if (!System.IO.File.Exists(path)) return null;
            try { using (var s = System.IO.File.OpenRead(path)) return CorePrimitives.SerializerCache.Deserialize(s, false, type); }
            catch (InvalidOperationException) { return null; }
        }

        public static void SaveConfiguration(string name, object config)
        {
            if (config == null) return;
            System.IO.Directory.CreateDirectory(ConfigurationFolder);
            using (var s = System.IO.File.Create(System.IO.Path.Combine(ConfigurationFolder, name))) CorePrimitives.SerializerCache.Serialize(config, s);
        }
    }
}
