/*
 * Code-behind for the image enhancement control; it only loads the layout defined in its XAML.
 */
using Microsoft.Win32;
using SharpVectors.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace OBMENO.pages {
    /// <summary>
    /// ImageEnhancement.xaml 的交互逻辑
    /// </summary>
    public partial class ImageEnhancement : UserControl {
        public ImageEnhancement() {
            InitializeComponent();
        }
    }
}
