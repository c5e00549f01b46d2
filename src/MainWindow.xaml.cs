/*
 * Drives the borderless main window. A left navigation list picks which page the central frame
 * shows, and custom buttons minimize, maximize, switch to full screen, open a feedback menu and
 * close the window; closing asks for confirmation while the static App.OverItem flag is false.
 * Edge resizing is done by hand across three mouse handlers that share _resizeDirection and
 * _isResizing. While idle, a mouse move picks the edge and cursor; a press then starts a captured
 * drag, further moves resize the window, and release ends the drag. Full screen saves the previous
 * state and style so the toggle can restore them.
 */
using OBMENO.pages;
using SharpVectors.Converters;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OBMENO.model;
using System;
using System.Linq;
using System.Windows.Media;

namespace OBMENO
{
    public partial class MainWindow
    {
        // 全屏相关变量
        private WindowState _previousWindowState;
        /// <summary>
        /// Hold the window state and style from just before entering full screen, and they are only
        /// meaningful while _isFullScreen is true.
        /// </summary>
        private WindowStyle _previousWindowStyle;
        /// <summary>
        /// Routes the toggle between entering and leaving, so a second click restores the window
        /// instead of overwriting the saved values with the full-screen ones.
        /// </summary>
        private bool _isFullScreen = false;

        // 窗口大小调整相关变量
        private const int RESIZE_BORDER_THICKNESS = 5; // 边框调整区域厚度
        /// <summary>
        /// True only between a left press on an edge and its release. While it is true, mouse moves
        /// resize the window instead of picking the edge again.
        /// </summary>
        private bool _isResizing = false;
        /// <summary>
        /// Written by mouse moves while no resize is running and read by mouse down, so a press
        /// starts a resize only if the last move landed on an edge.
        /// </summary>
        private ResizeDirection _resizeDirection = ResizeDirection.None;

        // 属性：窗口是否展开
        public bool IsExpanded { get; set; } = true;

        /// <summary>
        /// 构造函数：初始化组件、导航菜单和默认页面
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitNavTable();
            if (_mainFrame != null)
            {
                _mainFrame.Navigate(new ImageCompression());
            }
            // Must follow InitNavTable, since index 0 only exists once its entry has been added.
            listbox.SelectedIndex = 0;

            // 注册鼠标事件处理函数（用于窗口大小调整）
            this.MouseDown += Window_MouseDownForResize;
            // These three handlers work as a set: moves track the edge under the pointer, a press
            // starts capture, and release ends it.
            this.MouseMove += Window_MouseMoveForResize;
            this.MouseUp += Window_MouseUpForResize;
        }

        /// <summary>
        /// 初始化导航菜单（左侧导航栏）
        /// </summary>
        private void InitNavTable()
        {
            // Only this one entry is added, so it is the item the constructor selects at index 0.
            // Its Name must match a case in listbox_SelectionChanged to choose a page.
            listbox.Items.Add(new Table() { Name = "魔法压缩", Icon = "images/mfys.svg" });
        }

