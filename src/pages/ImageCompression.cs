/*
 * Backs a WPF page where the user adds JPG, PNG and GIF files to the shared App.GlobalImageItems
 * list, then compresses them in a batch; files come from drag and drop, Ctrl+V or a file dialog.
 * The page also picks a compression library and quality for each format. The Current*Quality
 * properties read and write the quality of whichever library is selected in LibraryConfig. Each
 * library change re-runs GetInit on Waiting items so they take up the new settings. Compress_Start
 * starts a coordinator thread that snapshots Waiting items and feeds them to worker threads,
 * ConcurrencyNumer at first, with each finished worker starting the next. Log lines build up in
 * one string that is shown in a text block and rewritten in full to a per-day file under Logs.
 */
using Microsoft.Win32;
using OBMENO.model;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static OBMENO.server.Compress;
using Image = OBMENO.model.Image;

namespace OBMENO.pages
{
    /// <summary>
    /// ImageCompression.xaml 的交互逻辑
    /// </summary>
    public partial class ImageCompression : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Each list returns an empty list instead of null when any config in the chain is missing,
        /// so a bound combo box always gets a list.
        /// </summary>
        public List<string> JpgLibraryNames => LibraryConfig?.JpgLibraryConfig?.GetLibraryNames() ?? new List<string>();
        public List<string> PngLibraryNames => LibraryConfig?.PngLibraryConfig?.GetLibraryNames() ?? new List<string>();
        public List<string> GifLibraryNames => LibraryConfig?.GifLibraryConfig?.GetLibraryNames() ?? new List<string>();

        /// <summary>
        /// Quality of the JPG library that is selected now. For example, with SelectedLibraryName
        /// "Guetzli" both get and set go to Guetzli.Quality.
        /// </summary>
        public int CurrentQuality
        {
            get
            {
                // 50 is also returned for any library name the switch does not match.
                if (LibraryConfig?.JpgLibraryConfig == null) return 50;

                var selectedLibrary = LibraryConfig.JpgLibraryConfig.SelectedLibraryName;
                return selectedLibrary switch
                {
                    "MozJPEG" => LibraryConfig.JpgLibraryConfig.MozJPEG.Quality,
                    "Guetzli" => LibraryConfig.JpgLibraryConfig.Guetzli.Quality,
                    _ => 50
                };
            }
            // A write is dropped when the config is missing or the selected name is neither
            // MozJPEG nor Guetzli.
            set
            {
                if (LibraryConfig?.JpgLibraryConfig == null) return;

                var selectedLibrary = LibraryConfig.JpgLibraryConfig.SelectedLibraryName;
                switch (selectedLibrary)
                {
                    case "MozJPEG":
                        LibraryConfig.JpgLibraryConfig.MozJPEG.Quality = value;
                        break;
                    case "Guetzli":
                        LibraryConfig.JpgLibraryConfig.Guetzli.Quality = value;
                        break;
                }
            }
        }

        /// <summary>
        /// PNG version of CurrentQuality. The name matched is the string "Pngquant" while the
        /// property it maps to is PngQuant. Unmatched names read as 50 and ignore writes.
        /// </summary>
        public int CurrentPngQuality
        {
            get
            {
                if (LibraryConfig?.PngLibraryConfig == null) return 50;

                var selectedLibrary = LibraryConfig.PngLibraryConfig.SelectedLibraryName;
                return selectedLibrary switch
                {
                    "Oxipng" => LibraryConfig.PngLibraryConfig.Oxipng.Quality,
                    "Pngquant" => LibraryConfig.PngLibraryConfig.PngQuant.Quality,
                    _ => 50
                };
            }
            set
            {
                if (LibraryConfig?.PngLibraryConfig == null) return;

                var selectedLibrary = LibraryConfig.PngLibraryConfig.SelectedLibraryName;
                switch (selectedLibrary)
                {
                    case "Oxipng":
                        LibraryConfig.PngLibraryConfig.Oxipng.Quality = value;
                        break;
                    case "Pngquant":
                        LibraryConfig.PngLibraryConfig.PngQuant.Quality = value;
                        break;
                }
            }
        }

        /// <summary>
        /// GIF version with a single library. Any selection other than "Gifsicle" reads as 50 and
        /// ignores writes.
        /// </summary>
        public int CurrentGifQuality
        {
            get
            {
                if (LibraryConfig?.GifLibraryConfig == null) return 50;
                return LibraryConfig.GifLibraryConfig.SelectedLibraryName switch
                {
                    "Gifsicle" => LibraryConfig.GifLibraryConfig.Gifsicle.Quality,
                    _ => 50
                };
            }
            set
            {
                if (LibraryConfig?.GifLibraryConfig == null) return;
                switch (LibraryConfig.GifLibraryConfig.SelectedLibraryName)
                {
                    case "Gifsicle":
                        LibraryConfig.GifLibraryConfig.Gifsicle.Quality = value;
                        break;
                }
            }
        }

