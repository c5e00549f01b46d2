/*
 * Code-behind for a window that only loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;
using MozJpegSharp;

namespace OBMENO
{
    public partial class Test : Window
    {
        public Test()
        {
            InitializeComponent();
        }

    }
}
