/*
 * A horizontal bar of 16 rectangles in a one-row grid shows a 0..100 level: rises appear at once,
 * while falls are limited to a linear rate measured from the wall-clock time between calls.
 * Segment brushes are reassigned only when the rounded level or the mute flag changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EZmic
{
    /// <summary>VU-metre 16 segments : vert jusqu'a 80 %, ambre, rouge au-dessus de 92 %.</summary>
    public class VuMeter : System.Windows.Controls.Primitives.UniformGrid
    {
        private const int Segments = 16;
        /// <summary>Retombee de 100 % a 0 en 300 ms.</summary>
        private const double ReleaseMs = 300;
        private double displayed;
        /// <summary>
        /// Starts at -1 so the first SetLevel with a level of 0 or more always paints.
        /// </summary>
        private int drawnPercent = -1;
        private bool lastMuted;
        private DateTime lastUpdate = DateTime.UtcNow;
        private readonly Rectangle[] cells = new Rectangle[Segments];

        private static readonly Brush BrushOffSegment = new SolidColorBrush(Color.FromRgb(0x1C, 0x1C, 0x1E));
        private static readonly Brush BrushMutedSegment = new SolidColorBrush(Color.FromRgb(0x3A, 0x3A, 0x3C));
        private static readonly Brush BrushGreenSegment = new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59));
        private static readonly Brush BrushAmberSegment = new SolidColorBrush(Color.FromRgb(0xFF, 0xB0, 0x20));
        private static readonly Brush BrushRedSegment = new SolidColorBrush(Color.FromRgb(0xE3, 0x06, 0x14));

        public VuMeter() : this(8) { }

        public VuMeter(double segmentHeight)
        {
            Rows = 1;
            Columns = Segments;
            Height = segmentHeight;
            for (int i = 0; i < Segments; i++)
            {
                var cell = new Rectangle
                {
                    RadiusX = 1, RadiusY = 1, Margin = new Thickness(0, 0, 2, 0),
                    Fill = BrushOffSegment
                };
                cells[i] = cell;
                Children.Add(cell);
            }
        }

        // Attaque instantanee, retombee lineaire en 300 ms.
        public void SetLevel(int percent) { SetLevel(percent, false); }

        /// <summary>Rendu mute : bargraphe gris clair (#3A3A3C) a la place du vert/ambre/rouge,
        /// la retombee s'applique au gris.</summary>
        public void SetLevel(int percent, bool muted)
        {
            var now = DateTime.UtcNow;
            double elapsedMs = (now - lastUpdate).TotalMilliseconds;
            lastUpdate = now;

            if (percent >= displayed)
                displayed = percent;
            else
                displayed = Math.Max(percent, displayed - elapsedMs * 100.0 / ReleaseMs);

            int shown = (int)Math.Round(displayed);
            if (shown == drawnPercent && muted == lastMuted)
                return;
            drawnPercent = shown;
            lastMuted = muted;

            // Example: shown 50 lights round(0.5*16) = 8 segments; values above 100 light all 16,
            // and values at or below 0 light none.
            int lit = (int)Math.Round(shown / 100.0 * Segments);
            for (int i = 0; i < Segments; i++)
            {
                if (i < lit)
                {
                    if (muted)
                        cells[i].Fill = BrushMutedSegment;
                    else
                    {
                        // With i/16, cells 0 to 12 (ratio up to 0.75) are green, 13 and 14
                        // (0.8125, 0.875) amber, and 15 (0.9375) red.
                        double ratio = (double)i / Segments;
                        cells[i].Fill = ratio > 0.92 ? BrushRedSegment : ratio > 0.80 ? BrushAmberSegment : BrushGreenSegment;
                    }
                }
                else
                    cells[i].Fill = BrushOffSegment;
            }
        }
    }
}
