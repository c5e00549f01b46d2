/*
 * Turns bound values into display values for WPF bindings. Two converters map a ProcessingStatus
 * to a short status label and to a longer tooltip text, and a third turns a color string or an
 * existing brush into a Brush. Each converter works one way only. A value of an unexpected type,
 * including null, gets a fixed fallback from the type check rather than an error.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;
using OBMENO.model;
using System.Globalization;
using System.Windows;

namespace OBMENO
{

    /// <summary>
    /// Maps each ProcessingStatus to a short Chinese label for a status column. A value that is not
    /// a ProcessingStatus, null included, fails the type check and yields the unknown-status label.
    /// </summary>
    public class StatusStringToTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // 确保传入的值是ProcessingStatus类型
            if (!(value is ProcessingStatus))
            {
                return "未知状态";
            }

            // 将值转换为ProcessingStatus类型
            ProcessingStatus statusValue = (ProcessingStatus)value;

            // 使用switch语句来设置value的字符串
            switch (statusValue)
            {
                case ProcessingStatus.Completed:
                    return "已完成";
                case ProcessingStatus.Waiting:
                    return "等待中";
                case ProcessingStatus.Failed:
                    return "失败";
                // Retry is shown with the too-large label, which matches the tooltip converter's
                // message that the output came out bigger than the original file.
                case ProcessingStatus.Retry:
                    return "过大";
                case ProcessingStatus.Compressing:
                    return "正在压缩";
                
                // Reached by an enum value that has no case above, such as one cast from an
                // undefined integer.
                default:
                    return "未知状态";
            }
        }

        /// <summary>
        /// Bindings that use these converters must be one-way, because a write-back from the target
        /// would throw here.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Gives the same statuses a longer explanation for a tooltip. Unknown input returns an empty
    /// string here, where the label converter returns its unknown-status text.
    /// </summary>
    public class StatusStringToTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // 确保传入的值是ProcessingStatus类型
            if (!(value is ProcessingStatus))
            {
                return "";
            }

            // 将值转换为ProcessingStatus类型
            ProcessingStatus statusValue = (ProcessingStatus)value;

            // 使用switch语句来设置value的字符串
            switch (statusValue)
            {
                case ProcessingStatus.Completed:
                    return "图片压缩已完成";
                case ProcessingStatus.Waiting:
                    return "等待压缩处理";
                case ProcessingStatus.Failed:
                    return "压缩过程中发生错误";
                case ProcessingStatus.Retry:
                    return "压缩后文件大小大于原始文件，请调整压缩质量后重试";
                case ProcessingStatus.Compressing:
                    return "文件正在压缩中,请不要关闭";

                default:
                    return "";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }


    /// <summary>
    /// Accepts either a ready Brush or a color string and returns a brush. Null and any other type
    /// fall back to DefaultBrush, which can be set per converter instance.
    /// </summary>
    public class StringToBrushConverter : IValueConverter
    {
        public Brush DefaultBrush { get; set; } = Brushes.Transparent; // 默认背景

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return DefaultBrush;
            if (value is Brush brush) return brush; // 如果已经是Brush，直接返回

            string colorStr = value as string;
            if (colorStr != null)
            {
                // The string must be a form ColorConverter understands, such as "#FF0000" or
                // "Red", and that gives a SolidColorBrush of the color. An unparsable string makes
                // this call throw instead of reaching the DefaultBrush fallback below.
                var colorObj = ColorConverter.ConvertFromString(colorStr);
                if (colorObj is Color color)
                {
                    return new SolidColorBrush(color);
                }
            }
            return DefaultBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }



}
