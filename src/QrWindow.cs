using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace EZmic
{
    /// <summary>Dessin du code QR tel que le moteur C l'envoie.</summary>
    public static class QrWindow
    {
        /// <summary>Marge claire autour du code, en modules.</summary>
        private const int QuietZone = 4;

        /// <summary>Un pixel par module ('1' sombre, '0' clair), avec sa marge claire ; l'Image
        /// l'agrandit en NearestNeighbor.</summary>
        public static BitmapSource RenderMatrix(List<string> rows)
        {
            int width = 0;
            foreach (string row in rows)
                width = System.Math.Max(width, row.Length);
            int size = width + 2 * QuietZone;
            int height = rows.Count + 2 * QuietZone;
            byte[] pixels = new byte[size * height];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = 0xFF;
            for (int y = 0; y < rows.Count; y++)
                for (int x = 0; x < rows[y].Length; x++)
                    if (rows[y][x] == '1')
                        pixels[(y + QuietZone) * size + x + QuietZone] = 0;
            BitmapSource bitmap = BitmapSource.Create(size, height, 96, 96, PixelFormats.Gray8, null, pixels, size);
            bitmap.Freeze();
            return bitmap;
        }
    }
}