        /// <summary>
        /// LibraryConfig is get-only and set where it is declared, so no null guard is needed here.
        /// </summary>
        public int AutoModeQuality
        {
            get => LibraryConfig.AutoQuality;
            set => LibraryConfig.AutoQuality = value;
        }

        /// <summary>
        /// Same collection instance as App.GlobalImageItems, so adding or clearing here changes
        /// that shared list too.
        /// </summary>
        public ObservableCollection<Image> Items { get; } = App.GlobalImageItems;
        /// <summary>
        /// Holds CheckExt, SavePath and ConcurrencyNumer. Compress_Start captures the instance once
        /// at the start of each run.
        /// </summary>
        public Config Config { get; set; } = new();

        /// <summary>
        /// Whole log text for the current day. It is loaded from today's file at startup and
        /// written back in full after every message.
        /// </summary>
        private string logMessages = string.Empty;

        private readonly string _guetzliPath;
        /// <summary>
        /// Maps a type button's Tag ("PNG", "GIF", "JPG") to its settings panel; the keys must
        /// match the Tag strings.
        /// </summary>
        private readonly Dictionary<string, UIElement> _imageControls;
        /// <summary>
        /// Remembers the active format tab, so that switching to advanced mode can show that tab's
        /// panel again.
        /// </summary>
        private Button _selectedTypeButton;

        public LibraryConfig LibraryConfig { get; } = new();
        /// <summary>
        /// All format buttons; each is reset to the unselected style before the clicked one is
        /// highlighted.
        /// </summary>
        private readonly List<Button> _typeButtons = new();
        public ImageCompression()
        {
            Loaded += ImageCompression_Loaded;
            // InitializeComponent has to run first because every named element used below is
            // created by it.
            InitializeComponent();
            // Binding to the page itself exposes the library name lists and quality properties to
            // the XAML.
            DataContext = this;

            // Points the Guetzli settings at guetzli.exe in a Tools folder beside the application.
            _guetzliPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "guetzli.exe");
            LibraryConfig.JpgLibraryConfig.Guetzli.GuetzliPath = _guetzliPath;

            // Runs after every add, remove or clear, keeping the list and the empty-state prompt
            // in step with Items.
            Items.CollectionChanged += (s, e) => UpdateEmptyStateVisibility();

