/*
 * Walks through the character creator. It opens the creator, dumps the panel tree, switches race
 * and sex with a preview after each, saves Brok with Done and abandons Ghost with Cancel. It then
 * reloads Brok and loads hand-written profiles whose race id is unknown or empty. All checks run
 * against the output text and the files in SavesDir.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class CreatorTests
    {
        [Fact]
        public void CreatorShowsPanelsRaceMorphsPreviewDoneSavesCancelDoesNot()
        {
            using var host = new HostRun();
            string output = host.Run("click New\nshow\nclick RaceToggle_Fuling\nplayer preview\nclick FemaleToggle\nplayer preview\n"
                + "click BrivovelRacePanel/RaceToggle_Dverger\nplayer preview\nset CharacterName Brok\nclick Done\n"
                + "click New\nset CharacterName Ghost\nclick Cancel\n");
            Assert.DoesNotContain("Exception", output);
            // Besides the panels and buttons, the Alfir label and "RaceToggle_Dverger [off]" show
            // the race list as it first appears.
            foreach (string panel in new[] { "BrivovelRacePanel", "BrivovelBodyTypePanel", "BrivovelTattooPanel", "SkinColorGroup", "HairColorGroup", "EyeColorGroup", "HeightGroup", "PELVITIX_RandomizeButton", "PELVITIX_ResetButton", "Label \"Alfir\"", "RaceToggle_Dverger [off]" })
                Assert.Contains(panel, output);
            Assert.DoesNotContain("SexPanel", output);
            Assert.Contains("Head/PELVITIX_Fuling_Ears", output);
            Assert.Contains("Head/PELVITIX_Alfir_Ears", output);
            // The last "preview player" marks the preview taken after the Dverger click.
            string dverger = output.Substring(output.LastIndexOf("preview player"));
            foreach (string line in new[] { "data BrivovelRace = Dverger", "body mesh DvergerMale", "visual scale (0.9, 0.9, 0.9)", "bone Spine2 (1.232, 0.95, 1.21)" })
                Assert.Contains(line, dverger);
            Assert.Contains("custom.BrivovelRace=Dverger", File.ReadAllText(Path.Combine(host.SavesDir, "brok.profile")));
            // Cancel leaves no profile for Ghost.
            Assert.False(File.Exists(Path.Combine(host.SavesDir, "ghost.profile")));

            output = host.Run("select brok\nplay brok\nplayer local\n");
            Assert.Contains("body mesh DvergerMale", output);
            Assert.Contains("bone Spine2 (1.232, 0.95, 1.21)", output);

            // Both the unknown id and the empty id fall back to Human with the body_male mesh.
            foreach (string id in new[] { "bogus", "" })
            {
                File.WriteAllText(Path.Combine(host.SavesDir, "odd.profile"), "name=Odd\nmodel=0\ncustom.BrivovelRace=" + id + "\n");
                output = host.Run("play odd\nplayer local\n");
                Assert.Contains("data BrivovelRace = Human", output);
                Assert.Contains("body mesh body_male", output);
            }
        }
    }
}
