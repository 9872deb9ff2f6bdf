/*
 * Builds a small status pill: a 7-pixel dot and a label drawn in the given brush, inside a rounded
 * border whose background and outline are translucent tints of that same color.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EZmic
{
    /// <summary>Petits controles reemployes par toutes les cartes.</summary>
    public static class UiKit
    {
        /// <summary>Couleur de la brosse avec l'alpha donne (gris si la brosse n'est pas unie).</summary>
        private static Color WithAlpha(Brush brush, byte alpha)
        {
            var solid = brush as SolidColorBrush;
            // Only a SolidColorBrush has one color to tint; any other brush, such as a gradient,
            // gives a gray tint while the dot and text still use the brush itself.
            var c = solid != null ? solid.Color : Colors.Gray;
            return Color.FromArgb(alpha, c.R, c.G, c.B);
        }

        /// <summary>Pastille d'etat.</summary>
        public static Border Pill(Brush color, string label, bool mono)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = color, VerticalAlignment = VerticalAlignment.Center });
            inner.Children.Add(new TextBlock
            {
                Text = label, Margin = new Thickness(7, 0, 0, 0), FontSize = 11.5,
                FontWeight = FontWeights.SemiBold, Foreground = color,
                FontFamily = mono
                    ? new FontFamily("Cascadia Mono, Consolas, Courier New")
                    : new FontFamily("Segoe UI Variable Text, Segoe UI"),
                VerticalAlignment = VerticalAlignment.Center
            });
            // A corner radius of 999 exceeds half of any pill height, so the ends are always fully
            // round; the fill uses alpha 0x24 and the outline 0x66, making the outline the
            // stronger of the two.
            return new Border
            {
                CornerRadius = new CornerRadius(999), Padding = new Thickness(9, 5, 11, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Background = new SolidColorBrush(WithAlpha(color, 0x24)),
                BorderThickness = new Thickness(1),
                BorderBrush = new SolidColorBrush(WithAlpha(color, 0x66)),
                Child = inner
            };
        }
    }
}
