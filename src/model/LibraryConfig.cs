/*
 * Holds the user's compressor choices: an auto-mode flag and quality, plus one config per format
 * that owns its compressor instances. A format's selection is a name string. Until
 * SetSelectedLibraryName is called, the first entry of GetLibraryNames is reported, so JPG
 * defaults to MozJPEG, PNG to Oxipng and GIF to Gifsicle.
 */
using System.Collections.Generic;

namespace OBMENO.model
{
    /// <summary>
    /// 压缩库配置
    /// </summary>
    public class LibraryConfig
    {
        // 自动模式
        public bool AutoMode { get; set; }
        // 自动模式的压缩质量 1-100
        public int AutoQuality { get; set; } = 80;
        public JpgLibraryConfig JpgLibraryConfig { get; } = new();
        public PngLibraryConfig PngLibraryConfig { get; } = new();
        public GifLibraryConfig GifLibraryConfig { get; } = new();
    }

    /// <summary>
    /// 单一格式的库配置，默认选中第一个库
    /// </summary>
    public abstract class FormatLibraryConfig
    {
        private string? _selectedLibraryName;

        public string SelectedLibraryName => _selectedLibraryName ?? GetLibraryNames()[0];

        /// <summary>
        /// The name is stored as given, without being checked against GetLibraryNames. It only
        /// takes effect where it equals some compressor's Name.
        /// </summary>
        public void SetSelectedLibraryName(string name)
        {
            _selectedLibraryName = name;
        }

        public abstract List<string> GetLibraryNames();
    }

    public class JpgLibraryConfig : FormatLibraryConfig
    {
        public MozJPEG MozJPEG { get; } = new();
        public Guetzli Guetzli { get; } = new();

        public override List<string> GetLibraryNames() => [MozJPEG.Name, Guetzli.Name];
    }

    public class PngLibraryConfig : FormatLibraryConfig
    {
        public Oxipng Oxipng { get; } = new();
        public PngQuant PngQuant { get; } = new();

        public override List<string> GetLibraryNames() => [Oxipng.Name, PngQuant.Name];
    }

    public class GifLibraryConfig : FormatLibraryConfig
    {
        public Gifsicle Gifsicle { get; } = new();

        public override List<string> GetLibraryNames() => [Gifsicle.Name];
    }
}
