/*
 * Maps a 1-100 quality slider value onto the parameter range each compressor accepts, and holds
 * each external tool's executable path. Each concrete library supplies a Name and an integer
 * formula. GetQuality() applies that formula to the instance's own Quality, while GetQuality(int)
 * maps whatever value is passed in, such as an auto-mode quality. Tool paths default to a Tools
 * folder under the application base directory and can be reassigned.
 */
using System;
using System.IO;

namespace OBMENO.model
{
    /// <summary>
    /// 压缩库：Quality 为界面滑块的 1-100，GetQuality 把它映射到工具接受的参数
    /// </summary>
    public abstract class CompressionLibrary
    {
        /// <summary>
        /// Name is the string stored in Image.Library and in a format config's selection, so any
        /// name matched against it must agree exactly, including case (Pngquant, not PngQuant).
        /// </summary>
        public abstract string Name { get; }
        public int Quality { get; set; } = 80;

        public int GetQuality() => GetQuality(Quality);

        public abstract int GetQuality(int quality);

        // 工具默认位于程序目录下的 Tools 文件夹
        protected static string ToolPath(string fileName) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", fileName);
    }

    public class MozJPEG : CompressionLibrary
    {
        public override string Name => "MozJPEG";

        // JPEG 质量本身
        public override int GetQuality(int quality) => quality;
    }

    /// <summary>
    /// Integer division truncates here: slider 50 gives 84 + 49*16/99 = 84 + 7 = 91, and slider 100
    /// gives 84 + 16 = 100.
    /// </summary>
    public class Guetzli : CompressionLibrary
    {
        public override string Name => "Guetzli";
        public string GuetzliPath { get; set; } = ToolPath("guetzli.exe");

        // --quality 低于 84 会被拒绝：1-100 映射到 84-100
        public override int GetQuality(int quality) => 84 + (quality - 1) * 16 / 99;
    }

    public class Oxipng : CompressionLibrary
    {
        public override string Name => "Oxipng";
        public bool StripAll { get; set; }
        public bool Alpha { get; set; }
        public bool Max { get; set; }
        public string OxipngPath { get; set; } = ToolPath("oxipng.exe");

        public string GetFullOxipngPath() => OxipngPath;

        // -o 优化级别 0-6
        public override int GetQuality(int quality) => (quality - 1) * 6 / 99;
    }

    /// <summary>
    /// The mapping is inverted and truncated: slider 80 gives 11 - 790/99 = 11 - 7 = 4, and slider
    /// 100 gives 1.
    /// </summary>
    public class PngQuant : CompressionLibrary
    {
        public override string Name => "Pngquant";
        public string PngQuantPath { get; set; } = ToolPath("pngquant.exe");

        public string GetFullPngQuantPath() => PngQuantPath;

        // --speed 1-11：质量越高速度越低（1=最慢最高质量）
        public override int GetQuality(int quality) => 11 - (quality - 1) * 10 / 99;
    }

    public class Gifsicle : CompressionLibrary
    {
        public override string Name => "Gifsicle";
        public string GifsiclePath { get; set; } = ToolPath("gifsicle.exe");

        public string GetFullGifsiclePath() => GifsiclePath;

        // --optimize 级别 1-3
        public override int GetQuality(int quality) => 1 + (quality - 1) * 2 / 99;
    }
}
