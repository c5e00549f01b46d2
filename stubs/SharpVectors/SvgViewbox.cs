// Stand-in for SharpVectors' SvgViewbox (the SVG renderer is not served by any registry here):
// a WPF element with a bindable Source URI that draws nothing.
using System;
using System.Windows;
using System.Windows.Controls;

namespace SharpVectors.Converters
{
    public class SvgViewbox : Viewbox
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(Uri), typeof(SvgViewbox));

        public Uri? Source
        {
            get => (Uri?)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }
    }
}
