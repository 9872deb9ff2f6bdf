/*
 * Locates the Steam install through the registry, gathers its library folders from a
 * libraryfolders.vdf file, and reports which entries of a fixed table of app ids are installed in
 * those libraries. Supported walks each library's steamapps folder and reads each matching app
 * manifest with a regex field lookup. It checks the expected configuration folder and attaches the
 * launch options read from the most recently written localconfig.vdf under userdata. Registry and
 * filesystem failures are swallowed and become a skipped entry, an empty list or null. SteamPath
 * is read again on every call; nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EZmic
{
    /// <summary>
    /// Detecte les bibliotheques Steam installees et les jeux pris en charge, avec
    /// leur option de lancement. Lecture seule : aucun ecrit.
    /// </summary>
    public static class SteamGames
    {
        /// <summary>Chemin d'installation de Steam (HKLM SOFTWARE\Valve\Steam, vues 32/64 bits, puis HKCU Steam\SteamPath).</summary>
        private static string SteamPath()
        {
            // HKLM is checked in the 32-bit view first, then the 64-bit view; the first
            // InstallPath that names an existing folder wins.
            foreach (RegistryView view in new[] { RegistryView.Registry32, RegistryView.Registry64 })
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (RegistryKey k = baseKey.OpenSubKey(@"SOFTWARE\Valve\Steam"))
                    {
                        // k is null when the key is absent in this view, so the ?. gives null and
                        // the loop moves on to the next view.
                        string p = k?.GetValue("InstallPath") as string;
                        if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                            return p;
                    }
                }
                catch (Exception) { }
            }
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                {
                    string p = k?.GetValue("SteamPath") as string;
                    if (!string.IsNullOrEmpty(p) && Directory.Exists(p))
                        return p;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>Toutes les bibliotheques (dossier d'installation Steam + libraryfolders.vdf) avec un dossier existant.</summary>
        public static List<string> Libraries()
        {
            var result = new List<string>();
            string steam = SteamPath();
            if (steam == null)
                return result;
            // The Steam folder itself is always the first library, so a found install yields at
            // least one entry even without any vdf file.
            result.Add(steam);
            foreach (string vdf in new[] {
                Path.Combine(steam, @"config\libraryfolders.vdf"),
                Path.Combine(steam, @"steamapps\libraryfolders.vdf") })
            {
                if (!File.Exists(vdf))
                    continue;
                try
                {
                    // Seules les cles "path" sont lues.
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    {
                        // The file stores backslashes doubled, as in "C:\\Games\\Steam", and
                        // collapsing them gives a usable path; a library already listed, the Steam
                        // folder included, is not added twice.
                        string p = m.Groups[1].Value.Replace("\\\\", "\\");
                        if (Directory.Exists(p) && !result.Contains(p))
                            result.Add(p);
                    }
                }
                catch (Exception) { }
                // Only the first vdf that exists is read: the config copy takes precedence over
                // the steamapps one, and the loop stops after it even when reading it failed.
                break;
            }
            return result;
        }

        public sealed class Game
        {
            public int AppId;
            public string Name;
            public string Directory;
            public string GsiConfigDirectory;
            /// <summary>Option de lancement requise pour ce jeu (null si aucune).</summary>
            public string RequiredLaunchOption;
            /// <summary>Option de lancement actuelle (LaunchOptions du localconfig.vdf de Steam, null si
            /// indeterminee : fichier absent, illisible ou sans option pour ce jeu).</summary>
            public string CurrentLaunchOptions;

            /// <summary>Vrai si l'option requise manque a l'option de lancement actuelle.</summary>
            public bool LaunchOptionMissing
            {
                get
                {
                    if (string.IsNullOrEmpty(RequiredLaunchOption))
                        return false;
                    // Case-insensitive substring test: with current "-novid -GameStateIntegration"
                    // the required "-gamestateintegration" counts as present; a null current
                    // becomes "", so any required option is then reported missing.
                    return (CurrentLaunchOptions ?? "").IndexOf(RequiredLaunchOption, StringComparison.OrdinalIgnoreCase) < 0;
                }
            }

            /// <summary>Valeur a ecrire dans le localconfig.vdf de Steam pour ce jeu : option actuelle + l'option requise.</summary>
            public string SuggestedLaunchOptions
            {
                get
                {
                    string current = (CurrentLaunchOptions ?? "").Trim();
                    if (string.IsNullOrEmpty(RequiredLaunchOption))
                        return current;
                    // Example: current " -novid " is trimmed to "-novid" and the result is "-novid
                    // -gamestateintegration"; with no current option the result is the required
                    // option alone.
                    return current.Length == 0 ? RequiredLaunchOption : current + " " + RequiredLaunchOption;
                }
            }
        }

        /// <summary>
        /// Per-app table entry: CfgSubPath becomes Game.GsiConfigDirectory, ParentSubPath must
        /// already exist for the game to be listed, and LaunchOption is null when none is needed.
        /// </summary>
        private sealed class Recipe
        {
            public string CfgSubPath;
            public string ParentSubPath;
            public string LaunchOption;
        }

        // Jeux pris en charge : dossier de configuration GSI, dossier parent attendu et option de lancement requise.
        private static readonly Dictionary<int, Recipe> SupportedApps = new Dictionary<int, Recipe>
        {
            [730] = new Recipe { CfgSubPath = @"game\csgo\cfg", ParentSubPath = @"game\csgo\cfg", LaunchOption = null },
            [570] = new Recipe { CfgSubPath = @"game\dota\cfg\gamestate_integration", ParentSubPath = @"game\dota\cfg", LaunchOption = "-gamestateintegration" }
        };

        /// <summary>Jeux pris en charge actuellement installes, toutes bibliotheques confondues.</summary>
        public static List<Game> Supported()
        {
            var games = new List<Game>();
            // The same app found in two libraries yields two Game entries, one per library.
            foreach (string lib in Libraries())
            {
                string steamapps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(steamapps))
                    continue;
                foreach (int appId in SupportedApps.Keys)
                {
                    string manifest = Path.Combine(steamapps, "appmanifest_" + appId + ".acf");
                    if (!File.Exists(manifest))
                        continue;
                    try
                    {
                        string vdf = File.ReadAllText(manifest);
                        // Champ returns the first quoted value after the key anywhere in the
                        // manifest, so a later key with the same name is never reached.
                        string name = Champ(vdf, "name");
                        string installdir = Champ(vdf, "installdir");
                        if (string.IsNullOrEmpty(installdir))
                            continue;
                        string dir = Path.Combine(steamapps, "common", installdir);
                        if (!Directory.Exists(dir))
                            continue;
                        Recipe recipe = SupportedApps[appId];
                        // Only ParentSubPath has to exist; for 570 the deeper CfgSubPath folder
                        // may be absent and GsiConfigDirectory is still set to it.
                        if (!Directory.Exists(Path.Combine(dir, recipe.ParentSubPath)))
                            continue; // dossier de configuration attendu absent
                        // An empty manifest name falls back to the install folder name; an
                        // exception while reading one manifest skips that app only.
                        games.Add(new Game
                        {
                            AppId = appId, Name = string.IsNullOrEmpty(name) ? installdir : name,
                            Directory = dir, GsiConfigDirectory = Path.Combine(dir, recipe.CfgSubPath),
                            RequiredLaunchOption = recipe.LaunchOption, CurrentLaunchOptions = LaunchOptions(appId)
                        });
                    }
                    catch (Exception) { }
                }
            }
            return games;
        }

        /// <summary>Option de lancement stockee par Steam pour ce jeu (localconfig.vdf le plus recent parmi les comptes).</summary>
        public static string LaunchOptions(int appId)
        {
            string steam = SteamPath();
            if (steam == null)
                return null;
            string userdata = Path.Combine(steam, "userdata");
            if (!Directory.Exists(userdata))
                return null;
            string local = null;
            var newest = DateTime.MinValue;
            try
            {
                // Each subfolder of userdata is one account; the localconfig.vdf with the latest
                // UTC write time is kept, and the strict comparison keeps the first one seen on a
                // tie.
                foreach (string user in Directory.GetDirectories(userdata))
                {
                    string file = Path.Combine(user, @"config\localconfig.vdf");
                    if (!File.Exists(file))
                        continue;
                    DateTime modified = File.GetLastWriteTimeUtc(file);
                    if (modified <= newest)
                        continue;
                    newest = modified;
                    local = file;
                }
            }
            catch (Exception) { return null; }
            if (local == null)
                return null;
            try
            {
                // A read failure, like an enumeration failure above, gives null, the same result
                // as no option being set.
                return LaunchOptionsIn(File.ReadAllText(local), appId);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Extraction pure pour les tests : premier objet "appId" { ... } qui contient une cle LaunchOptions.</summary>
        public static string LaunchOptionsIn(string texte, int appId)
        {
            if (string.IsNullOrEmpty(texte))
                return null;
            // The id is searched with its quotes, so "570" does not match inside "5700".
            string id = "\"" + appId + "\"";
            int from = 0;
            while (true)
            {
                int appPos = texte.IndexOf(id, from, StringComparison.Ordinal);
                if (appPos < 0)
                    return null;
                // Each retry resumes just past the previous hit, so the loop ends once no further
                // hit remains.
                from = appPos + id.Length;
                int i = from;
                while (i < texte.Length && char.IsWhiteSpace(texte[i]))
                    i++;
                // Only an id used as a key, followed by optional whitespace and '{', starts an
                // object; an id that is a value, as in "x" "570", is skipped.
                if (i >= texte.Length || texte[i] != '{')
                    continue;
                int depth = 0;
                bool inString = false;
                int end = -1;
                for (int j = i; j < texte.Length; j++)
                {
                    char c = texte[j];
                    // Quotes toggle the string state so braces inside quoted values leave depth
                    // unchanged; depth returns to 0 on the brace matching the opening one.
                    if (c == '"')
                        inString = !inString;
                    else if (!inString && c == '{')
                        depth++;
                    else if (!inString && c == '}')
                    {
                        depth--;
                        if (depth == 0)
                        {
                            end = j;
                            break;
                        }
                    }
                }
                // An unclosed object ends the search with null even if later occurrences of the id
                // exist.
                if (end < 0)
                    return null;
                // objet runs from the '{' up to, not including, the closing brace, with nested
                // objects included, so a LaunchOptions key in a child object also matches; "570" {
                // "LaunchOptions" "-novid" } returns -novid.
                string objet = texte.Substring(i, end - i);
                Match m = Regex.Match(objet, @"""LaunchOptions""\s+""([^""]*)""");
                if (m.Success)
                    return m.Groups[1].Value;
            }
        }

        private static string Champ(string vdf, string cle)
        {
            // Matches the key followed by whitespace and a quoted value, which may be empty; null
            // when the key is absent.
            Match m = Regex.Match(vdf, "\"" + cle + "\"\\s+\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>Dossiers steamapps existants des bibliotheques Steam.</summary>
        public static List<string> WatchFolders()
        {
            var folders = new List<string>();
            foreach (string lib in Libraries())
            {
                string steamapps = Path.Combine(lib, "steamapps");
                if (Directory.Exists(steamapps))
                    folders.Add(steamapps);
            }
            return folders;
        }
    }
}
