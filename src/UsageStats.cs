/*
 * Keeps a running count of seconds of use, a session count and the time of the last nudge in a
 * one-line text file under the user's roaming application data folder. Every public member takes
 * the same lock and calls EnsureLoaded first, so the file is read once before any counter is used.
 * Per-second additions are written at most once a minute, while session starts and nudges are
 * written at once.
 */
using System;
using System.Globalization;
using System.IO;

namespace EZmic {
    // Ce que l'application a VRAIMENT servi.
    //
    // Local et prive : aucune remontee, aucun reseau.
    public static class UsageStats {
        static readonly object gate = new object();
        static long seconds;
        static int sessions;
        static bool loaded;
        static DateTime lastNudge = DateTime.MinValue;
        static DateTime lastSave = DateTime.MinValue;

        public static long TotalSeconds { get { lock (gate) { EnsureLoaded(); return seconds; } } }
        public static int Sessions { get { lock (gate) { EnsureLoaded(); return sessions; } } }

        static string Path {
            get { return System.IO.Path.Combine(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EZMic"), "usage.txt"); }
        }

        static void EnsureLoaded() {
            if (loaded) return;
            // The flag is set before reading, so a missing or unreadable file is not tried again
            // and the counters keep whatever values they hold.
            loaded = true;
            try {
                if (!File.Exists(Path)) return;
                string[] p = File.ReadAllText(Path).Split(' ');
                // The format is three space-separated invariant integers: seconds, sessions, then
                // last-nudge ticks in UTC. A field that fails to parse becomes 0.
                if (p.Length >= 2) { long.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds); int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out sessions); }
                long n;
                if (p.Length >= 3 && long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) lastNudge = new DateTime(n, DateTimeKind.Utc);
            } catch (Exception) { }
        }

        static void Save(bool force) {
            // When called once a second, this writes about every 60 calls. Seconds added since the
            // last write are held only in memory.
            if (!force && (DateTime.UtcNow - lastSave).TotalSeconds < 60) return;
            lastSave = DateTime.UtcNow;
            try {
                string path = Path;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                File.WriteAllText(path, seconds.ToString(CultureInfo.InvariantCulture) + " " + sessions.ToString(CultureInfo.InvariantCulture) + " " + lastNudge.Ticks.ToString(CultureInfo.InvariantCulture));
            } catch (Exception) { }
        }

        public static void AddSecond() {
            lock (gate) { EnsureLoaded(); seconds += 1; Save(false); }
        }

        public static void NoteSessionStarted() {
            lock (gate) { EnsureLoaded(); sessions += 1; Save(true); }
        }

        // Une semaine entre deux demandes.
        public static bool MayNudge() {
            // With no nudge recorded, lastNudge is DateTime.MinValue, so the gap is far over 7
            // days and this returns true.
            lock (gate) { EnsureLoaded(); return (DateTime.UtcNow - lastNudge).TotalDays >= 7; }
        }

        public static void NoteNudged() { lock (gate) { EnsureLoaded(); lastNudge = DateTime.UtcNow; Save(true); } }
    }
}
