/*
 * Drives the game host with a scripted command session against a saved profile and checks the
 * barber panel end to end. The edit script is played twice in one run: once followed by Cancel,
 * and once followed by Apply. A second run then reloads the profile, and the test checks that the
 * applied look came back and was written to disk. Output is split into prompt answers, and only
 * the "player local" dumps are compared.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class BarberTests
    {
        [Fact]
        public void BarberPanelEditsAtOnceCancelRestoresApplyKeepsAndSaves()
        {
            using var host = new HostRun();
            // The starting profile, whose hair entry the applied edit is expected to turn into
            // Hair3.
            File.WriteAllText(Path.Combine(host.SavesDir, "hal.profile"), "name=Hal\nmodel=0\nskin=0.8 0.7 0.6\nhairColor=0.2 0.2 0.2\nhair=Hair2\n");
            // The edit script: it picks the Dverger race, steps the body type Right seven times,
            // and changes the tattoo, the skin, hair and eye sliders, the height and the hair
            // style.
            string edit = "barber\nclick RaceToggle_Dverger\n" + string.Concat(Enumerable.Repeat("click BrivovelBodyTypePanelBarber/Right\n", 7)) +
                "click BrivovelTattooPanelBarber/Right\nset RedSkin_Slider 0.5\nset Red_Slider 0.9\nset RedEye_Slider 0.1\nset Height_Slider -0.04\nclick HairPanel/Right\n";
            // The "player local" answers come out in order: before editing, after the edits, after
            // Cancel, and after Apply.
            string output = host.Run("play Hal\nplayer local\n" + edit + "show\nplayer local\nclick Cancel\nplayer local\n" + edit + "click Apply\nplayer local\n");
            string[] players = Players(output);
            string show = output.Split("\n> ").Single(p => p.StartsWith("show"));

            Assert.DoesNotContain("Exception", output);
            foreach (string part in new[] { "PELVITIX_BarberViewport", "PELVITIX_BarberScrollbar", "BrivovelRacePanelBarber", "BrivovelBodyTypePanelBarber", "BrivovelTattooPanelBarber",
                "Height_Slider [slider -0.04", "SkinColorGroup", "HairColorGroup", "EyeColorGroup", "HairPanel", "BeardPanel", "PELVITIX_RandomizeButton", "PELVITIX_ResetButton", "Apply [button]" })
                Assert.Contains(part, show);
            string[] edited = { "BrivovelRace = Dverger", "BrivovelBodyType = Female2", "BrivovelTattoo = runes", "BrivovelHeight = -0.04", "BrivovelEyesX = 0.1",
                "skin (0.5, 0.7, 0.6)  hair (0.9, 0.2, 0.2)", "body mesh Female2  material Dverger_Female_Body", "visual scale (0.9, 0.864, 0.9)" };
            foreach (string part in edited) Assert.Contains(part, players[1]);
            // Cancel must give back exactly the state seen before any edit.
            Assert.Equal(players[0], players[2]);
            foreach (string part in edited) Assert.Contains(part, players[3]);

            // A fresh run of the same host must load the applied look from the saved profile.
            string again = host.Run("play Hal\nplayer local\n");
            Assert.Equal(players[3], Players(again)[0]);
            string saved = File.ReadAllText(Path.Combine(host.SavesDir, "hal.profile"));
            Assert.Contains("custom.BrivovelRace=Dverger", saved);
            Assert.Contains("hair=Hair3", saved);
        }

        // Each "player local" answer, without its command line and render texture ids.
        private static string[] Players(string output) => output.Split("\n> ").Where(p => p.StartsWith("player local"))
            .Select(p => Regex.Replace(p.Substring(p.IndexOf('\n')), @" #\d+", "")).ToArray();
    }
}
