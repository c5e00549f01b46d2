/*
 * Static application state: one observable collection of Image items, and the OverItem flag that
 * MainWindow checks before closing.
 */
using System.Collections.ObjectModel; // 必须引用
using System.Windows;
using OBMENO.model;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;

namespace OBMENO
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App
    {
        public static ObservableCollection<Image> GlobalImageItems { get; } = new ObservableCollection<Image>();

        public static bool OverItem { get; set; } = true;
    }
}