            UpdateUIElementsVisibility();
            UpdateEmptyStateVisibility();
            LoadLogFromFile();
            // Each format radio writes its output extension into Config.CheckExt when it becomes
            // checked.
            formatJpg.Checked += (s, e) => { if (formatJpg.IsChecked == true) Config.CheckExt = "jpg"; };
            formatPng.Checked += (s, e) => { if (formatPng.IsChecked == true) Config.CheckExt = "png"; };
            formatGif.Checked += (s, e) => { if (formatGif.IsChecked == true) Config.CheckExt = "gif"; };
            formatWebp.Checked += (s, e) => { if (formatWebp.IsChecked == true) Config.CheckExt = "webp"; };
            // Sets the starting extension to jpg, whatever the radios show when the XAML loads.
            Config.CheckExt = "jpg";
            _imageControls = new Dictionary<string, UIElement>
            {
                { "PNG", PNG },
                { "GIF", GIF },
                { "JPG", JPG }
            };
            _typeButtons.AddRange([btnGIF, btnJPG, btnPNG]);
            _selectedTypeButton = btnJPG;
            // The JPG panel is shown here but is hidden again straight away by
            // SetModeControlsEnabled(false). It reappears through _selectedTypeButton once
            // advanced mode is chosen.
            JPG.Visibility = Visibility.Visible;
            btnJPG.Style = (Style)FindResource("ImageTypeCheckBase");
            // The page starts in automatic mode, with the type list and every format panel
            // collapsed.
            SetModeControlsEnabled(false);
            RefreshDataGrid();
            FullRefreshDataGrid();
        }

        /// <summary>
        /// true selects advanced mode and false selects automatic mode. Besides changing which
        /// controls are visible, this sets LibraryConfig.AutoMode, which the compression settings
        /// carry.
        /// </summary>
        private void SetModeControlsEnabled(bool enabled)
        {
            if (enabled)
            {
                TypeLists?.SetValue(VisibilityProperty, Visibility.Visible);
                autoMode.Visibility = Visibility.Collapsed;

                // Only the panel of the remembered tab is shown. A button with no Tag, or with a
                // Tag that has no panel, leaves every panel hidden.
                var currentTag = _selectedTypeButton.Tag as string;
                if (currentTag != null && _imageControls.TryGetValue(currentTag, out var control))
                {
                    control.Visibility = Visibility.Visible;
                }
                LibraryConfig.AutoMode = false;
            }
            else
            {
                // In automatic mode every format panel is collapsed, whichever tab was last
                // selected.
                TypeLists?.SetValue(VisibilityProperty, Visibility.Collapsed);
                autoMode.Visibility = Visibility.Visible;

                foreach (var control in _imageControls.Values)
                {
                    control.Visibility = Visibility.Collapsed;
                }
                LibraryConfig.AutoMode = true;
            }
        }
        /// <summary>
        /// Selects a format tab: it restyles the buttons, records the clicked one and shows only
        /// its panel.
        /// </summary>
        private void Type_Click(object sender, RoutedEventArgs e)
        {
           
            // Clicks from anything other than a Button with a string Tag are ignored, so styles
            // and panels stay as they were.
            if (sender is not Button clickedButton || clickedButton.Tag is not string type)
            {
              
                return;
            }

            foreach (var button in _typeButtons)
            {
                button.Style = (Style)FindResource("ImageTypeBase");
            }
            clickedButton.Style = (Style)FindResource("ImageTypeCheckBase");
            _selectedTypeButton = clickedButton;
            foreach (var control in _imageControls.Values)
            {
                control.Visibility = Visibility.Collapsed;
            }
            // An unknown Tag is still recorded as the selected button, but all panels stay hidden.
            if (_imageControls.TryGetValue(type, out var selectedControl))
            {
                selectedControl.Visibility = Visibility.Visible;
            }
            UpdateUIElementsVisibility();
        }
        /// <summary>
        /// Sets which setting groups are visible from the libraries that are selected now. The null
        /// checks let it run when a named element is not assigned yet, for example from a selection
        /// event raised while the XAML is still loading.
        /// </summary>
        private void UpdateUIElementsVisibility()
        {
            // When no PNG library is selected, pngInfo keeps its visibility. Otherwise it is shown
            // only when the selection equals Oxipng.Name.
            if (LibraryConfig.PngLibraryConfig.SelectedLibraryName != null)
            {

                pngInfo?.SetValue(VisibilityProperty, Visibility.Collapsed);
                if (LibraryConfig.PngLibraryConfig.SelectedLibraryName == LibraryConfig.PngLibraryConfig.Oxipng.Name)
                {

                    pngInfo?.SetValue(VisibilityProperty, Visibility.Visible);
                }
            }

            if (compressLibraryComboBox == null) return;

            // For example, "MozJPEG" hides the size-limit and resize groups. Any other name, or no
            // selection, shows them. The quality group is always shown.
            var selectedLibrary = compressLibraryComboBox.SelectedItem?.ToString() ?? string.Empty;
            bool isMozJpegOrGuetzliSelected = selectedLibrary == "MozJPEG" || selectedLibrary == "Guetzli";

            qualityControlGrid?.SetValue(VisibilityProperty, Visibility.Visible);
            sizeLimitControlGrid?.SetValue(VisibilityProperty, isMozJpegOrGuetzliSelected ? Visibility.Collapsed : Visibility.Visible);
            resizeControlGrid?.SetValue(VisibilityProperty, isMozJpegOrGuetzliSelected ? Visibility.Collapsed : Visibility.Visible);
        }
        /// <summary>
        /// Stores the new JPG library and moves the slider to that library's own saved quality, so
        /// each library keeps its own setting.
        /// </summary>
        private void CompressLibraryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox &&
                comboBox.SelectedItem != null &&
                LibraryConfig != null && LibraryConfig.JpgLibraryConfig != null)
            {
                var selectedLibrary = comboBox.SelectedItem.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(selectedLibrary))
                {
                    LibraryConfig.JpgLibraryConfig.SetSelectedLibraryName(selectedLibrary);
                    qualitySlider.Value = CurrentQuality;
                }
            }
    
            // Only Waiting items are re-initialised. Items that are compressing, done, failed or
            // marked Retry keep their state and settings.
            foreach (var item in Items.Where(item => item.Status == ProcessingStatus.Waiting))
            {
                if (LibraryConfig != null)
                {
                    item.GetInit(LibraryConfig);
                }
            }

            RefreshDataGrid();
            UpdateUIElementsVisibility();

        }

        /// <summary>
        /// PNG version of the JPG handler. The slider is checked for null because this can run
        /// before that element has been created.
        /// </summary>
        private void PngCompressLibraryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox &&
                comboBox.SelectedItem != null &&
                LibraryConfig != null && LibraryConfig.PngLibraryConfig != null)
            {
                string selectedLibrary = comboBox.SelectedItem.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(selectedLibrary))
                {
                    LibraryConfig.PngLibraryConfig.SetSelectedLibraryName(selectedLibrary);
                 
                    if (pngQualitySlider != null)
                        pngQualitySlider.Value = CurrentPngQuality;
                }
            }
              
            foreach (var item in Items.Where(item => item.Status == ProcessingStatus.Waiting))
            {
                if (LibraryConfig != null)
                {
                    item.GetInit(LibraryConfig);
                }
            }
          
            RefreshDataGrid();
            UpdateUIElementsVisibility();
        }
        /// <summary>
        /// GIF version of the same handler: it stores the selection, syncs the slider and
        /// re-initialises Waiting items.
        /// </summary>
        private void GifCompressLibraryComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox &&
                comboBox.SelectedItem != null &&
                LibraryConfig != null && LibraryConfig.GifLibraryConfig != null)
            {
                string selectedLibrary = comboBox.SelectedItem.ToString() ?? string.Empty;
                if (!string.IsNullOrEmpty(selectedLibrary))
                {
                    LibraryConfig.GifLibraryConfig.SetSelectedLibraryName(selectedLibrary);  
                    if (gifQualitySlider != null)
                        gifQualitySlider.Value = CurrentGifQuality;
                }
            }
        
            foreach (var item in Items.Where(item => item.Status == ProcessingStatus.Waiting))
            {
                if (LibraryConfig != null)
                {
                    item.GetInit(LibraryConfig);
                }
            }
         
            RefreshDataGrid();
            UpdateUIElementsVisibility();
        }
        /// <summary>
        /// Can be called from any thread. Off the UI thread it blocks while the call is re-run on
        /// the Dispatcher, so ProcessLog always touches the text block on its own thread.
        /// </summary>
        public void AddLog(string message)
        {
            if (Dispatcher.CheckAccess())
            {
                ProcessLog(message);
            }
            else
            {
                Dispatcher.Invoke(() => AddLog(message));
            }
        }

     
        /// <summary>
        /// If the text block is missing, the message is dropped completely, including from the
        /// file.
        /// </summary>
        private void ProcessLog(string message)
        {
            if (logTextBlock == null) return;

            string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Each entry has the form "message---yyyy-MM-dd HH:mm:ss" plus a newline, added to the
            // end of the whole log.
            logMessages += $"{message}---{timestamp}\n";
            logTextBlock.Text = logMessages;

            // The file is rewritten with the full log on every message, so the cost of each write
            // grows with the day's log.
            SaveLogToFile();

            // Adding a Run and updating the layout before ScrollToEnd brings the new text into the
            // scroll extent. Any error in this step is ignored so logging itself never fails.
            try
            {
                logTextBlock.Inlines.Add(new Run(string.Empty));
                logTextBlock.UpdateLayout();
                logScrollViewer?.ScrollToEnd();
            }
            catch (Exception)
            {
             
            }
        }

      
        /// <summary>
        /// Overwrites today's file with the full in-memory log. Because the name takes the current
        /// date, text built up before midnight is written into the next day's file. Errors are
        /// ignored.
        /// </summary>
        private void SaveLogToFile()
        {
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);
                var logFileName = $"ImageCompression_{DateTime.Now:yyyyMMdd}.log";
                var logFilePath = Path.Combine(logDir, logFileName);
                File.WriteAllText(logFilePath, logMessages);
            }
            catch (Exception)
            {
             
            }
        }
        /// <summary>
        /// Reading today's file into logMessages is what keeps earlier entries from the same day.
        /// Without it, the next SaveLogToFile would overwrite them.
        /// </summary>
        private void LoadLogFromFile()
        {
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                // A missing Logs folder means there is nothing to load, so the folder is created
                // and the method returns.
                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                    return;
                }

                var logFileName = $"ImageCompression_{DateTime.Now:yyyyMMdd}.log";
                var logFilePath = Path.Combine(logDir, logFileName);
                if (File.Exists(logFilePath))
                {
                    logMessages = File.ReadAllText(logFilePath);
                    logTextBlock.Text = logMessages;
                }
            }
            catch (Exception)
            {
               
            }
        }

        /// <summary>
        /// Clears only memory and the display. The file keeps its text until the next AddLog
        /// rewrites it with only the new entries.
        /// </summary>
        public void ClearLog(object sender, RoutedEventArgs e)
        {
            if (logTextBlock != null)
            {
                logMessages = string.Empty;
                logTextBlock.Text = string.Empty;
            }
        }
        private void ModeButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button clickedButton)
            {
                return;
            }

            ResetModeButtonsStyle();
            SetActiveButtonStyle(clickedButton);

            // Only autoModeButton means automatic mode; any other button that uses this handler
            // turns on advanced mode.
            bool isAutoMode = clickedButton == autoModeButton;
            SetModeControlsEnabled(!isAutoMode);
        }

        /// <summary>
        /// Both mode buttons get the inactive colours first, then the clicked one is painted
        /// active. Fresh brushes are created on every call.
        /// </summary>
        private void ResetModeButtonsStyle()
        {
            var inactiveBackground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(241, 243, 245));
            var inactiveForeground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(33, 37, 41));

            autoModeButton?.SetValue(Control.BackgroundProperty, inactiveBackground);
            autoModeButton?.SetValue(Control.ForegroundProperty, inactiveForeground);
            advancedModeButton?.SetValue(Control.BackgroundProperty, inactiveBackground);
            advancedModeButton?.SetValue(Control.ForegroundProperty, inactiveForeground);
        }

        private static void SetActiveButtonStyle(Button button)
        {
            button.Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0, 120, 212));
            button.Foreground = System.Windows.Media.Brushes.White;
        }

        /// <summary>
        /// Exactly one of the list and the empty-state prompt is visible, depending on whether
        /// Items has any entries.
        /// </summary>
        private void UpdateEmptyStateVisibility()
        {
            bool hasItems = Items.Count > 0;
            dataListView.Visibility = hasItems ? Visibility.Visible : Visibility.Collapsed;
            emptyStateBorder.Visibility = hasItems ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// Clearing raises CollectionChanged, which brings back the empty-state prompt.
        /// </summary>
        private void ClearData_Click(object sender, RoutedEventArgs e)
        {
                Items.Clear();
        }
     
        /// <summary>
        /// Drag over is accepted everywhere on the page. Marking it handled during the preview
        /// phase stops child controls from refusing the drop.
        /// </summary>
        private void Page_PreviewDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll;
            e.Handled = true;
        }

    
        /// <summary>
        /// Same acceptance on entry, so the cursor shows a drop is allowed as soon as the drag
        /// arrives.
        /// </summary>
        private void Page_PreviewDragEnter(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Scroll;
            e.Handled = true;
        }

  
        /// <summary>
        /// Exact match against lower-case extensions, so callers must lower-case first. For
        /// example, "photo.JPEG" gives ".jpeg" and is accepted, while ".bmp" is rejected.
        /// </summary>
        private static bool IsImageFile(string extension)
        {
            string[] imageExtensions = [".png", ".jpg", ".jpeg", ".gif"];
            return imageExtensions.Contains(extension);
        }

        /// <summary>
        /// A double-click anywhere on the page opens the file dialog, unless the click came from a
        /// Button or from inside one.
        /// </summary>
        private void Page_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                if (e.OriginalSource is FrameworkElement element)
                {
                    if (element is Button)
                    {
                        return;
                    }
                    // Walks up the visual tree from the clicked element. Reaching a Button
                    // ancestor cancels the dialog; reaching the root with no Button lets it open.
                    DependencyObject parent = element;
                    while (parent != null && parent is not Button)
                    {
                        parent = VisualTreeHelper.GetParent(parent);
                    }
                    if (parent is Button)
                    {
                        return;
                    }
                }
                // If the source is not a FrameworkElement, the button check is skipped and the
                // dialog opens.
                OpenFileDialog();
            }
        }
    
        /// <summary>
        /// On the empty-state prompt a double-click always opens the dialog, since no buttons need
        /// excluding there.
        /// </summary>
        private void EmptyStateBorder_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                OpenFileDialog();
            }
        }
      
        /// <summary>
        /// The filter lists the same extensions that IsImageFile accepts, so chosen files pass the
        /// extension check.
        /// </summary>
        private void OpenFileDialog()
        {
            try
            {
                OpenFileDialog openFileDialog = new()
                {
                    Title = "选择图片文件",
                    Filter = "图片文件|*.jpg;*.jpeg;*.png;*.gif",
                    Multiselect = true
                };

                // The success entry is logged whenever the dialog is confirmed, even if every file
                // was already listed and skipped.
                if (openFileDialog.ShowDialog() == true)
                {
                    ProcessDroppedFiles(openFileDialog.FileNames);
                    RefreshDataGrid();
                    AddLog("图片添加成功");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"选择文件失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Page_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The modifier test masks only Control, so Ctrl+Shift+V also pastes.
            if (e.Key == System.Windows.Input.Key.V &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                System.Windows.Input.ModifierKeys.Control)
            {
                HandlePaste();
            }
        }

        private void EmptyStateBorder_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.V &&
                (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) ==
                System.Windows.Input.ModifierKeys.Control)
            {
                HandlePaste();
            }
        }

        /// <summary>
        /// A file list on the clipboard takes priority over a bitmap. A bitmap is first saved as a
        /// PNG file and then added like a dropped file.
        /// </summary>
        private void HandlePaste()
        {
            try
            {
                System.Windows.IDataObject clipboardData = System.Windows.Clipboard.GetDataObject();

                // Both paths go through ProcessDroppedFiles, so pasted files get the same
                // extension and duplicate checks.
                if (clipboardData.GetDataPresent(System.Windows.DataFormats.FileDrop))
                {
                    var files = (string[])clipboardData.GetData(System.Windows.DataFormats.FileDrop);
                    ProcessDroppedFiles(files);
                    RefreshDataGrid();
                    AddLog("粘贴图片成功");
                }
                else if (clipboardData.GetDataPresent(System.Windows.DataFormats.Bitmap))
                {
                    // An empty saved path means the bitmap could not be written, so nothing is
                    // added and nothing is logged.
                    var bitmapSource = (System.Windows.Media.ImageSource)clipboardData.GetData(System.Windows.DataFormats.Bitmap);
                    string savedPath = SaveImageFromClipboard(bitmapSource);
                    if (!string.IsNullOrEmpty(savedPath))
                    {
                        ProcessDroppedFiles(new[] { savedPath });
                        RefreshDataGrid();
                        AddLog("粘贴图片成功");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"粘贴图片失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Encodes the clipboard image as PNG in a Temp folder beside the application and returns
        /// the file path.
        /// </summary>
        private string SaveImageFromClipboard(System.Windows.Media.ImageSource imageSource)
        {
            try
            {
                var tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
                Directory.CreateDirectory(tempDir);

                // The name includes a timestamp down to the second.
                var tempPath = Path.Combine(tempDir, $"clipboard_image_{DateTime.Now:yyyyMMddHHmmss}.png");

                if (imageSource is System.Windows.Media.Imaging.BitmapSource bitmapSource)
                {
                    using var fileStream = new FileStream(tempPath, FileMode.Create);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmapSource));
                    encoder.Save(fileStream);

                    return tempPath;
                }

                // Image sources that are not BitmapSource cannot be encoded here, so they return
                // the empty string, the same as on failure.
                return string.Empty;
            }
            catch (Exception)
            {
          
                return string.Empty;
            }
        }

        /// <summary>
        /// Only file drops are handled. The event is always marked handled, so other drop formats
        /// are ignored without error.
        /// </summary>
        private void Page_PreviewDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                ProcessDroppedFiles(files);
                RefreshDataGrid();
                // Logs when any files were dropped, even if all of them were filtered out.
                if (files.Length > 0)
                {
                    AddLog("图片添加成功");
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Adds each path that has an accepted extension and is not already in Items by exact
        /// OriginalPath. The new item is initialised with the current LibraryConfig before it is
        /// added.
        /// </summary>
        private void ProcessDroppedFiles(string[] files)
        {
            foreach (var filePath in files)
            {
                try
                {
                    // The extension is lower-cased for IsImageFile. The duplicate check compares
                    // the full path string as given.
                    if (IsImageFile(Path.GetExtension(filePath).ToLower()) &&
                        !Items.Any(i => i.OriginalPath == filePath))
                    {
                        var imageItem = new Image { OriginalPath = filePath };
                        // Initialising before Add means the grid never shows an item without its
                        // library settings.
                        imageItem.GetInit(LibraryConfig);
                        Items.Add(imageItem);
                    }
                }
                catch (Exception)
                {
                    
                }
            }

            // Column widths are recalculated once after the whole batch, not once per file.
            FullRefreshDataGrid();
        }

        private void ImageCompression_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued at Loaded priority so it runs after the current loading work, once the combo
            // boxes have their starting selections.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RefreshDataGrid();
                UpdateUIElementsVisibility();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void RefreshDataGrid()
        {
            // Rebuilds the rows from Items so changes to status and paths appear. UpdateLayout
            // applies them at once.
            dataListView.Items.Refresh();
            dataListView.UpdateLayout();
        }

        private void FullRefreshDataGrid()
        {
            RefreshDataGrid();
            UpdateDataGridColumnWidths();
        }

        private void UpdateDataGridColumnWidths()
        {
            foreach (var column in dataListView.Columns)
            {
             
                // Only template columns are reset to Auto so they fit the new content. Other
                // columns keep their widths.
                if (column is DataGridTemplateColumn)
                {
                    column.Width = DataGridLength.Auto;
                }
            }
        }

        /// <summary>
        /// Picks a save folder by using a file dialog with a placeholder file name; the folder of
        /// the returned path becomes Config.SavePath.
        /// </summary>
        private void OpenSaveDir(object sender, MouseButtonEventArgs e)
        {
            try
            {
                OpenFileDialog openFileDialog = new()
                {
                    Title = "选择图片保存目录",
                };

                openFileDialog.InitialDirectory = Config.SavePath;
                // With name validation and the file-exists check off, the user can confirm the
                // placeholder name in any folder.
                openFileDialog.ValidateNames = false;
                openFileDialog.CheckFileExists = false;
                openFileDialog.CheckPathExists = true;
                openFileDialog.FileName = "选择文件夹";

                if (openFileDialog.ShowDialog() == true)
                {
                    string filePath = openFileDialog.FileName;
                    string? folderPath = Path.GetDirectoryName(filePath);

                    if (!string.IsNullOrEmpty(folderPath))
                    {
                        Config.SavePath = folderPath;

                        // Clearing and resetting DataContext makes every binding read
                        // Config.SavePath again.
                        DataContext = null;
                        DataContext = this;
                    }
                }
            }
            catch (Exception ex)
            {
             
                System.Windows.MessageBox.Show($"选择保存目录失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Runs on the UI thread. It captures the button, its label, Config and LibraryConfig, then
        /// does all compression on background threads so the UI stays responsive.
        /// </summary>
        private void Compress_Start(object sender, RoutedEventArgs e)
        {
            Button? startButton = sender as Button;
            string originalContent = startButton?.Content.ToString() ?? "开始";
            var currentConfig = Config;
            LibraryConfig currentLibraryConfig = LibraryConfig;

            if (startButton != null)
            {
                startButton.Content = "处理中....";
                startButton.IsEnabled = false;
                // App.OverItem stays false while a run is in progress and is set back to true in
                // the final UI-thread block.
                App.OverItem = false;
            }

            Thread compressThread = new Thread(() =>
            {
                DateTime startTime = DateTime.UtcNow;
                DateTime lastUpdateTime = DateTime.MinValue;

                try
                {
                    // A one-time snapshot of Waiting items, taken on the UI thread that adds to
                    // Items. Files added or reset to Waiting after this point are not part of
                    // this run.
                    var waitingItems = Application.Current.Dispatcher.Invoke(() => Items.Where(item => item.Status == ProcessingStatus.Waiting).ToList());

                    // With no Waiting items, the thread goes straight to the finally block and
                    // restores the button.
                    if (waitingItems.Any())
                    {
                        int concurrencyNumber = Config.ConcurrencyNumer;

                        var threadList = new List<Thread>();

                        // 使用串行队列来限制并发数，避免创建过多线程
                        var waitingQueue = new Queue<Image>(waitingItems);                     
                      
                        // One count per snapshot item. Each worker signals exactly once in its
                        // finally block, so Wait returns only when every item has finished, failed
                        // or thrown.
                        var countdownEvent = new CountdownEvent(waitingItems.Count);

                        // 启动初始的并发工作线程
                        for (int i = 0; i < concurrencyNumber && waitingQueue.Count > 0; i++)
                        {
                            // For example, 5 items with a concurrency of 2 start items 1 and 2
                            // here. Items 3 to 5 stay queued until workers finish.
                            ProcessQueue(waitingQueue.Dequeue(), currentConfig, currentLibraryConfig);
                        }

                        // 等待所有任务完成
                        countdownEvent.Wait();

                        TimeSpan totalTime = DateTime.UtcNow - startTime;     
                      
                        // 启动线程处理队列的方法
                        void ProcessQueue(Image item, Config config, LibraryConfig libraryConfig)
                        {
                            var thread = new Thread(() =>
                            {
                                try
                                {
                                    ProcessImageCompressionSync(item, config, libraryConfig);

                                    // 限制UI更新频率，避免过度刷新
                                    DateTime now = DateTime.Now;
                                    // lastUpdateTime is shared by all workers and starts at
                                    // DateTime.MinValue, so the first completion always refreshes.
                                    // For example, completions at 0, 150 and 260 ms refresh at 0
                                    // and 260.
                                    if ((now - lastUpdateTime).TotalMilliseconds > 200)
                                    {
                                        lastUpdateTime = now;
                                        Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            dataListView.Items.Refresh();
                                            FullRefreshDataGrid();
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Setting Failed on the UI thread keeps status changes on the
                                    // thread that shows them.
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        AddLog($"图片压缩错误: {ex.Message}");
                                        item.Status = ProcessingStatus.Failed;
                                    });
                                }
                                finally
                                {
                                    // 当前线程完成后，从队列取下一个任务
                                    Image? nextItem = null;
                                    // Several workers can finish at the same moment, so taking the
                                    // next item is locked on the queue itself.
                                    lock (waitingQueue)
                                    {
                                        if (waitingQueue.Count > 0)
                                        {
                                            nextItem = waitingQueue.Dequeue();
                                        }
                                    }

                                    // 如果有下一个任务，继续处理
                                    if (nextItem != null)
                                    {
                                        // Starting the successor here keeps roughly
                                        // ConcurrencyNumer items in flight until the queue is
                                        // empty.
                                        ProcessQueue(nextItem, config, libraryConfig);
                                    }

                                    // Each item's count is released only after its successor has
                                    // been started.
                                    countdownEvent.Signal();
                                }
                            });

                            // Background threads do not keep the process alive if the window
                            // closes during a run.
                            thread.IsBackground = true;
                            lock (threadList)
                            {
                                threadList.Add(thread);
                            }
                            thread.Start();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reports errors raised while taking the snapshot or coordinating the workers,
                    // not errors from single items.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AddLog($"压缩错误:{ex.Message} 错误:{MessageBoxButton.OK} 异常:{MessageBoxImage.Error}");
                    });
                }
                finally
                {
                    // The button is always restored here, on success or on error, and the grid is
                    // refreshed one final time.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (startButton != null)
                        {
                            startButton.Content = originalContent;
                            startButton.IsEnabled = true;
                            App.OverItem = true;
                        }
                        RefreshDataGrid();
                        FullRefreshDataGrid();
                    });
                }
            });

            compressThread.IsBackground = true;
            compressThread.Start();
        }

   
        /// <summary>
        /// Runs on a worker thread. It marks the item Compressing, compresses it, then calls
        /// GetInit again so the item's status and paths reflect the result. All UI and status
        /// changes go through the Dispatcher.
        /// </summary>
        private void ProcessImageCompressionSync(
            Image item,
            Config config,
            LibraryConfig libraryConfig)
        {
            try
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    item.Status = ProcessingStatus.Compressing;
                    dataListView.Items.Refresh();
                    FullRefreshDataGrid();
                });

                // Blocks this worker until StartCompress finishes.
                string result = ExecuteCompressionSync(config, item, libraryConfig);

                // Re-initialising after compression is what decides the item's state when it is
                // checked below.
                item.GetInit(libraryConfig);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    AddLog(result);

                    // If the item is still Waiting and has no converted path, the output was not
                    // kept. It is marked Retry and a log entry tells the user to change the
                    // quality.
                    if (item.Status == ProcessingStatus.Waiting && item.ConvertedPath == "")
                    {
                        item.Status = ProcessingStatus.Retry;
                        AddLog("图片 " + Path.GetFileName(item.OriginalPath) + " 压缩后大于原图,请调整压缩质量");
                    }
                });
            }
            catch (Exception ex)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AddLog($"意外错误: {ex.Message}");
                    item.Status = ProcessingStatus.Failed;
                });
            }
        }

        private string ExecuteCompressionSync(Config config, Image image, LibraryConfig libraryConfig)
        {
            // Runs StartCompress on the thread pool and blocks on Result. A failure inside comes
            // out as an AggregateException, which the caller catches and logs.
            return Task.Run(() => StartCompress(config, image, libraryConfig)).Result;
        }

        /// <summary>
        /// Async form of the per-item step. Unlike the synchronous path, it sets Status without the
        /// Dispatcher and does not apply the Retry check.
        /// </summary>
        private async Task ProcessImageCompression(
            Image item,
            Config config,
            LibraryConfig libraryConfig)
        {
            try
            {
                string result = await ExecuteCompression(config, item, libraryConfig);
                item.GetInit(libraryConfig);

                AddLog(result);
            }
            catch (Exception ex)
            {
           
                AddLog($"意外错误: {ex.Message}");
                item.Status = ProcessingStatus.Failed;
            }
        }

        /// <summary>
        /// Passes the StartCompress task straight through.
        /// </summary>
        private async Task<string> ExecuteCompression(Config config, Image image, LibraryConfig libraryConfig)
        {
            return await StartCompress(config, image, libraryConfig);
        }

        /// <summary>
        /// Allows only input that keeps the concurrency box an integer from 1 to 999.
        /// </summary>
        private void ConcurrencyTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            // Rejects non-digit characters such as "-" or "a" before looking at the whole text.
            if (!int.TryParse(e.Text, out int inputValue))
            {
                e.Handled = true;
                return;
            }

            if (sender is not TextBox textBox) return;

            string currentText = textBox.Text ?? string.Empty;
            int caretIndex = textBox.SelectionStart;

            // Builds the text as it would be after inserting at the caret. For example, "99" plus
            // "9" gives "999", which is allowed; one more "9" gives "9999", which is rejected. A
            // "0" typed into an empty box is rejected as 0.
            string newText = currentText.Insert(caretIndex, e.Text);

            if (!int.TryParse(newText, out int newValue) || newValue < 1 || newValue > 999)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancels any paste that is not text, or whose text is not a whole number from 1 to 999.
        /// </summary>
        private void ConcurrencyTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            if (sender == null || e == null)
            {
                return;
            }

            if (!e.DataObject.GetDataPresent(typeof(string)))
            {
                e.CancelCommand();
                return;
            }

            string pasteText = e.DataObject.GetData(typeof(string)) as string ?? string.Empty;

            if (!int.TryParse(pasteText, out int pastedValue))
            {
                e.CancelCommand();
                return;
            }

            // Only the pasted text is checked here, not the text the box would have after the
            // paste.
            if (pastedValue < 1 || pastedValue > 999)
            {
                e.CancelCommand();
            }
        }

        /// <summary>
        /// The row's Image comes from the clicked element's DataContext. Explorer opens on its
        /// folder with the file selected.
        /// </summary>
        private void OpenFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement element && element.DataContext is Image item)
                {
                    // 确定要打开的文件路径：优先显示转换后的文件，如果没有则显示原始文件
                    string filePathToOpen = string.Empty;

                    // A converted path that is set but no longer exists on disk falls back to the
                    // original file. If neither exists, nothing opens.
                    if (!string.IsNullOrEmpty(item.ConvertedPath) && File.Exists(item.ConvertedPath))
                    {
                        filePathToOpen = item.ConvertedPath;
                    }
                    else if (!string.IsNullOrEmpty(item.OriginalPath) && File.Exists(item.OriginalPath))
                    {
                        filePathToOpen = item.OriginalPath;
                    }

                    if (!string.IsNullOrEmpty(filePathToOpen))
                    {
                        // 打开文件所在文件夹并选中该文件
                        string? folderPath = Path.GetDirectoryName(filePathToOpen);
                        if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
                        {
                            // The "/select," argument makes Explorer highlight the file. The path
                            // is quoted so spaces do not split it.
                            var processInfo = new ProcessStartInfo
                            {
                                FileName = "explorer.exe",
                                Arguments = $"/select, \"{filePathToOpen}\"",
                                UseShellExecute = true
                            };
                            Process.Start(processInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"打开文件夹失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Creating the folder first means there is always a folder to open, even before any log
        /// has been written.
        /// </summary>
        private void OpenLogFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
                Directory.CreateDirectory(logDir);

                // Shell execute on a folder path opens it in the default file browser.
                var processInfo = new ProcessStartInfo
                {
                    FileName = logDir,
                    UseShellExecute = true
                };
                Process.Start(processInfo);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show($"打开日志文件夹失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

    }
}
