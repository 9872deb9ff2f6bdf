/*
 * Starts the engine process, then the updater, and opens the window either normally or minimized
 * depending on whether first setup is done. StartEngine hands the engine's output to a reader
 * thread, and Handle turns each tab-split line into new state. Handle replaces whole collections
 * while holding gate, and each getter returns a copy so callers can use it without the lock. The
 * access code lives in a file under %APPDATA%\EZMic; it is sent to the engine at start and on
 * every change. On exit the app sends "quit" and waits up to two seconds before killing the
 * engine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;

namespace EZmic
{
    /// <summary>
    /// The program's start and its link to the C engine, EZMicServer.exe: a child process that
    /// prints one line per change (fields separated by tabs) and reads the access code and
    /// "quit" on its input. A background thread keeps the engine's state under a lock and
    /// raises the matching event; the window reads the state back through the members below.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Handle raises these on the reader thread, not the UI thread. "muted" raises
        /// MixerSourcesChanged, and "pairing", "pinasked" and "wrongpin" raise no event, so readers
        /// of those values must poll.
        /// </summary>
        public static event Action MixerSourcesChanged;
        public static event Action RecordingChanged;
        public static event Action SpeakersChanged;
        public static event Action DiagnosticsChanged;
        public static event Action LevelsChanged;
        public static event Action MicListenersChanged;

        /// <summary>
        /// Guards every field below and the engine variable, and also serializes Send's writes to
        /// the engine's input.
        /// </summary>
        private static readonly object gate = new object();
        private static Process engine;

        private static List<KeyValuePair<uint, string>> sources = new List<KeyValuePair<uint, string>>();
        private static Dictionary<uint, int> channels = new Dictionary<uint, int>();
        private static List<KeyValuePair<string, string>> speakers = new List<KeyValuePair<string, string>>();
        private static List<string> listeners = new List<string>();
        private static List<string> pairingRows = new List<string>();
        private static string pairingPayload = "";

        public static int MasterLevel { get; private set; }
        public static bool IsServerMuted { get; private set; }
        public static bool IsRecording { get; private set; }
        public static int RecordingSeconds { get; private set; }
        /// <summary>
        /// Stays -1 until the first "diag" line arrives.
        /// </summary>
        public static int BufferMs { get; private set; } = -1;
        public static int Resyncs { get; private set; }
        public static string PinAskedBy { get; private set; }
        /// <summary>
        /// Local arrival time, stamped by Handle and not sent by the engine; DateTime.MinValue
        /// until the first "pinasked".
        /// </summary>
        public static DateTime PinAskedAt { get; private set; }
        public static string LastWrongPinFrom { get; private set; }
        public static DateTime LastWrongPinAt { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            UpdateOutcome.Read();
            // StartEngine logs its own failures and leaves engine null, so startup goes on and
            // every later Send does nothing.
            StartEngine();
            Updater.Start();

            if (!FirstSetup.Done)
            {
                ShellWindow.ShowDefault();
            }
            else
            {
                ShellWindow.ShowMinimized();
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // A real quit: the engine goes down with the window.
            Send("quit");
            try
            {
                // WaitForExit(2000) returns false if the engine is still running after two
                // seconds. Errors from the wait or the kill are only logged, so exit always
                // reaches base.OnExit.
                if (engine != null && !engine.WaitForExit(2000))
                {
                    engine.Kill();
                }
            }
            catch (Exception error)
            {
                LogWriter.LogWrite("moteur : arret impossible (" + error.Message + ")");
            }

            base.OnExit(e);
        }

        private static void StartEngine()
        {
            try
            {
                engine = Process.Start(new ProcessStartInfo(Path.Combine(Updater.AppDir, "EZMicServer.exe"))
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    StandardOutputEncoding = Encoding.UTF8
                });
                StreamReader output = engine.StandardOutput;
                // The reader is a background thread, so it does not keep the process alive once
                // the window quits.
                new Thread(delegate() { ReadEngine(output); }) { IsBackground = true }.Start();
            }
            catch (Exception error)
            {
                LogWriter.LogWrite("moteur : demarrage impossible (" + error.Message + ")");
                return;
            }

            // Sent only when the saved file holds a valid code, for example "pin\t1234". With no
            // valid code, the engine gets nothing at start.
            string pin = AccessPinDigits;
            if (pin != null)
            {
                Send("pin\t" + pin);
            }
        }

        private static void ReadEngine(StreamReader output)
        {
            string line;
            // ReadLine returns null once the engine closes its output or exits, which ends the
            // loop.
            while ((line = output.ReadLine()) != null)
            {
                try
                {
                    // Handle also invokes the event, so exceptions from subscribers land in this
                    // catch as well. So do parse errors such as "level\tabc" or a bare "level".
                    // Either way the line is logged and reading goes on.
                    Handle(line.Split('\t'));
                }
                catch (Exception error)
                {
                    LogWriter.LogWrite("moteur : ligne illisible \"" + line + "\" (" + error.Message + ")");
                }
            }

            LogWriter.LogWrite("moteur : arrete");
        }

        private static void Handle(string[] f)
        {
            // The event is picked inside the lock but invoked after it is released, so subscribers
            // run without holding gate.
            Action changed = null;
            lock (gate)
            {
                // A line with an unknown first field changes nothing and raises nothing.
                switch (f[0])
                {
                    case "sources":
                        sources = new List<KeyValuePair<uint, string>>();
                        channels = new Dictionary<uint, int>();
                        // Fields come in triples: id, channel count, name. "sources\t7\t2\tMic"
                        // gives id 7 with 2 channels, named "Mic". An incomplete trailing triple
                        // is ignored. A repeated id is added to sources twice, but its channel
                        // count is overwritten.
                        for (int i = 1; i + 2 < f.Length; i += 3)
                        {
                            uint id = uint.Parse(f[i]);
                            channels[id] = int.Parse(f[i + 1]);
                            sources.Add(new KeyValuePair<uint, string>(id, f[i + 2]));
                        }
                        changed = MixerSourcesChanged;
                        break;
                    case "level":
                        MasterLevel = int.Parse(f[1]);
                        changed = LevelsChanged;
                        break;
                    case "muted":
                        // Any value other than "1" counts as not muted.
                        IsServerMuted = f[1] == "1";
                        changed = MixerSourcesChanged;
                        break;
                    case "recording":
                        IsRecording = f[1] == "1";
                        RecordingSeconds = int.Parse(f[2]);
                        changed = RecordingChanged;
                        break;
                    case "speakers":
                        speakers = new List<KeyValuePair<string, string>>();
                        // Fields come in pairs of id and name. An odd trailing field is ignored.
                        for (int i = 1; i + 1 < f.Length; i += 2)
                        {
                            speakers.Add(new KeyValuePair<string, string>(f[i], f[i + 1]));
                        }
                        changed = SpeakersChanged;
                        break;
                    case "diag":
                        BufferMs = int.Parse(f[1]);
                        Resyncs = int.Parse(f[2]);
                        changed = DiagnosticsChanged;
                        break;
                    case "listeners":
                        // Copies every field and then drops the tag, so a bare "listeners" line
                        // gives an empty list.
                        listeners = new List<string>(f);
                        listeners.RemoveAt(0);
                        changed = MicListenersChanged;
                        break;
                    case "pairing":
                        // f[1] is the payload and the fields after it are the rows. This needs at
                        // least two fields, or it throws and is logged.
                        pairingPayload = f[1];
                        pairingRows = new List<string>(f);
                        pairingRows.RemoveRange(0, 2);
                        break;
                    case "pinasked":
                        // A missing name is accepted here. "wrongpin" instead needs its second
                        // field.
                        PinAskedBy = f.Length > 1 ? f[1] : "";
                        PinAskedAt = DateTime.Now;
                        break;
                    case "wrongpin":
                        LastWrongPinFrom = f[1];
                        LastWrongPinAt = DateTime.Now;
                        break;
                }
            }

            changed?.Invoke();
        }

        private static void Send(string line)
        {
            lock (gate)
            {
                if (engine == null)
                {
                    return;
                }

                try
                {
                    engine.StandardInput.WriteLine(line);
                }
                catch (Exception error)
                {
                    LogWriter.LogWrite("moteur : envoi impossible (" + error.Message + ")");
                }
            }
        }

        public static List<KeyValuePair<uint, string>> GetMixerSources()
        {
            lock (gate)
            {
                // A copy, so callers can iterate while the reader thread replaces the list.
                return new List<KeyValuePair<uint, string>>(sources);
            }
        }

        public static Dictionary<uint, int> GetMixerSourceChannels()
        {
            lock (gate)
            {
                return new Dictionary<uint, int>(channels);
            }
        }

        public static List<string> GetActiveSpeakers()
        {
            lock (gate)
            {
                // Only the ids, in the order the engine sent them.
                return speakers.ConvertAll(pair => pair.Key);
            }
        }

        public static string SpeakerNameFor(string id)
        {
            lock (gate)
            {
                // With no match, Find returns a default pair whose Value is null, so the id itself
                // comes back. For example, an unknown "abc" gives "abc".
                return speakers.Find(pair => pair.Key == id).Value ?? id;
            }
        }

        public static List<string> MicListenerNames
        {
            get
            {
                lock (gate)
                {
                    return new List<string>(listeners);
                }
            }
        }

        public static List<string> GetPairingMatrix(out string payload)
        {
            lock (gate)
            {
                // Payload and rows are read under one lock, so both come from the same "pairing"
                // line.
                payload = pairingPayload;
                return new List<string>(pairingRows);
            }
        }

        /// <summary>The pairing address without its access code, for the text under the QR
        /// code; Copy code keeps the whole payload.</summary>
        public static string WithoutAccessCode(string payload)
        {
            // Removes "?pin=" or "&pin=" up to the next "&". For example, "x?a=b&pin=1234" becomes
            // "x?a=b".
            return payload == null ? null : Regex.Replace(payload, "[?&]pin=[^&]*", "");
        }

        public static string ServerVersion
        {
            get
            {
                Version version = UpdateCore.InstalledVersion(Path.Combine(Updater.AppDir, "EZMicServer.exe"));
                return version != null ? version.ToString(3) : "";
            }
        }

        private static string PinPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EZMic", "pin.txt"); }
        }

        /// <summary>The rule for a saved code: 4 to 8 digits; anything else is no code.</summary>
        public static string SanitizedPin(string text)
        {
            // Trim lets a trailing newline in the file pass. "12345\n" gives "12345", while "123"
            // and "123456789" give null.
            string digits = (text ?? "").Trim();
            return Regex.IsMatch(digits, "^[0-9]{4,8}$") ? digits : null;
        }

        public static string AccessPinDigits
        {
            get
            {
                try
                {
                    // The file is read again on every access. Read errors give null, the same as
                    // having no code.
                    return File.Exists(PinPath) ? SanitizedPin(File.ReadAllText(PinPath)) : null;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static bool AccessPinSet
        {
            get { return AccessPinDigits != null; }
        }

        /// <summary>
        /// The digits are not checked here. The engine gets the code even if saving the file fails,
        /// in which case the code lasts only until the next start.
        /// </summary>
        public void SetAccessPin(string digits)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PinPath));
                File.WriteAllText(PinPath, digits);
            }
            catch (Exception error)
            {
                LogWriter.LogWrite("code d'acces : enregistrement impossible (" + error.Message + ")");
            }

            Send("pin\t" + digits);
        }

        public void ClearAccessPin()
        {
            try
            {
                // File.Delete does not throw when the file is already missing.
                File.Delete(PinPath);
            }
            catch (Exception error)
            {
                LogWriter.LogWrite("code d'acces : suppression impossible (" + error.Message + ")");
            }

            // A bare "pin" with no code field, unlike the "pin\t" form used to set one.
            Send("pin");
        }

        /// <summary>Runs the fetched installer and quits; stays when Windows refused to start
        /// it (the permission request turned down).</summary>
        public void InstallUpdate(Window owner)
        {
            string version = Updater.ReadyVersion;
            // A null version means no installer is ready, so nothing happens.
            if (version == null)
            {
                return;
            }

            // Called before the installer is launched. The next start reads it back in OnStartup
            // through UpdateOutcome.Read.
            UpdateOutcome.Expect(version);
            try
            {
                Process.Start(Updater.InstallerPath);
            }
            catch (Exception error)
            {
                LogWriter.LogWrite("mise a jour : installeur non lance (" + error.Message + ")");
                MessageBox.Show(owner, "The update " + version + " did not start: " + error.Message,
                    "EZ Microphone", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Shutdown runs OnExit, which sends "quit" to the engine and waits for it.
            Shutdown();
        }
    }
}
