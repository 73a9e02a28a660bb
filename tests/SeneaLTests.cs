/*
 * Runs with the seneaL.valheim.ui 1.2.5 mod and checks the plug-in's appearance pane inside that
 * mod's creator and barber views. The creator run picks the next race and body type, a height and
 * a skin red value, then saves Ana. The barber is then opened twice: once stepping the race and
 * changing height before Cancel, and once stepping the race before Apply. After picks the answer
 * to a given command by its echo.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SeneaLTests
    {
        // The answer to the script line "> CMD" (its nth occurrence).
        static string After(string output, string cmd, int nth = 0) =>
            output.Split("\n> ").Where(s => s.StartsWith(cmd + "\n")).ElementAt(nth);

        [Fact]
        public void PaneInCreatorAndBarberSavesCancelRestoresApplyKeeps()
        {
            using var host = new HostRun();
            // One RACENext in the creator gives Alfir. The barber's RACENext would give Dverger,
            // but only the second visit applies it.
            string output = host.Run(string.Join("\n",
                "click New", "click PELVITIX_Tab_Appearance", "click RACENext", "click BODY TYPENext", "set HeightSlider 0.03",
                "set RedSkin_Slider 0.25", "frames 30", "click PELVITIX_Subtab_COLORS", "show SeneaL_NewCharView",
                "set CharacterName Ana", "click Done", "play Ana",
                "barber", "show SeneaL_BarberView", "click PELVITIX_Tab_Appearance", "click RACENext", "set HeightSlider -0.02", "click Cancel", "player local",
                "barber", "click PELVITIX_Tab_Appearance", "click RACENext", "click Apply", "player local"), "--mod", "seneaL.valheim.ui=1.2.5");

            Assert.DoesNotContain("Exception", output);
            // No command in the script refers to an element the host could not find.
            Assert.DoesNotContain("unknown:", output);
            Assert.DoesNotContain("SeneaL 1.2.5 field contract incomplete", output);
            // The pane sits in the creator view's card, follows the native colour sliders and hides the view's own rows.
            string creator = After(output, "show SeneaL_NewCharView");
            Assert.Contains("PELVITIX_SeneaL_Appearance", creator);
            Assert.Contains("RSlider [slider 0.25 in 0..1]", creator);
            Assert.DoesNotContain("GenderRow", creator);
            Assert.Contains("PELVITIX_WindowHeading \"BARBER\"", After(output, "show SeneaL_BarberView"));
            // The first "player local" follows Cancel, the second follows Apply.
            string cancelled = After(output, "player local"), applied = After(output, "player local", 1);
            Assert.Contains("data BrivovelRace = Alfir", cancelled);
            Assert.Contains("data BrivovelHeight = 0.03", cancelled);
            Assert.Contains("data BrivovelRace = Dverger", applied);
            // Saved: the creator's choices, the barber's applied race, not its cancelled height.
            string saved = File.ReadAllText(Directory.GetFiles(host.SavesDir).Single());
            foreach (string line in new[] { "custom.BrivovelRace=Dverger", "custom.BrivovelBodyType=Female", "custom.BrivovelHeight=0.03", "skin=0.25 1 1" })
                Assert.Contains(line, saved);
        }
    }
}
