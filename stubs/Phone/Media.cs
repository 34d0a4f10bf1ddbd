// Stands in for Silverlight's System.Windows.Media and Media.Imaging, with Microsoft.Phone's SaveJpeg:
// pictures are decoded and encoded by SkiaSharp, so they have their real pixel size and bytes that
// are no picture fail as they do on the phone.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SkiaSharp;

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A { get; set; }

        public byte R { get; set; }

        public byte G { get; set; }

        public byte B { get; set; }

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color() { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color Transparent
        {
            get { return Color.FromArgb(0, 255, 255, 255); }
        }
    }

    /// <summary>
    /// Empty here, unlike Silverlight's Brush, which has Opacity and transforms.
    /// </summary>
    public abstract class Brush
    {
    }

    public class SolidColorBrush : Brush
    {
        public SolidColorBrush()
        {
        }

        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public enum Stretch
    {
        None,
        Fill,
        Uniform,
        UniformToFill
    }

    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource : ImageSource
    {
        private static readonly List<WeakReference<BitmapSource>> created = new List<WeakReference<BitmapSource>>();

        protected BitmapSource()
        {
            lock (created)
            {
                created.Add(new WeakReference<BitmapSource>(this));
            }
        }

        internal SKBitmap Bitmap { get; set; }

        /// <summary>The decoded pixels of the pictures that the app still holds, 4 bytes a pixel as on the phone.</summary>
        internal static long HeldPixelBytes()
        {
            lock (created)
            {
                created.RemoveAll(held => !held.TryGetTarget(out _));
                return created.Sum(held => held.TryGetTarget(out BitmapSource source) ? (long)source.PixelWidth * source.PixelHeight * 4 : 0);
            }
        }

        public int PixelWidth
        {
            get { return Bitmap == null ? 0 : Bitmap.Width; }
        }

        public int PixelHeight
        {
            get { return Bitmap == null ? 0 : Bitmap.Height; }
        }
    }

    /// <summary>
    /// Loads only through SetSource here. Silverlight's BitmapImage also loads from UriSource and
    /// raises ImageOpened and ImageFailed.
    /// </summary>
    public class BitmapImage : BitmapSource
    {
        /// <summary>Decodes the picture from the stream's position to its end.</summary>
        public void SetSource(Stream streamSource)
        {
            MemoryStream data = new MemoryStream();
            streamSource.CopyTo(data);
            data.Position = 0;
            using (SKCodec codec = SKCodec.Create(data))
            {
                if (codec == null)
                {
                    throw new NotSupportedException("The stream holds no picture that the phone can decode.");
                }
                Bitmap = SKBitmap.Decode(codec);
            }
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            Bitmap = source.Bitmap.Copy();
        }
    }

    public static class Extensions
    {
        /// <summary>Writes the bitmap, at the given size, to the stream as a JPEG.</summary>
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (SKBitmap sized = bitmap.Bitmap.Resize(new SKImageInfo(targetWidth, targetHeight), SKFilterQuality.High))
            using (SKImage image = SKImage.FromBitmap(sized))
            using (SKData jpeg = image.Encode(SKEncodedImageFormat.Jpeg, quality))
            {
                jpeg.SaveTo(targetStream);
            }
        }
    }
}

namespace System.Windows.Media.Animation
{
    /// <summary>Stands in for Silverlight's Storyboard; CNews imports the namespace and uses none of it.</summary>
    public sealed class Storyboard
    {
    }
}

namespace System.Windows.Ink
{
    /// <summary>Stands in for Silverlight's StrokeCollection; CNews imports the namespace and uses none of it.</summary>
    public sealed class StrokeCollection
    {
    }
}

namespace System.Windows.Documents
{
    /// <summary>Stands in for Silverlight's Run; CNews imports the namespace and uses none of it.</summary>
    public sealed class Run
    {
    }
}
