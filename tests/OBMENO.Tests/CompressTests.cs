/*
 * Exercises compression end to end. Each test builds a source picture in a temporary directory,
 * runs it through Image.GetInit and Compress.StartCompress as the page and a worker would, then
 * checks status, output path, log prefix and file contents. The constructor resolves tool paths
 * from PATH so the external engines run from their installed locations. MozJPEG output is compared
 * byte for byte with MozJpeg.Recompress. Each test gets its own directory and LibraryConfig, and
 * Dispose deletes the directory.
 */
using System.Runtime.InteropServices;
using MozJpegSharp;
using OBMENO.model;
using SkiaSharp;
using Xunit;
using static OBMENO.server.Compress;

namespace OBMENO.Tests
{
    /// <summary>
    /// Runs only where the npm oxipng binary runs (x86_64).
    /// </summary>
    public sealed class OxipngFactAttribute : FactAttribute
    {
        /// <summary>
        /// Setting Skip makes xUnit report the test as skipped instead of running it on any machine
        /// whose OS architecture is not x64.
        /// </summary>
        public OxipngFactAttribute()
        {
            if (RuntimeInformation.OSArchitecture != Architecture.X64)
                Skip = "the npm oxipng binary is x86_64 only";
        }
    }

    public class CompressTests : IDisposable
    {
        /// <summary>
        /// xUnit constructs the class anew for each test, so every test writes into its own
        /// directory and outputs cannot collide.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly Config _config;
        private readonly LibraryConfig _libraryConfig = new();

        public CompressTests()
        {
            // CheckExt sets the output extension. Tests that compress PNG or GIF change it first,
            // because their expected output names end in .png or .gif.
            _config = new Config { SavePath = Path.Combine(_dir, "out"), CheckExt = "jpg" };
            Directory.CreateDirectory(_config.SavePath);
            // The program's default is Tools/ beside the executable; here the installed tools are used.
            _libraryConfig.JpgLibraryConfig.Guetzli.GuetzliPath = Tool("guetzli");
            _libraryConfig.PngLibraryConfig.Oxipng.OxipngPath = Tool("oxipng");
            _libraryConfig.PngLibraryConfig.PngQuant.PngQuantPath = Tool("pngquant");
            _libraryConfig.GifLibraryConfig.Gifsicle.GifsiclePath = Tool("gifsicle");
        }

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Splits PATH on ':', which suits Unix-style values, and takes the first directory that
        /// contains the name. If no directory does, the bare name is returned.
        /// </summary>
        private static string Tool(string name) =>
            Environment.GetEnvironmentVariable("PATH")!.Split(':')
                .Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists) ?? name;

        /// <summary>
        /// Draws a 64x64 checkerboard of 8-pixel cells, alternating a colour gradient with white,
        /// so the encoders have real content to shrink. For example, pixel (10,3) lies in cell
        /// (1,0), whose odd sum makes it white, while pixel (20,3) is in cell (2,0) and gets colour
        /// (80,12,90).
        /// </summary>
        private static SKBitmap Picture()
        {
            var bitmap = new SKBitmap(64, 64);
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                    bitmap.SetPixel(x, y, (x / 8 + y / 8) % 2 == 0 ? new SKColor((byte)(x * 4), (byte)(y * 4), 90) : SKColors.White);
            return bitmap;
        }

