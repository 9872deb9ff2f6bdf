using System;
using System.Globalization;
using System.Speech.AudioFormat;
using System.Speech.Synthesis;

namespace EZmic
{
    /// <summary>
    /// Synthese vocale vers fichier WAV, sous un verrou dedie ; les echecs sont journalises
    /// et signales par un identifiant d'avis, sans exception.
    /// </summary>
    internal static class SpeechOut
    {
        /// <summary>
        /// Renders are serialized, and each call creates and disposes its own synthesizer inside
        /// the lock, so no synthesizer is shared between calls.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>Rend le texte en WAV 48 kHz mono dans %LOCALAPPDATA%\EZMic\speak.
        /// Null si le langage demande n'a pas de voix installee (noticeId "speaklang") ou si le rendu echoue (noticeId "speak").</summary>
        public static string Render(string language, string text, out string noticeId)
        {
            noticeId = null;
            if (string.IsNullOrEmpty(text))
                return null;
            lock (gate)
            {
                SpeechSynthesizer synth = null;
                try
                {
                    synth = new SpeechSynthesizer();
                    // An empty code or "-" keeps the synthesizer's default voice and skips the
                    // language check.
                    if (!string.IsNullOrEmpty(language) && language != "-")
                    {
                        string voice = FindVoice(synth, language);
                        if (voice == null)
                        {
                            // Une voix du mauvais langage donne du charabia.
                            LogWriter.LogWrite("synthese : aucune voix installee pour la langue " + language + " -- Parametres > Heure et langue > Voix");
                            noticeId = "speaklang"; // pas de rendu de repli
                            return null;
                        }
                        synth.SelectVoice(voice);
                    }
                    string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic", "speak");
                    System.IO.Directory.CreateDirectory(dir);
                    // The file name is the local tick count, so files in the folder sort by
                    // creation time.
                    string path = System.IO.Path.Combine(dir, DateTime.Now.Ticks.ToString(CultureInfo.InvariantCulture) + ".wav");
                    var fmt = new SpeechAudioFormatInfo(48000, AudioBitsPerSample.Sixteen, AudioChannel.Mono);
                    synth.SetOutputToWaveFile(path, fmt);
                    synth.Speak(text);
                    // Switching output away from the wave file closes it before the path is
                    // returned, so the caller can open it.
                    synth.SetOutputToNull();
                    return path;
                }
                catch (Exception ex)
                {
                    LogWriter.LogWrite("synthese : " + ex.Message);
                    // Any failure, including directory creation or voice selection, yields null
                    // with "speak" and never throws.
                    noticeId = "speak";
                    return null;
                }
                finally
                {
                    if (synth != null)
                        synth.Dispose();
                }
            }
        }

        /// <summary>Sélectionne une voix installée et utilisable dont la langue correspond aux deux premières lettres du code donné. Null si aucune voix installée ne couvre cette langue.</summary>
        private static string FindVoice(SpeechSynthesizer synth, string language)
        {
            // "fr-CA" gives "fr". Codes shorter than two characters are used unchanged and are not
            // lowercased.
            string primary = language.Length >= 2 ? language.Substring(0, 2).ToLowerInvariant() : language;
            foreach (InstalledVoice v in synth.GetInstalledVoices())
            {
                if (!v.Enabled || v.VoiceInfo == null)
                    continue;
                CultureInfo c = v.VoiceInfo.Culture;
                if (c == null || c.TwoLetterISOLanguageName.ToLowerInvariant() != primary)
                    continue;
                // Une voix enumeree peut ne pas etre instanciable : on l'essaie avant de la
                // retourner, sinon on continue a chercher un candidat valide.
                try { synth.SelectVoice(v.VoiceInfo.Name); return v.VoiceInfo.Name; }
                catch (Exception ex)
                {
                    LogWriter.LogWrite("synthese : voix " + v.VoiceInfo.Name + " enumeree mais inutilisable (" + ex.Message + ")");
                }
            }
            return null;
        }
    }
}
