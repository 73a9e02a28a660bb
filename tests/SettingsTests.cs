/*
 * Checks that config changes redraw players at once and that a locked server value overrides the
 * local one. The script saves Brok (Dverger, runes tattoo) and opens the creator while races are
 * off. In the world it adds a remote player and toggles races and tattoos locally and from the
 * server, dumping players after each change. It ends with an oversized helmet scale and a setting
 * key under the wrong section. Steps are the per-command answers; players keeps the "player"
 * answers in order.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void LocalEditsAndLockedServerValuesRedrawEveryPlayerAndKeepTheChoices()
        {
            using var host = new HostRun();
            string output = host.Run(string.Join("\n",
                "click New", "click BrivovelRacePanel/RaceToggle_Dverger", "click BrivovelTattooPanel/Right", "set CharacterName Brok", "click Done",
                "config 1 - General/Enable Custom Races false", "click New", "show", "click Cancel", "config 1 - General/Enable Custom Races true",
                "play brok", "remote", "frames 70",
                "config 1 - General/Enable Custom Races false", "player local", "player remote",
                "config 1 - General/Enable Custom Races true", "player local", "player remote",
                "config 1 - General/Enable Tattoos false", "player local", "config 1 - General/Enable Tattoos true", "player local",
                "server 1 - General/Enable Tattoos false", "player local", "server 1 - General/Lock Configuration false", "player local",
                "config 4 - Race Fit/Cloth Helmet Uniform Scale 3", "config 2 - Features/Enable Custom Races false"));
            string[] steps = output.Split("\n> ");
            // Order of players: local and remote with races off, local and remote with races on,
            // then four local dumps for the tattoo changes.
            string[] players = steps.Where(s => s.StartsWith("player ")).ToArray();

            // The creator opened while races were off has no race panel.
            Assert.DoesNotContain("BrivovelRacePanel", steps.Single(s => s.StartsWith("show")));
            // Races off, then on: both players redrawn at once, the stored race kept.
            foreach (string p in players.Take(2)) Assert.Contains("body mesh body_male", p);
            foreach (string p in players.Skip(2).Take(2)) Assert.Contains("body mesh DvergerMale", p);
            Assert.All(players.Where(s => s.StartsWith("player local")), p => Assert.Contains("data BrivovelRace = Dverger", p));
            // Tattoos: local off, on, server off under the lock, back once the lock is off.
            Assert.Equal(new[] { false, true, false, true }, players.Skip(4).Select(p => p.Contains("skin texture PELVITIX_Tattoo_runes_")));
            Assert.All(players.Skip(4), p => Assert.Contains("data BrivovelTattoo = runes", p));
            // The requested 3 is reported and saved as 1.5.
            Assert.Contains("Cloth Helmet Uniform Scale = 1.5", output);
            // The key exists under "1 - General", so the "2 - Features" path is unknown.
            Assert.Contains("no setting 2 - Features/Enable Custom Races", steps.Last());
            string cfg = File.ReadAllText(Path.Combine(host.ConfigDir, "brivovel.beldevio.BralaTor.cfg"));
            // The server's "false" does not replace the local file's value.
            Assert.Contains("Enable Tattoos = true", cfg);
            Assert.Contains("Cloth Helmet Uniform Scale = 1.5", cfg);
        }
    }
}
