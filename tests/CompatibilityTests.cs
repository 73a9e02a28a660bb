/*
 * Runs the plug-in beside other mods, each given as an id=version argument, and checks its version
 * warnings and how it coexists with them. Make builds a script that creates a character of one
 * race and enters the world with it. Run starts a fresh HostRun, first writing a config with debug
 * diagnostics on, and passes every mod as a "--mod" pair. Each test reads that run's output,
 * either cut at the last "> player local" or split into per-command answers.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class CompatibilityTests
    {
        /// <summary>
        /// The name is used both for the new character and as the play target. The script ends at
        /// "play", so callers append their own commands.
        /// </summary>
        private static string Make(string race, string name) =>
            "click New\nclick BrivovelRacePanel/RaceToggle_" + race + "\nset CharacterName " + name + "\nclick Done\nplay " + name + "\n";

        private static string Run(string script, params string[] mods)
        {
            using var host = new HostRun();
            // The config file is written before host.Run, so diagnostics are on for the whole run
            // whose output the tests check.
            File.WriteAllText(Path.Combine(host.ConfigDir, "brivovel.beldevio.BralaTor.cfg"), "[9 - Diagnostics]\nEnable Debug Diagnostics = true\n");
            // SelectMany turns ["a", "b"] into ["--mod", "a", "--mod", "b"].
            return host.Run(script, mods.SelectMany(m => new[] { "--mod", m }).ToArray());
        }

        [Fact]
        public void OldOrUnreadableVersionsWarn()
        {
            // With an empty script, both warnings come from startup alone: 1.0.0 is below 1.7.9,
            // and "next" is not a readable version.
            string output = Run("", "Raelaziel.OdinHorse=1.0.0", "windstride.bowanimations=next");
            Assert.Contains("OdinHorse 1.0.0 is below the supported compatibility baseline 1.7.9", output);
            Assert.Contains("WindstridesBowAnimations is installed but its version could not be read", output);
        }

        [Theory]
        [InlineData("com.nandor.racesofvalheim=1.5.5", "RacesOfValheim")]
        [InlineData("Azathoth.LinejaeserasRace=1.0.6", "LinejaeserasRace")]
        public void ExternalRaceModOwnsStructureAndGetsOnlyBonesAndHeight(string mod, string owner)
        {
            string output = Run(Make("Dverger", "Brok") + "player local", mod);
            Assert.Contains("coexistence mode active for " + owner, output);
            // Cutting from the last "> player local" keeps only the final player dump.
            string player = output.Substring(output.LastIndexOf("> player local"));
            Assert.Contains("body mesh body_male", player);
            // The vanilla mesh stays but the 0.9 race scale and the Hips bone scale still apply.
            // No "added " line means nothing was attached.
            Assert.Contains("visual scale (0.9, 0.9, 0.9)", player);
            Assert.Contains("bone Hips (1.08, 1, 1.05)", player);
            Assert.DoesNotContain("added ", player);
            Assert.Contains("data BrivovelRace = Dverger", player);
        }

        [Fact]
        public void OdinHorseRideKeepsRaceBoneScaleUnderTheMountedPose()
        {
            // Two player dumps, one while mounted and one after dismounting, each taken after
            // three frames.
            string output = Run(Make("Fuling", "Fen") + "ride\nframes 3\nplayer local\ndismount\nframes 3\nplayer local", "Raelaziel.OdinHorse=1.8.0");
            string[] steps = output.Split("\n> ");
            Assert.Contains("riding a horse", output);
            Assert.Contains("OdinHorse mounted pass restored race-owned bone scale", output);
            Assert.Contains("OdinHorse dismount boundary resynchronized", steps.Single(s => s.StartsWith("dismount")));
            // Both dumps must show the same LeftUpLeg scale, mounted and dismounted.
            Assert.All(steps.Where(s => s.StartsWith("player local")), p => Assert.Contains("bone LeftUpLeg (1.085, 0.945, 1.085)", p));
        }

        [Fact]
        public void WindstridesPoseIsRetargetedAndSuppressedWhileRiding()
        {
            // Three draws: before riding (draws[0]), while mounted (draws[1]) and after
            // dismounting (draws[2]).
            string output = Run(Make("Fuling", "Fen") + "draw\nride\ndraw\ndismount\ndraw", "Raelaziel.OdinHorse=1.8.0", "windstride.bowanimations=1.1.1");
            string[] draws = output.Split("\n> ").Where(s => s.StartsWith("draw")).ToArray();
            // The human reference (1.1) becomes the Fuling's live spine height; the hand socket follows.
            Assert.Contains("bow drawn: pose at spine height 0.866, bow hand socket at 0.866", draws[0]);
            Assert.Contains("bow drawn: no Windstrides pose", draws[1]);
            Assert.Contains("Windstrides ApplyPose is suppressed while riding", draws[1]);
            Assert.Contains("bow drawn: pose at spine height 0.866", draws[2]);
        }

        [Fact]
        public void ValheimEnforcerRestoredDataIsFollowed()
        {
            // The barber switches the race to Fuling and applies it, then 60 frames pass. The
            // player is expected to end as Dverger, following the ValheimEnforcer reconciliation.
            string output = Run(Make("Dverger", "Brok") + "barber\nclick BrivovelRacePanelBarber/RaceToggle_Fuling\nclick Apply\nframes 60\nplayer local", "MidnightsFX.ValheimEnforcer=0.33.0");
            string player = output.Substring(output.LastIndexOf("> player local"));
            Assert.Contains("ValheimEnforcer custom-data reconciliation applied race=Dverger", output);
            Assert.Contains("data BrivovelRace = Dverger", player);
            Assert.Contains("body mesh DvergerMale", player);
        }
    }
}
