/*
 * Builds a made-up Steam install with two libraries in the temp folder, points the current user's
 * Steam registry value at it, and checks the supported games, their launch options and the folders
 * to watch; a second test feeds launch-option text straight to the parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace EZmic.Tests
{
    public class SteamGamesTests
    {
        // SteamGames joins Windows paths such as @"config\libraryfolders.vdf": on Linux each is
        // one name holding a backslash, so the made-up install uses those names.
        [Fact]
        public void FindsSupportedGamesAcrossLibraries()
        {
            // A fresh GUID per run keeps each run's files apart from any other run.
            string root = Path.Combine(Path.GetTempPath(), "steam-" + Guid.NewGuid().ToString("N"));
            string steam = Path.Combine(root, "Steam");
            string library = Path.Combine(root, "Library");
            Directory.CreateDirectory(Path.Combine(steam, "steamapps", "common", "Counter-Strike Global Offensive"));
            File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_730.acf"),
                "\"AppState\" { \"name\" \"Counter-Strike 2\" \"installdir\" \"Counter-Strike Global Offensive\" }");
            // Entry "0" is the Steam folder itself and "1" the second library, which is why
            // WatchFolders is expected to list both steamapps folders in that order.
            File.WriteAllText(Path.Combine(steam, @"config\libraryfolders.vdf"),
                "\"libraryfolders\" { \"0\" { \"path\" \"" + steam + "\" } \"1\" { \"path\" \"" + library + "\" } }");
            // Dota's game\dota\cfg folder exists, unlike Counter-Strike's, so Dota is the only
            // game expected back.
            Directory.CreateDirectory(Path.Combine(library, "steamapps", "common", "dota 2 beta", @"game\dota\cfg"));
            File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_570.acf"),
                "\"AppState\" { \"appid\" \"570\" \"name\" \"Dota 2\" \"installdir\" \"dota 2 beta\" }");
            Directory.CreateDirectory(Path.Combine(steam, "userdata", "1234"));
            // The user folder "1234" holds the per-user launch options, "-novid" for app 570.
            File.WriteAllText(Path.Combine(steam, "userdata", "1234", @"config\localconfig.vdf"),
                "\"UserLocalConfigStore\" { \"apps\" { \"570\" { \"LaunchOptions\" \"-novid\" } } }");
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Valve\Steam"))
            {
                key.SetValue("SteamPath", steam);
            }

            // Counter-Strike's config folder is missing: left out.
            SteamGames.Game dota = Assert.Single(SteamGames.Supported());
            Assert.Equal(570, dota.AppId);
            Assert.Equal("Dota 2", dota.Name);
            Assert.Equal("-novid", dota.CurrentLaunchOptions);
            Assert.True(dota.LaunchOptionMissing);
            // The suggestion keeps the current "-novid" and appends "-gamestateintegration" after
            // one space, and LaunchOptionMissing is true because the current options lack that
            // flag.
            Assert.Equal("-novid -gamestateintegration", dota.SuggestedLaunchOptions);
            Assert.Equal(new List<string> { Path.Combine(steam, "steamapps"), Path.Combine(library, "steamapps") },
                SteamGames.WatchFolders());
        }

        [Fact]
        public void LaunchOptionsInReadsTheGamesObject()
        {
            // The first "570" object has no key; a brace inside a string doesn't end the next.
            Assert.Equal("-x", SteamGames.LaunchOptionsIn(
                "\"570\" \"id\" \"570\" { \"cloud\" { \"last\" \"1\" } } \"570\" { \"note\" \"a } b\" \"LaunchOptions\" \"-x\" }", 570));
            // A "570" object with no LaunchOptions key gives null.
            Assert.Null(SteamGames.LaunchOptionsIn("\"570\" { \"cloud\" \"1\" }", 570));
        }
    }
}
