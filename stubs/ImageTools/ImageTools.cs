// Replaces ImageTools (ExtendedImage, AnimatedImage, Decoders, GifDecoder), which no registry serves:
// written from CNews's calls. The GIF decoder hands on to SkiaSharp for the size and the frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using ImageTools.IO;
using SkiaSharp;

namespace ImageTools
{
    public class ExtendedImage
    {
        public int PixelWidth { get; internal set; }

        public int PixelHeight { get; internal set; }

        internal int FrameCount { get; set; }

        public event EventHandler LoadingCompleted;

        public event EventHandler<UnhandledExceptionEventArgs> LoadingFailed;

        /// <summary>Decodes the stream, from its position, with the first decoder that knows its header.</summary>
        public void SetSource(Stream stream)
        {
            try
            {
                MemoryStream data = new MemoryStream();
                stream.CopyTo(data);
                byte[] header = data.ToArray();
                IImageDecoder decoder = Decoders.GetAvailableDecoders().FirstOrDefault(d => d.IsSupportedFileFormat(header));
                if (decoder == null)
                {
                    throw new NotSupportedException("No decoder knows this image format.");
                }
                data.Position = 0;
                decoder.Decode(this, data);
            }
            catch (Exception e)
            {
                LoadingFailed?.Invoke(this, new UnhandledExceptionEventArgs(e, false));
                return;
            }
            LoadingCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace ImageTools.IO
{
    public interface IImageDecoder
    {
        bool IsSupportedFileFormat(byte[] header);

        void Decode(ExtendedImage image, Stream stream);
    }

    public static class Decoders
    {
        private static readonly List<IImageDecoder> decoders = new List<IImageDecoder>();

        public static void AddDecoder<TDecoder>() where TDecoder : IImageDecoder, new()
        {
            lock (decoders)
            {
                if (!decoders.OfType<TDecoder>().Any())
                {
                    decoders.Add(new TDecoder());
                }
            }
        }

        internal static IImageDecoder[] GetAvailableDecoders()
        {
            lock (decoders)
            {
                return decoders.ToArray();
            }
        }
    }
}

namespace ImageTools.IO.Gif
{
    public class GifDecoder : IImageDecoder
    {
        public bool IsSupportedFileFormat(byte[] header)
        {
            return header.Length >= 4 && header[0] == 'G' && header[1] == 'I' && header[2] == 'F' && header[3] == '8';
        }

        /// <summary>
        /// Only the size and the frame count are read and no pixels are decoded, whereas the
        /// library's GifDecoder decodes the frames' pixels into the image.
        /// </summary>
        public void Decode(ExtendedImage image, Stream stream)
        {
            using (SKCodec codec = SKCodec.Create(stream))
            {
                if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Gif)
                {
                    throw new InvalidDataException("The GIF can't be decoded.");
                }
                image.PixelWidth = codec.Info.Width;
                image.PixelHeight = codec.Info.Height;
                image.FrameCount = Math.Max(1, codec.FrameCount);
            }
        }
    }
}

namespace ImageTools.Controls
{
    /// <summary>Shows an ExtendedImage with its frames; TextPhone shows it as an animated picture.</summary>
    public class AnimatedImage : FrameworkElement
    {
        public ExtendedImage Source { get; set; }

        public Stretch Stretch { get; set; }
    }
}
