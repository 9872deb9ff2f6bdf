/*
 * Appends each message with a local timestamp to the log file, recreating the folder on every
 * call. A static lock keeps lines from the engine reader thread and the UI thread whole.
 */
using System;
using System.Globalization;
using System.IO;

namespace EZmic
{
    /// <summary>Journal de l'application : une ligne datee par evenement dans
    /// %LOCALAPPDATA%\EZMic\ezmic.log. Ne leve jamais d'exception.</summary>
    public static class LogWriter
    {
        private static readonly object gate = new object();

        public static void LogWrite(string message)
        {
            lock (gate)
            {
                try
                {
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic");
                    Directory.CreateDirectory(dir);
                    // Time is formatted with the invariant culture, so the format does not follow
                    // the user's locale.
                    File.AppendAllText(Path.Combine(dir, "ezmic.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "  " + message + Environment.NewLine);
                }
                catch (Exception) { }
            }
        }
    }
}
