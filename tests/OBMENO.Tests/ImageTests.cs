/*
 * Covers GetInit's library choice for each extension and the values each compressor's quality
 * mapping gives at the slider's ends.
 */
using OBMENO.model;
using Xunit;

namespace OBMENO.Tests
{
    public class ImageTests
    {
        [Fact]
        public void GetInit_OnAdd_PicksSelectedLibraryPerFormatAndWaits()
        {
            var libraryConfig = new LibraryConfig();
            var fresh = new Image { OriginalPath = "/p/first.jpg" };
            // Before any selection is made, the JPG config reports its first library, MozJPEG.
            fresh.GetInit(libraryConfig);
            Assert.Equal("MozJPEG", fresh.Library);

            libraryConfig.JpgLibraryConfig.SetSelectedLibraryName("Guetzli");
            libraryConfig.PngLibraryConfig.SetSelectedLibraryName("Pngquant");

            // Upper-case .JPG and .jpeg both resolve to the JPG selection because the extension is
            // lower-cased before matching. GIF resolves to Gifsicle, its only library.
            var expected = new Dictionary<string, string>
            {
                ["/p/a.JPG"] = "Guetzli",
                ["/p/b.jpeg"] = "Guetzli",
                ["/p/c.png"] = "Pngquant",
                ["/p/d.gif"] = "Gifsicle",
            };
            foreach (var (path, library) in expected)
            {
                var img = new Image { OriginalPath = path };
                img.GetInit(libraryConfig);
                Assert.Equal(library, img.Library);
                Assert.Equal(ProcessingStatus.Waiting, img.Status);
                Assert.Equal("", img.ConvertedPath);
            }
        }

        [Fact]
        public void GetQuality_SliderEndsStayInsideWhatEachToolAccepts()
        {
            var libraryConfig = new LibraryConfig();
            var jpg = libraryConfig.JpgLibraryConfig;
            var png = libraryConfig.PngLibraryConfig;

            // Each pair is the value at slider 1 and at slider 100, the two ends of each formula.
            // For example, Oxipng gives (1-1)*6/99 = 0 and 99*6/99 = 6.
            Assert.Equal((1, 100), (jpg.MozJPEG.GetQuality(1), jpg.MozJPEG.GetQuality(100)));
            Assert.Equal((84, 100), (jpg.Guetzli.GetQuality(1), jpg.Guetzli.GetQuality(100)));
            Assert.Equal((0, 6), (png.Oxipng.GetQuality(1), png.Oxipng.GetQuality(100)));
            // 质量越高 pngquant 速度越低
            Assert.Equal((11, 1), (png.PngQuant.GetQuality(1), png.PngQuant.GetQuality(100)));
            Assert.Equal((1, 3), (libraryConfig.GifLibraryConfig.Gifsicle.GetQuality(1), libraryConfig.GifLibraryConfig.Gifsicle.GetQuality(100)));

            // The parameterless overload reads Quality, so setting Quality to 1 gives Guetzli's
            // floor of 84.
            jpg.Guetzli.Quality = 1;
            Assert.Equal(84, jpg.Guetzli.GetQuality());
        }
    }
}
