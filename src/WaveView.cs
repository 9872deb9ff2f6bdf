using System;
using System.Windows;
using System.Windows.Media;

namespace EZmic
{
    /// <summary>
    /// Forme d'onde du niveau, defilante de droite a gauche : bande quasi
    /// plate au calme, elle gonfle aux rafales.
    /// </summary>
    public class WaveView : FrameworkElement
    {
        /// <summary>
        /// 300 samples span the full width, with one Push per sample.
        /// </summary>
        private const int Samples = 300;
        /// <summary>Demi-amplitude max a pleine echelle, en fraction de la hauteur.</summary>
        private const double Envelope = 0.46;
        /// <summary>Demi-epaisseur minimale en pixels : le trait du zero reste toujours visible.</summary>
        private const double Floor = 0.6;

        /// <summary>
        /// A circular buffer that is overwritten in place, with no allocation per Push.
        /// </summary>
        private readonly double[] ring = new double[Samples];
        private int head;
        private Brush fill = Brushes.Red;
        private Pen zeroPen;
        private Brush nowBrush = Brushes.Red;

        public WaveView()
        {
            // Clicks go through to the elements below.
            IsHitTestVisible = false;
            SetColor(Color.FromRgb(0xE3, 0x06, 0x14));
        }

        /// <summary>Teinte de la forme d'onde, du trait du zero et du point courant.</summary>
        public void SetColor(Color color)
        {
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            // alpha 26 -> 97 -> 242 -> opaque, de l'ancien au recent.
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x1A, color.R, color.G, color.B), 0.0));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0x61, color.R, color.G, color.B), 0.35));
            brush.GradientStops.Add(new GradientStop(Color.FromArgb(0xF2, color.R, color.G, color.B), 0.9));
            brush.GradientStops.Add(new GradientStop(color, 1.0));
            // Frozen brushes can't be changed, so SetColor builds new ones each time instead of
            // editing them.
            brush.Freeze();
            fill = brush;
            zeroPen = new Pen(new SolidColorBrush(Color.FromArgb(0x33, color.R, color.G, color.B)), 1);
            zeroPen.Freeze();
            nowBrush = new SolidColorBrush(color);
            nowBrush.Freeze();
            InvalidateVisual();
        }

        /// <summary>Un echantillon 0..1, meme echelle que VuMeter.SetLevel / 100.</summary>
        public void Push(double level)
        {
            // Values outside 0..1 are clamped, so 1.3 draws as full scale.
            ring[head] = Math.Max(0, Math.Min(1, level));
            // After the advance, head points to the oldest sample, which Amplitude relies on.
            head = (head + 1) % Samples;
            InvalidateVisual();
        }

        public void Clear()
        {
            Array.Clear(ring, 0, ring.Length);
            head = 0;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn at 2 px or less in either dimension.
            if (w <= 2 || h <= 2)
                return;
            double mid = h / 2.0;
            double half = h * Envelope;
            // Dividing by Samples - 1 puts the oldest sample at x = 0 and the newest at x = w. For
            // example, w = 299 gives 1 px per sample.
            double step = w / (Samples - 1);

            // Polygone ferme : bord haut ancien -> recent, bord bas recent -> ancien.
            var g = new StreamGeometry();
            using (StreamGeometryContext ctx = g.Open())
            {
                ctx.BeginFigure(new Point(0, mid - Amplitude(0, half)), true, true);
                for (int i = 1; i < Samples; i++)
                    ctx.LineTo(new Point(i * step, mid - Amplitude(i, half)), false, false);
                for (int i = Samples - 1; i >= 0; i--)
                    ctx.LineTo(new Point(i * step, mid + Amplitude(i, half)), false, false);
            }
            g.Freeze();

            dc.DrawLine(zeroPen, new Point(0, mid), new Point(w, mid));
            dc.DrawGeometry(fill, null, g);
            // The dot sits at the newest end of the wave.
            dc.DrawEllipse(nowBrush, null, new Point(w - 1.5, mid), 2, 2); // point "maintenant" : 2 px de rayon
        }

        private double Amplitude(int index, double half)
        {
            // head = emplacement de l'echantillon le plus ancien.
            double v = ring[(head + index) % Samples];
            // With h = 100, half = 46, so a level of 0.5 gives 23 px on each side, while silence
            // gives 0.6 px for a 1.2 px band.
            return Math.Max(Floor, v * half);
        }
    }
}
