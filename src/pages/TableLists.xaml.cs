/*
 * Code-behind for the table list control; after loading its XAML, it becomes its own DataContext,
 * so its markup bindings resolve against this control's properties.
 */
using OBMENO.model;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SharpVectors.Converters;
using System.Windows.Threading;

namespace OBMENO.pages {
    /// <summary>
    /// TableLists.xaml 的交互逻辑
    /// </summary>
    public partial class TableLists : UserControl {
        public TableLists() {
            InitializeComponent();
            DataContext = this;
        }
    }
}