        /// <summary>
        /// 导航菜单选中项改变事件：根据选中的菜单项切换主页面内容
        /// </summary>
        private void listbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listbox.SelectedItem is Table selectedTable)
            {
                frame_title.Text = selectedTable.Name;
                // Pages are chosen by the Name text, so names here must equal those given in
                // InitNavTable exactly, and an unmatched name falls back to the compression page.
                // Each selection builds a new page object, so a page's state is not kept when
                // switching away and back.
                switch (selectedTable.Name)
                {
                    case "魔法压缩":
                        _mainFrame.Content = new ImageCompression();
                        break;
                    case "拼图工坊":
                        _mainFrame.Content = new ImagePuzzle();
                        break;
                    case "超清术":
                        _mainFrame.Content = new ImageEnhancement();
                        break;
                    case "图片水印":
                        _mainFrame.Content = new ImageWatermark();
                        break;
                    case "列表控件":
                        _mainFrame.Content = new TableLists();
                        break;
                    default:
                        _mainFrame.Content = new ImageCompression(); // 默认页面
                        break;
                }
            }
        }

        /// <summary>
        /// 标题栏拖动窗口（鼠标左键拖动窗口）
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is held down, hence the check.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                this.DragMove();
            }
        }

        private void Image_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {

        }

        /// <summary>
        /// 关闭窗口按钮事件：如果没有图片在压缩或转化中则直接关闭，否则弹出确认框
        /// </summary>
        private void closeButton_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // OverItem starts true in App. When it is true the window closes without asking, and
            // when false the user must confirm through the warning dialog.
            if (App.OverItem)
            {
                this.Close();
            }
            else
            {
                MessageBoxResult result = MessageBox.Show("正在压缩，你确定要关闭吗？", "确认关闭", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// 最小化窗口按钮事件
        /// </summary>
        private void MinimizeWindow_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// 最大化或还原窗口按钮事件
        /// </summary>
        private void MaximizeWindow_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState != WindowState.Maximized)
            {
                this.WindowState = WindowState.Maximized;
                // Square corners while maximized, and the button icon swaps to the shrink image.
                // The restore branch puts back the 10-unit radius and the original icon.
                MinBorder.CornerRadius = new CornerRadius(0);
                qp.Source = new Uri("images/shrink.svg", UriKind.Relative);
            }
            else
            {
                // Reuses the restore handler, which sets the Normal state.
                RestoreWindow_Click(sender, e);
                MinBorder.CornerRadius = new CornerRadius(10);
                qp.Source = new Uri("images/qp.svg", UriKind.Relative);
            }
        }

        /// <summary>
        /// 还原窗口状态按钮事件
        /// </summary>
        private void RestoreWindow_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState != WindowState.Normal)
            {
                this.WindowState = WindowState.Normal;
            }
        }

        /// <summary>
        /// 全屏模式切换按钮事件
        /// </summary>
        private void FullScreen_Click(object sender, RoutedEventArgs e)
        {
            // Entering saves the current state and style before changing them, and leaving
            // restores exactly those. A window that was maximized before full screen therefore
            // comes back maximized.
            if (!_isFullScreen)
            {
                // 进入全屏模式
                _previousWindowState = this.WindowState;
                _previousWindowStyle = this.WindowStyle;
                this.WindowStyle = WindowStyle.None;
                this.WindowState = WindowState.Maximized;
                // Keeps the full-screen window above other windows. Leaving clears it to false
                // whatever its earlier value was.
                this.Topmost = true;
                _isFullScreen = true;
            }
            else
            {
                // 退出全屏模式
                this.WindowStyle = _previousWindowStyle;
                this.WindowState = _previousWindowState;
                this.Topmost = false;
                _isFullScreen = false;
            }
        }

        /// <summary>
        /// 处理快捷键：当按下 Enter 键且当前为全屏状态时退出全屏
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            // Enter only ever leaves full screen: the _isFullScreen check means the reused toggle
            // always takes its exit branch here.
            if (e.Key == Key.Enter && _isFullScreen)
            {
                FullScreen_Click(this, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// 鼠标按下事件：开始窗口大小调整操作
        /// </summary>
        private void Window_MouseDownForResize(object sender, MouseButtonEventArgs e)
        {
            // CaptureMouse keeps move and release events coming to this window even when the
            // pointer leaves it during the drag, which an outward drag needs.
            if (e.LeftButton == MouseButtonState.Pressed && _resizeDirection != ResizeDirection.None)
            {
                _isResizing = true;
                this.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// 鼠标移动事件：处理窗口大小调整或改变光标样式
        /// </summary>
        private void Window_MouseMoveForResize(object sender, MouseEventArgs e)
        {
            // While dragging, each move resizes from the stored direction. Otherwise the move only
            // works out which edge is under the pointer and updates the cursor.
            if (_isResizing)
            {
                Point currentPosition = e.GetPosition(this);
                ResizeWindow(currentPosition);
                e.Handled = true;
            }
            else
            {
                Point mousePosition = e.GetPosition(this);
                ResizeDirection direction = GetResizeDirection(mousePosition);
                _resizeDirection = direction;
                SetCursor(direction);
            }
        }

        /// <summary>
        /// 鼠标释放事件：结束窗口大小调整操作
        /// </summary>
        private void Window_MouseUpForResize(object sender, MouseButtonEventArgs e)
        {
            // Clears both fields and releases capture, so the next move picks the edge from
            // scratch.
            if (_isResizing && e.LeftButton == MouseButtonState.Released)
            {
                _isResizing = false;
                _resizeDirection = ResizeDirection.None;
                this.ReleaseMouseCapture();
                e.Handled = true;
            }
        }


        private void FeedbackMenu_Click(object sender, MouseButtonEventArgs e)
        {
            // 创建 ContextMenu（上下文菜单）
            ContextMenu contextMenu = new ContextMenu();

            // These locally set values take precedence over any matching setters in
            // myContextMenuStyle, which is applied below.
            contextMenu.Background = Brushes.White;//背景色
            contextMenu.Foreground = Brushes.Black; //前景色
            contextMenu.FontSize = 14;              // 字体大小
            contextMenu.BorderThickness = new Thickness(0); // 边框厚度
            contextMenu.Padding = new Thickness(5);         // 内边距
            //加载样式
            contextMenu.Style = (Style)FindResource("myContextMenuStyle");

            // 创建 MenuItem（菜单项）
            MenuItem visitSiteMenuItem = new MenuItem();
            visitSiteMenuItem.Header = "访问官网";          // 菜单项名称
            visitSiteMenuItem.Click += VisitOfficialSite_Click;
                //加载样式
            visitSiteMenuItem.Style = (Style)FindResource("myMenuItemStyle");

            contextMenu.Items.Add(visitSiteMenuItem);

            // 显示上下文菜单
            if (sender is UIElement element)
            {
                
                // Placement is only set when the sender is a UIElement. Any other sender leaves
                // the menu with its default placement.
                contextMenu.Placement = PlacementMode.MousePoint; // 位置模式为鼠标指针
                contextMenu.PlacementTarget = element;            // 菜单显示在传入控件上
                contextMenu.HorizontalOffset = 0;                 // 水平偏移量为0
                contextMenu.VerticalOffset = 0;                   // 垂直偏移量为0
            }

            // A new menu is built on every click. Setting IsOpen shows it, and Handled stops the
            // mouse press from bubbling further.
            contextMenu.IsOpen = true; 
            e.Handled = true;
        }

        /// <summary>
        /// 访问官网
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VisitOfficialSite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the shell open the address in the default browser, because
                // starting a URL directly fails on .NET Core and later. Any failure is caught and
                // shown to the user in a message box.
                Process.Start(new ProcessStartInfo("https://www.product-site.example/obmeno.html")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show($"无法打开官网: {ex.Message}");
            }
        }

        #region 用于窗口大小调整的辅助方法和枚举

        /// <summary>
        /// 根据鼠标位置判断窗口的调整方向
        /// </summary>
        private ResizeDirection GetResizeDirection(Point mousePosition)
        {
            // A maximized window never reports an edge, so no resize cursor appears and no drag
            // can start.
            if (this.WindowState == WindowState.Maximized)
                return ResizeDirection.None;

            // Edges are bands RESIZE_BORDER_THICKNESS units wide inside the window. With
            // ActualWidth 800, X from 795 to 800 counts as the right edge and X from 0 to 5 as the
            // left.
            bool leftEdge = mousePosition.X <= RESIZE_BORDER_THICKNESS;
            bool rightEdge = mousePosition.X >= this.ActualWidth - RESIZE_BORDER_THICKNESS;
            bool topEdge = mousePosition.Y <= RESIZE_BORDER_THICKNESS;
            bool bottomEdge = mousePosition.Y >= this.ActualHeight - RESIZE_BORDER_THICKNESS;

            // Corners are tested before single edges, so a point inside two bands, such as X 2 and
            // Y 3, gives TopLeft and not Left.
            if (leftEdge && topEdge)
                return ResizeDirection.TopLeft;
            else if (rightEdge && topEdge)
                return ResizeDirection.TopRight;
            else if (leftEdge && bottomEdge)
                return ResizeDirection.BottomLeft;
            else if (rightEdge && bottomEdge)
                return ResizeDirection.BottomRight;
            else if (leftEdge)
                return ResizeDirection.Left;
            else if (rightEdge)
                return ResizeDirection.Right;
            else if (topEdge)
                return ResizeDirection.Top;
            else if (bottomEdge)
                return ResizeDirection.Bottom;
            else
                return ResizeDirection.None;
        }

        /// <summary>
        /// 根据调整方向设置鼠标光标样式
        /// </summary>
        private void SetCursor(ResizeDirection direction)
        {
            // Opposite edges share a cursor shape. None falls through to the default arrow, which
            // is how the cursor resets when the pointer leaves an edge.
            switch (direction)
            {
                case ResizeDirection.Left:
                case ResizeDirection.Right:
                    this.Cursor = Cursors.SizeWE;
                    break;
                case ResizeDirection.Top:
                case ResizeDirection.Bottom:
                    this.Cursor = Cursors.SizeNS;
                    break;
                case ResizeDirection.TopLeft:
                case ResizeDirection.BottomRight:
                    this.Cursor = Cursors.SizeNWSE;
                    break;
                case ResizeDirection.TopRight:
                case ResizeDirection.BottomLeft:
                    this.Cursor = Cursors.SizeNESW;
                    break;
                default:
                    this.Cursor = Cursors.Arrow;
                    break;
            }
        }

        /// <summary>
        /// 根据鼠标位置动态调整窗口的大小和位置
        /// </summary>
        private void ResizeWindow(Point mousePosition)
        {
            // 获取当前窗口的位置和大小
            double currentLeft = this.Left;
            double currentTop = this.Top;
            double currentWidth = this.ActualWidth;
            double currentHeight = this.ActualHeight;

            // 初始化新的窗口位置和大小
            double newLeft = currentLeft;
            double newTop = currentTop;
            double newWidth = currentWidth;
            double newHeight = currentHeight;

            // The mouse position is relative to the window, which moves along with a dragged left
            // or top edge, so each event applies only the change since the last one. For example,
            // with Left 100, width 800 and X -20 on the left edge, the width becomes 820 and Left
            // becomes 80. Right and bottom edges take the pointer coordinate directly as the new
            // size.
            switch (_resizeDirection)
            {
                case ResizeDirection.Left:
                    newWidth = currentWidth - mousePosition.X;
                    newLeft = currentLeft + mousePosition.X;
                    break;

                case ResizeDirection.Right:
                    newWidth = mousePosition.X;
                    break;

                case ResizeDirection.Top:
                    newHeight = currentHeight - mousePosition.Y;
                    newTop = currentTop + mousePosition.Y;
                    break;

                case ResizeDirection.Bottom:
                    newHeight = mousePosition.Y;
                    break;

                case ResizeDirection.TopLeft:
                    newWidth = currentWidth - mousePosition.X;
                    newHeight = currentHeight - mousePosition.Y;
                    newLeft = currentLeft + mousePosition.X;
                    newTop = currentTop + mousePosition.Y;
                    break;

                case ResizeDirection.TopRight:
                    newWidth = mousePosition.X;
                    newHeight = currentHeight - mousePosition.Y;
                    newTop = currentTop + mousePosition.Y;
                    break;

                case ResizeDirection.BottomLeft:
                    newWidth = currentWidth - mousePosition.X;
                    newHeight = mousePosition.Y;
                    newLeft = currentLeft + mousePosition.X;
                    break;

                case ResizeDirection.BottomRight:
                    newWidth = mousePosition.X;
                    newHeight = mousePosition.Y;
                    break;
            }

            // 设置窗口最小宽度和高度
            double minWidth = 500; // 最小宽度
            double minHeight = 400; // 最小高度
            // The size is clamped to at least 500 by 400, so a drag past that limit leaves the
            // size at the minimum; a moved left or top edge stops there too, the opposite edge
            // staying put.
            newWidth = Math.Max(minWidth, newWidth);
            newHeight = Math.Max(minHeight, newHeight);
            // Moves the left edge by what the width actually changed. For example, width 520 at
            // Left 100 with X 40 gives a width of 480, which is clamped to 500, so Left becomes
            // 120 and not 140. A move of exactly 0 leaves the position as it was.
            if (newLeft != currentLeft) newLeft = currentLeft + currentWidth - newWidth;
            if (newTop != currentTop) newTop = currentTop + currentHeight - newHeight;

            // 更新窗口的大小和位置
            this.Width = newWidth;
            this.Height = newHeight;
            this.Left = newLeft;
            this.Top = newTop;
        }

        /// <summary>
        /// 窗口大小调整方向枚举
        /// </summary>
        private enum ResizeDirection
        {
            None,
            Left,
            Right,
            Top,
            Bottom,
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        #endregion
    }
}
