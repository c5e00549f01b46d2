/*
 * Holds one queued picture's paths, status and chosen library, and picks that library from the
 * file extension. GetInit applies the per-format selection from LibraryConfig, then resets the
 * item to Waiting with no output unless it failed or completed with an existing output smaller
 * than the source. GetAutoModeLibrary instead assigns the fixed auto-mode library for each format.
 */
using System.IO;

namespace OBMENO.model
{
    /// <summary>
    /// 待压缩图片
    /// </summary>
    public class Image
    {
        public string OriginalPath { get; set; } = string.Empty;
        // 没有输出时为 ""
        public string ConvertedPath { get; set; } = string.Empty;
        public ProcessingStatus Status { get; set; } = ProcessingStatus.Waiting;
        // 压缩库名称，Compress.StartCompress 据此分派
        public string Library { get; set; } = string.Empty;

        /// <summary>
        /// 按所选库初始化；压缩后输出不小于原图的项目回到 Waiting，且 ConvertedPath 为 ""
        /// </summary>
        public void GetInit(LibraryConfig libraryConfig)
        {
            // An unrecognised extension yields null, so Library keeps its previous value instead
            // of being blanked.
            Library = ByFormat(libraryConfig.JpgLibraryConfig.SelectedLibraryName,
                libraryConfig.PngLibraryConfig.SelectedLibraryName,
                libraryConfig.GifLibraryConfig.SelectedLibraryName) ?? Library;

            if (Status == ProcessingStatus.Failed)
                return;
            // If either file is missing, or the output is equal to or larger than the source, the
            // code falls through to the reset. For example, a 50 KB source with a 50 KB output
            // goes back to Waiting.
            if (Status == ProcessingStatus.Completed && File.Exists(ConvertedPath) && File.Exists(OriginalPath)
                && new FileInfo(ConvertedPath).Length < new FileInfo(OriginalPath).Length)
                return;

            Status = ProcessingStatus.Waiting;
            ConvertedPath = string.Empty;
        }

        /// <summary>
        /// 自动模式按格式选库：JPG 用 MozJPEG，PNG 用 Pngquant，GIF 用 Gifsicle
        /// </summary>
        public void GetAutoModeLibrary(LibraryConfig libraryConfig)
        {
            Library = ByFormat(libraryConfig.JpgLibraryConfig.MozJPEG.Name,
                libraryConfig.PngLibraryConfig.PngQuant.Name,
                libraryConfig.GifLibraryConfig.Gifsicle.Name) ?? Library;
        }

        // 按扩展名（不区分大小写）取该格式的值；其他格式为 null
        private string? ByFormat(string jpg, string png, string gif) =>
            Path.GetExtension(OriginalPath).ToLower() switch
            {
                ".jpg" or ".jpeg" => jpg,
                ".png" => png,
                ".gif" => gif,
                _ => null
            };
    }
}
