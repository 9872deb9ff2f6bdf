using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace EZmic
{
    /// <summary>
    /// The main window (VISION.md, "Surface en route"): what is on, a scan-to-join code, and a
    /// drop zone for sounds. It closes into a minimized floater instead of shutting the app
    /// down.
    /// </summary>
    public partial class ShellWindow : Window
    {
        private static readonly Geometry CheckGeometry =
            Geometry.Parse("M3.6,8.4 L6.6,11.3 L12.4,4.8");
        private static readonly Geometry TodoGeometry = new EllipseGeometry(
            new Point(8, 8), 5.5, 5.5);

        private static ShellWindow instance;
        private readonly DispatcherTimer processTimer;
        private bool serverRunning;
        private string payload = "";
        private int lastPhones = -1;

        // Set when the checklist was reopened by hand: it then stays open until it is folded
        // away by hand.
        private bool setupByHand;

        // The three proofs of the walk-through, seen at least once since this window opened.
        private bool setupComplete;
        private bool heard;
        private int heardFrames;
        /// <summary>
        /// Read once when the window is built. The walk-through opens only while first setup is not
        /// done.
        /// </summary>
        private bool setupShown = !FirstSetup.Done;

        // Editing the access code: false while one is saved and shown as digits.
        private bool pinEditing;
        private bool pinShown;
        private string pinLocalError;

        public static void ShowDefault()
        {
            // There is one window per process. The Closed handler sets instance back to null, so
            // the next call builds a new one.
            if (instance == null)
            {
                instance = new ShellWindow();
            }

            instance.Reveal();
        }

        /// <summary>
        /// Shown minimized at boot (VISION.md, "Surface en route"). Hiding a window skips its
        /// layout pass (the screen has zero size at that point) and showing it after that drops
        /// the window off screen height-wise, so the first display is warmed up once while
        /// immediately minimized and never flashes.
        /// </summary>
        public static void ShowMinimized()
        {
            // If a window already exists, nothing happens, so a boot-time call cannot move or
            // re-minimize a window already in use.
            if (instance != null)
            {
                return;
            }

            instance = new ShellWindow();
            instance.WindowStartupLocation = WindowStartupLocation.Manual;
            // The window is shown far off screen so that Show and UpdateLayout produce real
            // ActualWidth and ActualHeight values for the centring below, without the window ever
            // appearing on screen.
            instance.Left = -32000;
            instance.Top = -32000;
            instance.Show();
            instance.UpdateLayout();

            Rect zone = SystemParameters.WorkArea;
            double left = zone.Left + (zone.Width - instance.ActualWidth) / 2;
            // The top is clamped so the title bar never starts above the work area, but the left
            // is not. For example, a 1920-wide work area and an 800-wide window give left = 560. A
            // window wider than the work area gets a negative left.
            double top = zone.Top + Math.Max(0, (zone.Height - instance.ActualHeight) / 2);
            // Minimizing comes first, then Left and Top are set, so the centred position is what
            // the window keeps while minimized.
            instance.WindowState = WindowState.Minimized;
            instance.Left = left;
            instance.Top = top;

            // Minimizing saves the position Windows guessed above, whatever it enforces later:
            // the next restore puts the window where the minimize icon is, i.e. far off screen
            // for a window wider than the work area. Once the window has settled in that place
            // (a few hundred milliseconds), keep our own position instead.
            EventHandler first = null;
            first = delegate(object s, EventArgs e)
            {
                // State changes are ignored until the window first reaches Normal. The handler
                // then removes itself, so it acts on that first restore only.
                if (instance.WindowState != WindowState.Normal)
                {
                    return;
                }

                instance.StateChanged -= first;
                // The 1000-pixel margin catches only positions far off screen, such as the -32000
                // warm-up spot. A window dragged slightly past an edge keeps its place.
                if (instance.Left < zone.Left - 1000 || instance.Top < zone.Top - 1000)
                {
                    instance.Left = left;
                    instance.Top = top;
                }
            };
            instance.StateChanged += first;
        }

        private void Reveal()
        {
            // The window is shown before it is restored, in case it was hidden rather than
            // minimized.
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
        }

        public ShellWindow()
        {
            InitializeComponent();

            // Nothing installs or lets WPF build anything while Apple's bridge is missing, and
            // under Windows 11 Apple's own Store app provides it (VISION.md).
            if (NotifyIconViewModel.AppleMobileDeviceMissing)
            {
                PairDetail.Text =
                    "Same Wi-Fi as this PC. On iPhone, a USB cable works too, once Apple Devices " +
                    "(Microsoft Store) or iTunes is installed.";
            }

            App.MixerSourcesChanged += OnStateChanged;
            App.RecordingChanged += OnStateChanged;
            App.SpeakersChanged += OnStateChanged;
            App.DiagnosticsChanged += OnStateChanged;
            App.LevelsChanged += OnLevels;
            App.MicListenersChanged += OnStateChanged;
            Updater.Changed += OnStateChanged;

            processTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            // Whether the server is running is read from the process list, which raises no event.
            // The 2-second tick is what notices it starting or stopping.
            processTimer.Tick += delegate { Refresh(); };
            processTimer.Start();

            SizeChanged += delegate { KeepOnScreen(); };

            Closed += delegate
            {
                App.MixerSourcesChanged -= OnStateChanged;
                App.RecordingChanged -= OnStateChanged;
                App.SpeakersChanged -= OnStateChanged;
                App.DiagnosticsChanged -= OnStateChanged;
                App.LevelsChanged -= OnLevels;
                App.MicListenersChanged -= OnStateChanged;
                Updater.Changed -= OnStateChanged;
                processTimer.Stop();
                instance = null;
            };

            Refresh();
        }

        private void OnStateChanged()
        {
            // These events may be raised on other threads. BeginInvoke queues Refresh on the UI
            // thread without blocking the sender.
            Dispatcher.BeginInvoke(new Action(Refresh));
        }

        /// <summary>Height changes (the pairing card grows among other things) must never
        /// let the title bar drift above the work area.</summary>
        private void KeepOnScreen()
        {
            Rect zone = SystemParameters.WorkArea;
            // The work area is the primary screen's. A window whose left edge lies outside it, for
            // example during the -32000 warm-up, is left where it is.
            if (Left < zone.Left || Left >= zone.Right)
            {
                return;
            }

            if (Top + ActualHeight > zone.Bottom)
            {
                // Max keeps a window taller than the work area pinned to its top instead of
                // pushing the title bar above it.
                Top = Math.Max(zone.Top, zone.Bottom - ActualHeight);
            }

            if (Top < zone.Top)
            {
                Top = zone.Top;
            }
        }

        /// <summary>
        /// The moving wave runs on its own, fed by the levels the mix sends back 30 times a
        /// second (the counters the orb used to ride on): a per-frame change already wakes
        /// this window's dispatcher through the device notification, so the event invokes
        /// straight away and nothing extra runs while it is quiet.
        /// </summary>
        private void OnLevels()
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // For example, a master level of 45 is pushed to the wave as 0.45.
                Wave.Push(App.MasterLevel / 100.0);
                NoteVoice(App.MasterLevel);
            }));
        }

        /// <summary>
        /// The walk-through's "we hear you" proof: roughly a third of a second of audible
        /// signal (momentary blips above the floor do not count). Counting happens where the
        /// levels arrive (30 a second) rather than at the wave's 10, which is only the drawing
        /// rate.
        /// </summary>
        private void NoteVoice(int level)
        {
            // Nothing is counted while the panel is hidden, or once the voice proof has been seen.
            if (!setupShown || heard)
            {
                return;
            }

            // When no phone is connected or the server is muted, the count starts over. The proof
            // needs sound from a connected, unmuted phone.
            if (lastPhones <= 0 || App.IsServerMuted)
            {
                heardFrames = 0;
                return;
            }

            // The count goes up one per frame at level 12 or above, and down one otherwise, never
            // below 0. Ten net frames at 30 a second is about a third of a second. Alternating
            // loud and quiet frames never get there.
            heardFrames = level >= 12 ? heardFrames + 1 : Math.Max(0, heardFrames - 1);
            if (heardFrames >= 10)
            {
                heard = true;
                // NoteVoice runs inside the dispatcher call from OnLevels, so Refresh runs on the
                // UI thread here.
                Refresh();
            }
        }

        private void Refresh()
        {
            serverRunning = Process.GetProcessesByName("EZMicServer").Length > 0;
            List<KeyValuePair<uint, string>> phones = App.GetMixerSources();
            // A stopped server counts as zero phones, whatever list GetMixerSources returned.
            int connected = serverRunning ? phones.Count : 0;
            bool muted = serverRunning && App.IsServerMuted;
            bool recording = serverRunning && App.IsRecording;

            // Speakers: only rows that still exist (VISION.md, "Basculer sur un haut-parleur").
            List<string> speakers = serverRunning ? App.GetActiveSpeakers() : new List<string>();

            // The wave restarts flat when the last channel comes back.
            if (connected == 0 && lastPhones != 0)
            {
                Wave.Clear();
            }
            // RefreshPin and RefreshPairing read lastPhones further down, so it must be updated
            // before they run.
            lastPhones = connected;

            Brush red = (Brush)FindResource("BrushRed");
            Brush amber = (Brush)FindResource("BrushAmber");
            Brush off = (Brush)FindResource("BrushOff");

            Frame.BorderBrush = (Brush)FindResource("BrushStroke");

            if (!serverRunning)
            {
                SetStatus("STOPPED", off, "EZ Microphone is not running. Quit and relaunch it.");
                Wave.SetColor(ColorOf(off));
            }
            else if (connected == 0)
            {
                SetStatus("NO PHONE", off, "Scan the code below with your phone.");
                Wave.SetColor(ColorOf(off));
            }
            else if (muted)
            {
                SetStatus("MUTED", amber, "Nobody hears you. Unmute on your phone.");
                Wave.SetColor(ColorOf(off));
                Frame.BorderBrush = amber;
            }
            else
            {
                SetStatus(recording ? "REC" : "LIVE", red, Describe(phones));
                Wave.SetColor(ColorOf(red));
                Frame.BorderBrush = red;
            }

            RecordTime.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;
            if (recording)
            {
                int seconds = App.RecordingSeconds;
                // For example, 125 seconds reads "02:05".
                RecordTime.Text = string.Format(
                    "{0:00}:{1:00}", seconds / 60, seconds % 60);
            }

            if (speakers.Count > 0)
            {
                // One speaker is named. Two or more are only counted.
                SpeakersLine.Text = "→ " + (speakers.Count == 1
                    ? App.SpeakerNameFor(speakers[0])
                    : speakers.Count + " speakers");
                SpeakersLine.Visibility = Visibility.Visible;
            }
            else
            {
                SpeakersLine.Visibility = Visibility.Collapsed;
            }

            if (serverRunning && connected > 0)
            {
                // A negative BufferMs means the value is unknown and shows as a dash. For example,
                // 40 ms with 2 resyncs reads "40 ms  ·  2 resync".
                DiagText.Text = (App.BufferMs >= 0 ? App.BufferMs + " ms" : "—")
                    + (App.Resyncs > 0 ? "  ·  " + App.Resyncs + " resync" : "");
                // The line turns amber on any resync or on a known buffer under 10 ms. An unknown
                // buffer alone stays grey.
                bool shaky = App.Resyncs > 0 || (App.BufferMs >= 0 && App.BufferMs < 10);
                DiagText.Foreground = shaky
                    ? amber : (Brush)FindResource("BrushText3");
            }
            else
            {
                DiagText.Text = "";
            }

            VersionText.Text = App.ServerVersion;
            RefreshUpdate(connected);
            RefreshPin();
            RefreshPairing();
            RefreshSetup(connected, muted);
        }

        /// <summary>
        /// The setup walk-through (VISION.md, "Parcours d'embarquement"): three concrete proofs,
        /// each ticked when it happens, and once all three have been seen at least once since the
        /// window opened the panel folds itself away (during first setup). Remembered as done.
        /// </summary>
        private void RefreshSetup(int phones, bool muted)
        {
            SetupPanel.Visibility = setupShown ? Visibility.Visible : Visibility.Collapsed;

            // The way back to the checklist, whatever folded it away (QA 15 juillet: it was
            // reachable only through a hidden gesture).
            SetupButton.Visibility = Visibility.Visible;
            SetupButtonText.Text = setupShown ? "Hide setup" : "Check setup";
            SetupButton.ToolTip = setupShown
                ? "Fold the checklist away."
                : "Show the three checks again: phone connected, voice received, app listening.";

            SetupLabel.Text = setupByHand ? "SETUP CHECK" : "FIRST SETUP";

            if (!setupShown)
            {
                return;
            }

            // Losing every phone clears the voice proof, so it has to be heard again after a
            // reconnect.
            if (phones == 0)
            {
                heard = false;
                heardFrames = 0;
            }

            bool done = phones > 0;
            SetRow(SetupPhoneIcon, SetupPhoneTitle, SetupPhoneDetail, done, false,
                done ? "Phone connected" : "Connect your phone",
                done ? PhoneNames(App.GetMixerSources())
                    : "Scan the code below with EZ Microphone on your phone.");

            bool voice = done && heard;
            if (voice)
            {
                SetRow(SetupVoiceIcon, SetupVoiceTitle, SetupVoiceDetail, true, false,
                    "We hear you", "Your voice reaches this PC.");
            }
            else if (done && muted)
            {
                SetRow(SetupVoiceIcon, SetupVoiceTitle, SetupVoiceDetail, false, true,
                    "Say something", "Your phone is muted. Unmute it on your phone.");
            }
            else if (done)
            {
                SetRow(SetupVoiceIcon, SetupVoiceTitle, SetupVoiceDetail, false, false,
                    "Say something", "Speak into your phone: the wave above moves when your voice arrives.");
            }
            else
            {
                SetRow(SetupVoiceIcon, SetupVoiceTitle, SetupVoiceDetail, false, false,
                    "Say something", "Once your phone is connected, speak into it.");
            }

            List<string> listeners = App.MicListenerNames;
            bool apps = listeners.Count > 0;
            SetRow(SetupAppIcon, SetupAppTitle, SetupAppDetail, apps, false,
                apps ? Listening(listeners) : "Pick EZ Mic in your app",
                apps
                    ? "It uses EZ Mic as its microphone. Pick it the same way in any other app."
                    : "In Discord, OBS, Zoom or your game, choose \"EZ Mic\" as the microphone. "
                      + "This line checks itself as soon as the app uses it: in a call, a mic "
                      + "test or a recording.");

            // setupComplete keeps MarkDone, the log line and the fold timer from repeating on
            // every 2-second Refresh.
            if (done && voice && apps && !setupComplete)
            {
                setupComplete = true;
                FirstSetup.MarkDone();
                LogWriter.LogWrite("mise en route : les trois preuves vues");

                if (!setupByHand)
                {
                    // Only the automatic first-setup panel folds itself. A checklist reopened by
                    // hand stays until it is folded by hand.
                    DispatcherTimer timer = new DispatcherTimer
                        { Interval = TimeSpan.FromSeconds(6) };
                    timer.Tick += delegate
                    {
                        timer.Stop();
                        // A click on the button within the 6 seconds changes these flags, and the
                        // fold is then dropped.
                        if (!setupComplete || setupByHand)
                        {
                            return;
                        }

                        setupShown = false;
                        Refresh();
                    };
                    timer.Start();
                }
            }

            SetupDone.Text = setupByHand
                ? "All set: your phone, your voice and your app all check out."
                : "All set. This checklist folds away; Check setup, at the bottom, brings it back.";
            SetupDone.Visibility = setupComplete ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SetRow(System.Windows.Shapes.Path icon, TextBlock title, TextBlock detail,
            bool done, bool warn, string titleText, string detailText)
        {
            icon.Data = done ? CheckGeometry : TodoGeometry;
            icon.Stroke = (Brush)FindResource(
                warn ? "BrushAmber" : (done ? "BrushText1" : "BrushText3"));
            title.Text = titleText;
            detail.Text = detailText;
            detail.Foreground = (Brush)FindResource(warn ? "BrushAmber" : "BrushText2");
        }

        private static string PhoneNames(List<KeyValuePair<uint, string>> sources)
        {
            if (sources.Count == 0)
            {
                return "";
            }

            // Three sources read as "<first> and 2 more".
            return sources.Count == 1
                ? sources[0].Value
                : sources[0].Value + " and " + (sources.Count - 1) + " more";
        }

        private static string Listening(List<string> apps)
        {
            if (apps.Count == 1)
            {
                return apps[0] + " is listening";
            }

            if (apps.Count == 2)
            {
                return apps[0] + " and " + apps[1] + " are listening";
            }

            // This is reached with three or more apps. The caller passes a list only when it is
            // not empty.
            return apps[0] + " and " + (apps.Count - 1) + " more apps are listening";
        }

        private void SetupCheckClicked(object sender, RoutedEventArgs e)
        {
            if (setupShown)
            {
                // Folds the panel away; remembered as done so the next plain launch still stays
                // minimized, like any mature install.
                setupShown = false;
                // Folding by hand also marks setup done, even if the three proofs were never seen.
                setupByHand = false;
                setupComplete = false;
                FirstSetup.MarkDone();
                LogWriter.LogWrite("mise en route : repliee a la main");
                Refresh();
                return;
            }

            // Reopened by hand: the three proofs are walked again, from the TOP of the panel.
            setupShown = true;
            setupByHand = true;
            setupComplete = false;
            heard = false;
            heardFrames = 0;
            LogWriter.LogWrite("mise en route : rouverte");
            Refresh();
        }

        /// <summary>
        /// The access code's box. "Four to eight digits" is the app's own rule
        /// for a saved code (App.SanitizedPin).
        /// </summary>
        private void RefreshPin()
        {
            bool isSet = App.AccessPinSet;

            PinStatus.Text = isSet
                ? "On. Scanning the code above lets a phone in without typing anything. A phone "
                  + "that finds this PC on Wi-Fi asks for the code once. The iPhone cable never asks."
                : "Off. Any phone on your Wi-Fi can connect to this PC. Set a code of 4 to 8 "
                  + "digits to choose which ones.";

            // With no code saved, the editor is always open and there is nothing to cancel.
            bool editing = pinEditing || !isSet;
            PinEditor.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            PinActions.Visibility = editing ? Visibility.Collapsed : Visibility.Visible;

            string digits = App.AccessPinDigits;
            // The digits row needs both a saved code and readable digits.
            bool showRow = isSet && !string.IsNullOrEmpty(digits);
            PinCodeRow.Visibility = showRow && !editing ? Visibility.Visible : Visibility.Collapsed;

            // Any "phone missing" wording would be wrong while the mix still has this PC's own
            // phones in it (QA 10 July).
            bool asking = isSet && App.PinAskedBy != null
                && (DateTime.Now - App.PinAskedAt).TotalSeconds < 60;

            // The nudge asks for this by hand only while no phone is there to get this PC
            // back on its own (QA 11 July): code spelled out, box open.
            bool nudge = asking && showRow && !editing && !(lastPhones > 0);

            if (showRow)
            {
                // Hidden digits are drawn as one bullet each, so the length of the code still
                // shows.
                PinDigits.Text = (pinShown || nudge) ? digits : new string('•', digits.Length);
                PinDigits.FontSize = nudge ? 28 : 16;
                PinShow.Visibility = nudge ? Visibility.Collapsed : Visibility.Visible;
                PinShow.Content = pinShown ? "Hide" : "Show";
            }

            PinCancel.Visibility = (pinEditing && isSet) ? Visibility.Visible : Visibility.Collapsed;
            PinSave.Content = isSet ? "Save" : "Set code";

            // Greyed out while the server is still starting or after it stopped (QA 9 July):
            // the fields stayed editable and the buttons looked alive then failed silently.
            PinEditor.IsEnabled = serverRunning;
            PinActions.IsEnabled = serverRunning;

            string alert = pinLocalError;
            // Only one message shows, in this order: a local input error, then a phone asking
            // within the last minute, then a wrong code within the last 12 hours.
            if (alert == null && asking)
            {
                alert = (string.IsNullOrEmpty(App.PinAskedBy) ? "A phone" : App.PinAskedBy)
                    + (nudge
                        ? " is asking for this code. Type it on the phone, once: it will "
                          + "remember it."
                        : " is asking for this code. Click Show to see it.");
            }
            else if (alert == null && App.LastWrongPinFrom != null &&
                (DateTime.Now - App.LastWrongPinAt).TotalHours < 12)
            {
                alert = "Wrong code tried from " + App.LastWrongPinFrom + " at "
                    + App.LastWrongPinAt.ToString("HH:mm") + ".";
            }

            PinAlert.Text = alert ?? "";
            PinAlert.Visibility = alert != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private static bool ValidPin(string digits)
        {
            // This accepts 4 to 8 ASCII digits only. Comparing characters rejects other Unicode
            // digits, which char.IsDigit would accept. "0420" passes, while "123" and "12a4" fail.
            if (digits == null || digits.Length < 4 || digits.Length > 8)
            {
                return false;
            }

            foreach (char c in digits)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            return true;
        }

        private void PinSaveClicked(object sender, RoutedEventArgs e)
        {
            string digits = PinBox.Password;
            // An invalid entry keeps the box contents and the editor open, with the error shown.
            if (!ValidPin(digits))
            {
                pinLocalError = "The code is 4 to 8 digits.";
                RefreshPin();
                return;
            }

            if (Application.Current is App app)
            {
                app.SetAccessPin(digits);
            }

            PinBox.Clear();
            pinEditing = false;
            pinLocalError = null;
            RefreshPin();
        }

        private void PinBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Return in the box does the same as the Save button.
                PinSaveClicked(sender, e);
            }
        }

        private void PinCancelClicked(object sender, RoutedEventArgs e)
        {
            PinBox.Clear();
            pinEditing = false;
            pinLocalError = null;
            RefreshPin();
        }

        private void PinChangeClicked(object sender, RoutedEventArgs e)
        {
            pinEditing = true;
            RefreshPin();
            PinBox.Focus();
        }

        private void PinShowClicked(object sender, RoutedEventArgs e)
        {
            pinShown = !pinShown;
            RefreshPin();
        }

        private void PinRemoveClicked(object sender, RoutedEventArgs e)
        {
            MessageBoxResult answer = MessageBox.Show(this,
                "Turn off the access code? Any phone on your Wi-Fi will be able to connect to "
                + "this PC. You can set a code again at any time.",
                "EZ Microphone", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);

            if (answer != MessageBoxResult.Yes)
            {
                return;
            }

            if (Application.Current is App app)
            {
                app.ClearAccessPin();
            }

            pinLocalError = null;
            RefreshPin();
        }

        private void RefreshUpdate(int phones)
        {
            string fetched = Updater.ReadyVersion;
            UpdateButton.Visibility = fetched != null ? Visibility.Visible : Visibility.Collapsed;
            if (fetched != null)
            {
                UpdateButton.IsEnabled = true;
                UpdateText.Text = "Install update " + fetched;
                UpdateButton.ToolTip = phones == 0
                    ? "EZ Microphone restarts to install it. Windows may ask for permission."
                    : "EZ Microphone restarts to install it: your phone disconnects for a few "
                      + "seconds, then reconnects by itself.";
            }

            // Said once per process launch, after the installer ran on the previous one.
            string note = null;
            bool problem = false;
            // The outcome of the last install shows only while no newer update is waiting.
            if (fetched == null && UpdateOutcome.Fresh)
            {
                if (UpdateOutcome.Updated != null)
                {
                    note = "Updated to " + UpdateOutcome.Updated;
                }
                else if (UpdateOutcome.Failed != null)
                {
                    note = "Update " + UpdateOutcome.Failed + " did not install";
                    problem = true;
                }
            }

            UpdateNote.Visibility = note != null ? Visibility.Visible : Visibility.Collapsed;
            UpdateNote.Text = note ?? "";
            UpdateNote.Foreground = (Brush)FindResource(problem ? "BrushAmber" : "BrushText2");
        }

        private void UpdateClicked(object sender, RoutedEventArgs e)
        {
            if (Application.Current is App app)
            {
                app.InstallUpdate(this);
            }
        }

        private void SetStatus(string word, Brush ink, string detail)
        {
            StatusWord.Text = word;
            StatusWord.Foreground = ink;
            StatusDetail.Text = detail;
        }

        private static string Describe(List<KeyValuePair<uint, string>> sources)
        {
            if (sources.Count == 1)
            {
                // Named with its device name and no device ID (feedback 26 juillet).
                Dictionary<uint, int> channels = App.GetMixerSourceChannels();
                int n;
                // A source missing from the channel map leaves n at 0, so no stereo label is
                // added.
                channels.TryGetValue(sources[0].Key, out n);
                return sources[0].Value + (n >= 2 ? "  ·  stereo" : "");
            }

            List<string> names = new List<string>();
            foreach (KeyValuePair<uint, string> pair in sources)
            {
                names.Add(pair.Value);
            }

            // For example: "2 phones  ·  A, B".
            return sources.Count + " phones  ·  " + string.Join(", ", names);
        }

        private static System.Windows.Media.Color ColorOf(Brush brush)
        {
            // Any brush that is not a solid colour gives the wave grey.
            return brush is SolidColorBrush solid ? solid.Color : Colors.Gray;
        }

        /// <summary>
        /// The scan card: the code straight from the C engine, drawn as a matrix and
        /// nothing else, plus the exact address behind it for the few cases where a full
        /// URL is wanted (and always behind "Copy code").
        /// </summary>
        private void RefreshPairing()
        {
            // payload is filled through the out parameter only when the server is running.
            List<string> matrix = serverRunning ? App.GetPairingMatrix(out payload) : null;

            if (matrix != null && matrix.Count > 0)
            {
                QrImage.Source = QrWindow.RenderMatrix(matrix);
                QrPlaceholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // With no code to show, payload is cleared, and that also disables Copy.
                payload = "";
                QrImage.Source = null;
                QrPlaceholder.Visibility = Visibility.Visible;
            }

            // The guide's version shows no password: the code lives in "Parler en
            // direct" much further down, a screenful away from this card.
            PayloadText.Text = App.WithoutAccessCode(payload) ?? "";
            CopyButton.IsEnabled = !string.IsNullOrEmpty(payload);

            PairHeadline.Text = lastPhones > 0
                ? "Add another phone"
                : "Scan with EZ Microphone on your phone";
        }

        private void CopyClicked(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(payload))
            {
                return;
            }

            try
            {
                Clipboard.SetText(payload);
                CopyButton.Content = "Copied";
            }
            catch (Exception)
            {
                // Clipboard busy: harmless.
            }
        }

        private static string LibraryPath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "EZMic", "bibliotheque");
            // CreateDirectory does nothing when the folder exists, so callers always get an
            // existing folder.
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static readonly string[] LibraryExtensions =
            { ".mp3", ".wav", ".m4a", ".aac", ".aiff", ".flac" };

        private static bool IsAudioFile(string path)
        {
            string extension = Path.GetExtension(path);
            // GetExtension gives an empty string for a path with no extension, which matches no
            // entry below.
            if (extension == null)
            {
                return false;
            }

            // Matching ignores case, so ".MP3" is accepted.
            extension = extension.ToLowerInvariant();
            foreach (string known in LibraryExtensions)
            {
                if (extension == known)
                {
                    return true;
                }
            }

            return false;
        }

        private const string LibraryDefaultHint =
            "Drop MP3 or WAV files here. They show up on the phone under Sounds, +, From the "
            + "PC. Click to open the folder.";

        private void LibraryDragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                // The drag shows Copy if at least one dropped path is audio. The drop itself then
                // skips the others.
                string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (dropped != null)
                {
                    foreach (string path in dropped)
                    {
                        if (IsAudioFile(path))
                        {
                            e.Effects = DragDropEffects.Copy;
                            break;
                        }
                    }
                }
            }

            e.Handled = true;
        }

        private void LibraryDrop(object sender, DragEventArgs e)
        {
            string[] dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dropped == null)
            {
                return;
            }

            int copied = 0;
            string folder = LibraryPath();
            foreach (string path in dropped)
            {
                if (!IsAudioFile(path))
                {
                    continue;
                }

                try
                {
                    string name = Path.GetFileName(path);
                    // Only the file name is kept, so a file with the same name replaces the one in
                    // the folder. Two dropped files with the same name leave the last one.
                    File.Copy(path, Path.Combine(folder, name), overwrite: true);
                    copied++;
                    LogWriter.LogWrite("bibliotheque : depose " + name);
                }
                catch (Exception error)
                {
                    // A failed copy is logged and the remaining files are still tried.
                    LogWriter.LogWrite("bibliotheque : echec de copie (" + error.Message + ")");
                }
            }

            LibraryHint.Text = copied == 0
                ? "Nothing copied: only audio files are accepted."
                : copied + (copied == 1 ? " file added" : " files added") + ", ready on your phone.";

            // Each drop starts its own 4-second timer to put back the default hint.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            timer.Tick += delegate
            {
                timer.Stop();
                LibraryHint.Text = LibraryDefaultHint;
            };
            timer.Start();
        }

        private void LibraryZoneClicked(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("explorer.exe", LibraryPath());
            }
            catch (Exception error)
            {
                LogWriter.LogWrite("bibliotheque : ouverture impossible (" + error.Message + ")");
            }
        }

        private void TitleBarDrag(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // DragMove throws InvalidOperationException unless the left button is still down.
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // Dragging can end between the two clicks.
            }
        }

        private void MinimizeClicked(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The cross minimizes; quitting is an explicit action.
            e.Cancel = true;
            // The close is cancelled, so the Closed handler does not run and the same window is
            // restored next time.
            WindowState = WindowState.Minimized;
            base.OnClosing(e);
        }

        private void QuitClicked(object sender, RoutedEventArgs e)
        {
            // Shutdown fires Exit, which takes the engine down like a real quit.
            Application.Current.Shutdown();
        }
    }
}
