// Stand-in for the MaterialDesignThemes library (not served by NuGet here): only the xmlns, PackIcon
// and Snackbar that the program's XAML and code use.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public enum PackIconKind
    {
        Star
    }

    /// <summary>
    /// An icon drawn in its Foreground. Star is a five-pointed star filling the icon's box.
    /// </summary>
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
            "Kind", typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(PackIconKind.Star, FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(16, 16);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ForegroundProperty)
                InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double r = Math.Min(ActualWidth, ActualHeight) / 2;
            Point centre = new Point(ActualWidth / 2, ActualHeight / 2);
            StreamGeometry star = new StreamGeometry();
            using (StreamGeometryContext g = star.Open())
            {
                // Ten corners, alternating between the outer and the inner radius, from the top.
                for (int i = 0; i < 10; i++)
                {
                    double len = i % 2 == 0 ? r : r * 0.4;
                    double angle = Math.PI * i / 5 - Math.PI / 2;
                    Point p = new Point(centre.X + len * Math.Cos(angle), centre.Y + len * Math.Sin(angle));
                    if (i == 0)
                        g.BeginFigure(p, true, true);
                    else
                        g.LineTo(p, true, false);
                }
            }
            dc.DrawGeometry(Foreground, null, star);
        }
    }

    /// <summary>
    /// A place for short messages; it shows its content.
    /// </summary>
    public class Snackbar : ContentControl
    {
    }
}
