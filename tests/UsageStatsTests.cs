/*
 * Checks that UsageStats keeps its counts in usage.txt under roaming app data, with seconds,
 * sessions and the last nudge's UTC ticks as space-separated fields, and that a nudge is refused
 * once one has been noted.
 */
using System;
using System.Globalization;
using System.IO;
using Xunit;

namespace EZmic.Tests
{
    public class UsageStatsTests
    {
        [Fact]
        public void CountsAreKeptAndNudgeIsWeekly()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EZMic", "usage.txt");
            // Starting counts are read first because an earlier run may have left the file; each
            // must rise by exactly one.
            long seconds = UsageStats.TotalSeconds;
            int sessions = UsageStats.Sessions;

            UsageStats.AddSecond();
            UsageStats.NoteSessionStarted();
            Assert.StartsWith((seconds + 1) + " " + (sessions + 1) + " ", File.ReadAllText(file));

            Assert.True(UsageStats.MayNudge());
            UsageStats.NoteNudged();
            Assert.False(UsageStats.MayNudge());
            // The third field is the last nudge in UTC ticks, expected within a minute of now.
            long ticks = long.Parse(File.ReadAllText(file).Split(' ')[2], CultureInfo.InvariantCulture);
            Assert.True((DateTime.UtcNow - new DateTime(ticks, DateTimeKind.Utc)).TotalMinutes < 1);
        }
    }
}