        private string Write(string name, byte[] bytes)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>
        /// Quality 100 produces a large source that a lower-quality re-encode can beat. Quality 10
        /// produces one that resists shrinking.
        /// </summary>
        private string Jpeg(string name, int quality)
        {
            using var bitmap = Picture();
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, quality);
            return Write(name, data.ToArray());
        }

        // zlib level 0 and no filters: an unoptimised PNG
        private string Png(string name)
        {
            using var bitmap = Picture();
            using var pixmap = bitmap.PeekPixels();
            using var data = pixmap.Encode(new SKPngEncoderOptions(SKPngEncoderFilterFlags.NoFilters, 0))!;
            return Write(name, data.ToArray());
        }

        /// <summary>
        /// The TinyGif bytes serve as GIF input. Saved under .jpg or .png names, they are also a
        /// file that the JPEG and PNG engines reject.
        /// </summary>
        private static readonly byte[] TinyGif = Convert.FromBase64String(
            "R0lGODlhAQABAIAAAP///wAAACH5BAEAAAAALAAAAAABAAEAAAICRAEAOw==");

        // Adds the file as the page does, then compresses it as a worker does.
        private async Task<(Image img, string log)> Run(string path)
        {
            // GetInit must run first, because it sets Library from the extension and StartCompress
            // dispatches on that name.
            var img = new Image { OriginalPath = path };
            img.GetInit(_libraryConfig);
            string log = await StartCompress(_config, img, _libraryConfig);
            return (img, log);
        }

        /// <summary>
        /// Both the status and the start of the log are checked, because each engine reports
        /// failure with its own message prefix.
        /// </summary>
        private async Task AssertFails(string path, ProcessingStatus status, string logStart)
        {
            var (img, log) = await Run(path);
            Assert.Equal(status, img.Status);
            Assert.StartsWith(logStart, log);
        }

        private static void AssertCompleted(Image img, string expectedPath)
        {
            Assert.Equal(ProcessingStatus.Completed, img.Status);
            Assert.Equal(expectedPath, img.ConvertedPath);
            Assert.True(File.Exists(expectedPath));
        }

        /// <summary>
        /// The codec check confirms the output still decodes as PNG, not merely that it got
        /// smaller.
        /// </summary>
        private static void AssertSmallerPng(Image img, string source)
        {
            using (var codec = SKCodec.Create(img.ConvertedPath))
                Assert.Equal(SKEncodedImageFormat.Png, codec?.EncodedFormat);
            Assert.True(new FileInfo(img.ConvertedPath).Length < new FileInfo(source).Length);
        }

        [Fact]
        public async Task MozJpeg_ManualMode_WritesSmallerJpegAtSavePath()
        {
            string source = Jpeg("photo.jpg", 100);
            var (img, log) = await Run(source);

            // Output names wrap the source's base name as MagicPainter_<name>_MagicPainter with
            // the CheckExt extension, so photo.jpg becomes MagicPainter_photo_MagicPainter.jpg
            // under SavePath.
            string expected = Path.Combine(_config.SavePath, "MagicPainter_photo_MagicPainter.jpg");
            AssertCompleted(img, expected);
            Assert.Contains(expected, log);
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(expected)[..2]);
            Assert.True(new FileInfo(expected).Length < new FileInfo(source).Length);

            // After the run the page re-initialises the item: a smaller output stays Completed.
            img.GetInit(_libraryConfig);
            AssertCompleted(img, expected);
        }

        [Fact]
        public async Task AutoMode_PicksEngineByFormatAndUsesAutoQuality()
        {
            // Auto mode must override both the Guetzli selection and MozJPEG's own Quality of 100.
            // The byte-equality check below passes only if MozJPEG ran at AutoQuality 10.
            _libraryConfig.AutoMode = true;
            _libraryConfig.AutoQuality = 10;
            _libraryConfig.JpgLibraryConfig.SetSelectedLibraryName("Guetzli");
            _libraryConfig.JpgLibraryConfig.MozJPEG.Quality = 100;
            string jpg = Jpeg("auto.jpg", 100);

            var (img, _) = await Run(jpg);

            Assert.Equal("MozJPEG", img.Library);
            AssertCompleted(img, img.ConvertedPath);
            byte[] atAutoQuality = MozJpeg.Recompress(File.ReadAllBytes(jpg), 10, TJSubsamplingOption.Chrominance420, TJFlags.None);
            Assert.Equal(atAutoQuality, File.ReadAllBytes(img.ConvertedPath));

            _config.CheckExt = "png";
            var (pngImg, _) = await Run(Png("auto.png"));
            Assert.Equal("Pngquant", pngImg.Library);
            AssertCompleted(pngImg, pngImg.ConvertedPath);

            var (gifImg, _) = await Run(Write("auto.gif", TinyGif));
            Assert.Equal("Gifsicle", gifImg.Library);
        }

        [Fact]
        public async Task Guetzli_CompressesJpegAtLowestSliderQuality()
        {
            _libraryConfig.JpgLibraryConfig.SetSelectedLibraryName("Guetzli");
            // Slider 1 maps to Guetzli's lowest accepted quality, 84 + 0 = 84.
            _libraryConfig.JpgLibraryConfig.Guetzli.Quality = 1;

            var (img, log) = await Run(Jpeg("guetzli.jpg", 100));

            AssertCompleted(img, Path.Combine(_config.SavePath, "MagicPainter_guetzli_MagicPainter.jpg"));
            Assert.StartsWith("Guetzli压缩成功", log);
        }

        [Fact]
        public async Task Pngquant_WritesSmallerValidPng()
        {
            _config.CheckExt = "png";
            _libraryConfig.PngLibraryConfig.SetSelectedLibraryName("Pngquant");
            string source = Png("quant.png");

            var (img, _) = await Run(source);

            AssertCompleted(img, Path.Combine(_config.SavePath, "MagicPainter_quant_MagicPainter.png"));
            AssertSmallerPng(img, source);
        }

        [OxipngFact]
        public async Task Oxipng_WritesSmallerValidPng()
        {
            _config.CheckExt = "png";
            string source = Png("oxi.png");

            var (img, _) = await Run(source);

            Assert.Equal("Oxipng", img.Library);
            AssertCompleted(img, Path.Combine(_config.SavePath, "MagicPainter_oxi_MagicPainter.png"));
            AssertSmallerPng(img, source);

            // A file that is no PNG makes oxipng exit nonzero.
            await AssertFails(Write("bad.png", TinyGif), ProcessingStatus.Failed, "压缩失败");
        }

        [Fact]
        public async Task Gifsicle_WritesGif()
        {
            _config.CheckExt = "gif";

            var (img, _) = await Run(Write("anim.gif", TinyGif));

            AssertCompleted(img, Path.Combine(_config.SavePath, "MagicPainter_anim_MagicPainter.gif"));
            Assert.Equal("GIF89a"u8.ToArray(), File.ReadAllBytes(img.ConvertedPath)[..6]);
        }

        [Fact]
        public async Task OutputNotSmallerThanOriginal_LeavesItemWaitingWithNoOutput()
        {
            // A quality-10 source re-encoded at 100 comes out no smaller. StartCompress still
            // reports Completed, but GetInit then rolls the item back.
            _libraryConfig.JpgLibraryConfig.MozJPEG.Quality = 100;
            var (img, _) = await Run(Jpeg("tight.jpg", 10));
            Assert.Equal(ProcessingStatus.Completed, img.Status);

            img.GetInit(_libraryConfig);

            Assert.Equal(ProcessingStatus.Waiting, img.Status);
            Assert.Equal("", img.ConvertedPath);
        }

        [Fact]
        public async Task EngineFailures_AreReportedWithoutOutput()
        {
            // Every external tool points at a path that does not exist, so each engine is expected
            // to fail. The final check shows that none of the failures leaves a file in SavePath.
            string missing = Path.Combine(_dir, "no-such-tool");
            _libraryConfig.JpgLibraryConfig.Guetzli.GuetzliPath = missing;
            _libraryConfig.PngLibraryConfig.Oxipng.OxipngPath = missing;
            _libraryConfig.PngLibraryConfig.PngQuant.PngQuantPath = missing;
            _libraryConfig.GifLibraryConfig.Gifsicle.GifsiclePath = missing;

            // MozJPEG runs in process: a file that is no JPEG fails it.
            await AssertFails(Write("broken.jpg", TinyGif), ProcessingStatus.Failed, "压缩失败");

            _libraryConfig.JpgLibraryConfig.SetSelectedLibraryName("Guetzli");
            await AssertFails(Jpeg("g.jpg", 90), ProcessingStatus.Failed, "Guetzli压缩异常");

            _libraryConfig.PngLibraryConfig.SetSelectedLibraryName("Pngquant");
            await AssertFails(Png("q.png"), ProcessingStatus.Failed, "调用 pngquant 失败");

            // No selection change is needed for the GIF, since Gifsicle is the only GIF library.
            await AssertFails(Write("g.gif", TinyGif), ProcessingStatus.Failed, "执行异常");

            // Oxipng has to be selected explicitly because the PNG selection was switched to
            // Pngquant above.
            _libraryConfig.PngLibraryConfig.SetSelectedLibraryName("Oxipng");
            await AssertFails(Png("o.png"), ProcessingStatus.Failed, "压缩异常");

            Assert.Empty(Directory.GetFiles(_config.SavePath));
        }

        [Fact]
        public async Task UnknownLibrary_WritesNothing()
        {
            // Library is set directly, bypassing GetInit, to a name that matches none of the
            // compressors' Name values.
            var img = new Image { OriginalPath = Jpeg("x.jpg", 90), Library = "WebP" };

            string log = await StartCompress(_config, img, _libraryConfig);

            Assert.StartsWith("未进行压缩", log);
            Assert.Equal(ProcessingStatus.Waiting, img.Status);
            Assert.Empty(Directory.GetFiles(_config.SavePath));
        }
    }
}
