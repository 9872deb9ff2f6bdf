using System;
using System.IO;

namespace EZmic
{
    /// <summary>Mise en route terminee (les trois preuves vues, ou repliee a la main) :
    /// retenue par un petit fichier dans %APPDATA%\EZMic.</summary>
    public static class FirstSetup
    {
        private static string MarkerPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EZMic", "setup-done.txt"); }
        }

        public static bool Done
        {
            get { return File.Exists(MarkerPath); }
        }

        public static void MarkDone()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath));
                File.WriteAllText(MarkerPath, DateTime.UtcNow.ToString("o"));
            }
            catch (Exception ex)
            {
                LogWriter.LogWrite("mise en route : impossible de la retenir (" + ex.Message + ")");
            }
        }
    }
}
