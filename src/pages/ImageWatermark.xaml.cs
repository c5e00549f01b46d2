/*
 * Code-behind for the image watermark control; it only loads the layout defined in its XAML.
 */
using Microsoft.Win32;
using SharpVectors.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OBMENO.pages {
    /// <summary>
    /// ImageWatermark.xaml 的交互逻辑
    /// </summary>
    public partial class ImageWatermark : UserControl {
        public ImageWatermark() {
            InitializeComponent();
        }
    }
}
