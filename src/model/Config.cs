/*
 * Holds the option-page settings with their defaults and turns them into an output path for each
 * image. With overwriting on, the source path is reused as is. Otherwise a file name is built in
 * SavePath from PathPrefix, the original name without its extension, PathSuffix and CheckExt, and
 * a counter is added until no existing file has that name.
 */
using System;
using System.IO;

namespace OBMENO.model
{
    /// <summary>
    /// 选项页配置模型
    /// </summary>
    public class Config
    {
        // 是否覆盖源文件
        public bool OverwriteSource { get; set; }
        // 文件保存目录
        public string SavePath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // 保存时创建的文件前缀
        public string PathPrefix { get; set; } = "MagicPainter_";
        // 保存时创建的文件后缀
        public string PathSuffix { get; set; } = "_MagicPainter";
        // 保存文件的后缀名
        public string CheckExt { get; set; } = "JPG";
        // 图片质量
        public int Quality { get; set; } = 95;
        // 压缩算法库 lodepng/libpng/libjpeg-turbo
        public string CompressLibrary { get; set; } = "lodepng";
        // 保留透明通道
        public bool KeepTransparency { get; set; } = true;
        // 是否允许调整尺寸
        public bool ResizeEnabled { get; set; } = true;
        // 文件尺寸 - 宽
        public int Width { get; set; } = 1920;
        // 文件尺寸 - 高
        public int Height { get; set; } = 1080;
        public int SizeLimit { get; set; } = 5;
        // 并发数量
        public int ConcurrencyNumer { get; set; } = 5;

        /// <summary>
        /// 根据配置选项返回图片保存位置
        /// </summary>
        public string GetSavePath(Image img)
        {
            // When overwriting, the naming options and the existence check are skipped, so an
            // existing path is returned on purpose.
            if (OverwriteSource)
                return img.OriginalPath;
            // 获取原文件名（不含扩展名）
            string originalName = Path.GetFileNameWithoutExtension(img.OriginalPath);
            // 获取新扩展名
            string newExt = CheckExt.StartsWith(".") ? CheckExt : "." + CheckExt;
            // 组合新文件名
            string newFileName = PathPrefix + originalName + PathSuffix + newExt;
            // 拼接完整路径
            string newPath = Path.Combine(SavePath, newFileName);
            // 防止重名
            int count = 1;
            // Example: with the defaults, for a.png, if MagicPainter_a_MagicPainter.JPG exists,
            // the loop tries MagicPainter_a_MagicPainter_1.JPG, then _2, and so on.
            while (File.Exists(newPath))
            {
                // The counter goes between the suffix and the extension. The extension already has
                // its dot added only when it was missing.
                newFileName = PathPrefix + originalName + PathSuffix + "_" + count.ToString() + newExt;
                newPath = Path.Combine(SavePath, newFileName);
                count++;
            }
            // The path is only checked, not created, so two calls before either file is written
            // can return the same path.
            return newPath;
        }
    }
}
