/*
 * Checks Config.GetSavePath naming. Outputs go under SavePath as MagicPainter_<base>_MagicPainter
 * with CheckExt's extension, whatever the source extension is. A numeric suffix _1, _2 and so on
 * is added while the name is taken on disk, and OverwriteSource returns the original path instead.
 */
using OBMENO.model;
using Xunit;

namespace OBMENO.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void GetSavePath_BuildsNameAndNumbersItWhileTaken()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var config = new Config { SavePath = dir, CheckExt = "jpg" };
                var img = new Image { OriginalPath = "/pictures/cat.png" };

                string first = config.GetSavePath(img);
                Assert.Equal(Path.Combine(dir, "MagicPainter_cat_MagicPainter.jpg"), first);
                // Creating the file on disk is what moves the next call to the _1 suffix;
                // returning a name does not reserve it.
                File.WriteAllText(first, "");
                Assert.Equal(Path.Combine(dir, "MagicPainter_cat_MagicPainter_1.jpg"), config.GetSavePath(img));
                File.WriteAllText(Path.Combine(dir, "MagicPainter_cat_MagicPainter_1.jpg"), "");
                Assert.Equal(Path.Combine(dir, "MagicPainter_cat_MagicPainter_2.jpg"), config.GetSavePath(img));

                config.OverwriteSource = true;
                Assert.Equal("/pictures/cat.png", config.GetSavePath(img));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
