/*
 * Renders an English phrase through SpeechOut and checks the wave file it returns under the local
 * app data speak folder, then checks that an unknown language gives null with the "speaklang"
 * notice and that empty text gives null.
 */
using System;
using System.IO;
using Xunit;

namespace EZmic.Tests
{
    public class SpeechOutTests
    {
        [Fact]
        public void RendersA48kMonoWaveWithAVoiceOfTheLanguage()
        {
            string notice;
            string path = SpeechOut.Render("en-US", "Hello from EZ Microphone", out notice);

            Assert.Null(notice);
            Assert.StartsWith(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic", "speak"), path);
            byte[] wave = File.ReadAllBytes(path);
            // In a canonical RIFF header, offsets 22, 24 and 34 hold the channel count, sample
            // rate and bits per sample.
            Assert.Equal(1, BitConverter.ToInt16(wave, 22));
            Assert.Equal(48000, BitConverter.ToInt32(wave, 24));
            Assert.Equal(16, BitConverter.ToInt16(wave, 34));
            // Searching from byte 12 skips the RIFF header; adding 8 steps past the "data" id and
            // its size to the first sample.
            int data = System.Text.Encoding.ASCII.GetString(wave).IndexOf("data", 12, StringComparison.Ordinal) + 8;
            Assert.Contains(new ArraySegment<byte>(wave, data, wave.Length - data), b => b != 0);

            Assert.Null(SpeechOut.Render("zz", "Hello", out notice));
            Assert.Equal("speaklang", notice);
            Assert.Null(SpeechOut.Render("en-US", "", out notice));
        }
    }
}
