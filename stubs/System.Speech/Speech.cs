// Stand-in for System.Speech, Windows' own speech engine, which Mono does not have: an
// unsigned assembly of the same name and version holding only the members that
// EZmic.SpeechOut calls. The voices and the speech come from Debian's espeak-ng, the
// conversion to the format asked (rate, bits, channels) from sox.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Speech.AudioFormat;

namespace System.Speech.AudioFormat
{
    public enum AudioBitsPerSample
    {
        Eight = 8,
        Sixteen = 16
    }

    public enum AudioChannel
    {
        Mono = 1,
        Stereo = 2
    }

    public class SpeechAudioFormatInfo
    {
        internal readonly int Rate;
        internal readonly int Bits;
        internal readonly int Channels;

        public SpeechAudioFormatInfo(int samplesPerSecond, AudioBitsPerSample bitsPerSample, AudioChannel channel)
        {
            Rate = samplesPerSecond;
            Bits = (int)bitsPerSample;
            Channels = (int)channel;
        }
    }
}

namespace System.Speech.Synthesis
{
    public class VoiceInfo
    {
        /// <summary>espeak-ng's code for the voice, passed to its -v.</summary>
        internal string Language;

        public string Name { get; internal set; }

        public CultureInfo Culture { get; internal set; }
    }

    public class InstalledVoice
    {
        internal InstalledVoice(VoiceInfo info)
        {
            VoiceInfo = info;
        }

        /// <summary>
        /// Always true and read-only in this stub. In System.Speech, Enabled can also be set to
        /// false.
        /// </summary>
        public bool Enabled
        {
            get { return true; }
        }

        public VoiceInfo VoiceInfo { get; private set; }
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        private List<InstalledVoice> voices;
        private VoiceInfo voice;
        private string output;
        private SpeechAudioFormatInfo format;

        /// <summary>The voices of "espeak-ng --voices" whose language is a known culture.</summary>
        public ReadOnlyCollection<InstalledVoice> GetInstalledVoices()
        {
            if (voices == null)
            {
                voices = new List<InstalledVoice>();
                string[] lines = Run("espeak-ng", "--voices", null).Split('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] columns = lines[i].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (columns.Length < 4)
                    {
                        continue;
                    }

                    try
                    {
                        voices.Add(new InstalledVoice(new VoiceInfo
                        {
                            Language = columns[1], Name = columns[3], Culture = new CultureInfo(columns[1])
                        }));
                    }
                    catch (CultureNotFoundException)
                    {
                    }
                }
            }

            return voices.AsReadOnly();
        }

        public void SelectVoice(string name)
        {
            foreach (InstalledVoice installed in GetInstalledVoices())
            {
                if (installed.VoiceInfo.Name == name)
                {
                    voice = installed.VoiceInfo;
                    return;
                }
            }

            throw new ArgumentException("No installed voice is named " + name + ".", "name");
        }

        public void SetOutputToWaveFile(string path, SpeechAudioFormatInfo formatInfo)
        {
            output = path;
            format = formatInfo;
        }

        public void SetOutputToNull()
        {
            output = null;
        }

        /// <summary>Speaks into the wave file set, in its format; with no file, nothing is heard.</summary>
        public void Speak(string textToSpeak)
        {
            // With no wave file set, this stub stays silent. A new System.Speech synthesizer
            // instead speaks to the default audio device until an output is chosen.
            if (output == null)
            {
                return;
            }

            string raw = Path.GetTempFileName();
            try
            {
                Run("espeak-ng", (voice != null ? "-v " + voice.Language : "") + " -w \"" + raw + "\" --stdin", textToSpeak);
                Run("sox", "-t wav \"" + raw + "\" -r " + format.Rate + " -b " + format.Bits + " -c " + format.Channels
                    + " \"" + output + "\"", null);
            }
            finally
            {
                File.Delete(raw);
            }
        }

        /// <summary>
        /// Empty in this stub, while the System.Speech synthesizer releases its resources here.
        /// </summary>
        public void Dispose()
        {
        }

        private static string Run(string program, string arguments, string input)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            using (Process process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.Write(input);
                }

                process.StandardInput.Close();
                string text = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(program + " " + arguments + " failed with exit code " + process.ExitCode + ".");
                }

                return text;
            }
        }
    }
}
