// Small working replacement for MozJpegSharp (not served by any registry here), with only the
// members the program calls: Recompress decodes a JPEG and encodes it again through SkiaSharp.
using System;
using SkiaSharp;

namespace MozJpegSharp
{
    public enum TJSubsamplingOption
    {
        Chrominance420,
    }

    [Flags]
    public enum TJFlags
    {
        None = 0,
    }

    public static class MozJpeg
    {
        /// <summary>
        /// Decodes <paramref name="jpeg"/> and returns it encoded again at <paramref name="quality"/>
        /// (1-100) with the given chroma subsampling.
        /// </summary>
        public static byte[] Recompress(byte[] jpeg, int quality, TJSubsamplingOption subsampling, TJFlags flags)
        {
            SKJpegEncoderDownsample downsample = subsampling switch
            {
                TJSubsamplingOption.Chrominance420 => SKJpegEncoderDownsample.Downsample420,
                _ => throw new ArgumentOutOfRangeException(nameof(subsampling)),
            };

            using SKData input = SKData.CreateCopy(jpeg);
            using SKCodec? codec = SKCodec.Create(input);
            if (codec == null || codec.EncodedFormat != SKEncodedImageFormat.Jpeg)
                throw new ArgumentException("Not a JPEG image.", nameof(jpeg));
            using SKBitmap bitmap = SKBitmap.Decode(codec)
                ?? throw new ArgumentException("Not a decodable JPEG image.", nameof(jpeg));
            using SKPixmap pixmap = bitmap.PeekPixels();
            using SKData data = pixmap.Encode(new SKJpegEncoderOptions(quality, downsample, SKJpegEncoderAlphaOption.Ignore))
                ?? throw new InvalidOperationException("JPEG encoding failed.");
            return data.ToArray();
        }
    }
}
