using System;
using System.IO;

namespace EZmic {
    public static class UpdateOutcome {
        static DateTime at = DateTime.MinValue;
        static string MarkerPath {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EZMic", "update-installing.txt"); }
        }
        public static string Updated { get; private set; }    // version posee
        public static string Failed { get; private set; }     // version visee, non installee
        public static string InstalledNow { get; private set; }

        // Assez recent pour etre UNE mise a jour, pas un vieux reliquat.
        public static bool Fresh {
            get { return (DateTime.UtcNow - at).TotalMinutes < 5; }
        }

        // Marque la version qu'on va viser, avant de l'appliquer.
        public static void Expect(string version) {
            try { File.WriteAllText(MarkerPath, version); }
            catch (Exception ex) { LogWriter.LogWrite("mise a jour : compte rendu impossible a preparer (" + ex.Message + ")"); }
        }

        // A appeler une seule fois, au demarrage. Compare la version visee
        // a celle qui est en place.
        public static bool Read() {
            string target;
            try {
                string marker = MarkerPath;
                if (!File.Exists(marker)) return false;
                target = File.ReadAllText(marker).Trim();
                // The marker is deleted as soon as it is read, so an update is reported only once;
                // a later call finds no file and returns false.
                File.Delete(marker);
            } catch (Exception ex) {
                LogWriter.LogWrite("mise a jour : compte rendu illisible (" + ex.Message + ")");
                return false;
            }
            Version want;
            // An unreadable target returns false without reporting anything, and the marker is
            // already gone.
            if (!Version.TryParse(target, out want)) return false;
            Version got = UpdateCore.InstalledVersion(Path.Combine(Updater.AppDir, "EZMicServer.exe"));
            // The time is set only when a report is made; until then Fresh stays false because the
            // time is still MinValue.
            at = DateTime.UtcNow;
            // A newer version than the target also counts as success; an unreadable installed
            // version counts as failure.
            if (got != null && got >= want) {
                Updated = got.ToString(3);
                LogWriter.LogWrite("mise a jour : " + Updated + " installee");
            } else {
                Failed = target;
                InstalledNow = got != null ? got.ToString(3) : null;
                LogWriter.LogWrite("mise a jour : " + target + " NON installee (en place : " + (InstalledNow ?? "illisible") + ")");
            }
            return true;
        }
    }
}
