/*
 * Checks that Edit loads a saved character's look into the creator, that Done writes the changes
 * into the same profile even after a rename, and that Cancel leaves the file byte-for-byte
 * unchanged. Abe is created first so the saves folder holds two profiles, letting the file count
 * show that no new profile appears.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class EditTests
    {
        [Fact]
        public void EditOpensSavedLookDoneSavesIntoSameProfileAndCancelKeepsIt()
        {
            using var host = new HostRun();
            string file = Path.Combine(host.SavesDir, "brok.profile");
            // Brok is Dverger with one body-type step (Female), one tattoo step (runes), skin red
            // 0.4, hair red 0.2, eye red 0.3 and height -0.02.
            host.Run("click New\nset CharacterName Abe\nclick Done\nclick New\nclick BrivovelRacePanel/RaceToggle_Dverger\nclick BrivovelBodyTypePanel/Right\nclick BrivovelTattooPanel/Right\n" +
                "set RedSkin_Slider 0.4\nset Red_Slider 0.2\nset RedEye_Slider 0.3\nset Height_Slider -0.02\nset CharacterName Brok\nclick Done\n");

            string edit = host.Run("select brok\nclick Edit\nshow\nplayer preview\nclick BrivovelRacePanel/RaceToggle_Fuling\nset Height_Slider 0.03\nset CharacterName Brokk\nclick Done\nshow\n");
            Assert.DoesNotContain("Exception", edit);
            // Every line is a value restored from the profile. "body mesh DvergerFemale" comes
            // from the preview taken before the race is changed.
            foreach (string line in new[] { "CharacterName [input \"Brok\"]", "RaceToggle_Dverger [on]", "Selected \"Female\"", "Selected \"runes\"", "RedSkin_Slider [slider 0.4 ", "Red_Slider [slider 0.2 ",
                "RedEye_Slider [slider 0.3 ", "Height_Slider [slider -0.02 ", "EditTitle", "data BrivovelRace = Dverger", "body mesh DvergerFemale", "skin texture PELVITIX_Tattoo_runes_", "SelectedCharacter \"Brokk\"" })
                Assert.Contains(line, edit);
            // Still two files: renaming Brok to Brokk reused brok.profile.
            Assert.Equal(2, Directory.GetFiles(host.SavesDir).Length);
            string saved = File.ReadAllText(file);
            // "skin=0.4 1 1" holds because only the red skin slider was moved; the other channels
            // stay at 1.
            foreach (string line in new[] { "name=Brokk", "skin=0.4 1 1", "custom.BrivovelRace=Fuling", "custom.BrivovelHeight=0.03", "custom.BrivovelTattoo=runes", "custom.BrivovelBodyType=Female", "custom.BrivovelEyesX=0.3" })
                Assert.Contains(line, saved);

            string cancel = host.Run("select brokk\nclick Edit\nclick BrivovelRacePanel/RaceToggle_Dverger\nset Height_Slider 0.01\nset CharacterName Bob\nclick Cancel\nshow\nplay brokk\nplayer local\n");
            Assert.Equal(saved, File.ReadAllText(file));
            Assert.Equal(2, Directory.GetFiles(host.SavesDir).Length);
            // The world player keeps the race and height saved by the earlier edit, not the
            // cancelled ones.
            foreach (string line in new[] { "SelectedCharacter \"Brokk\"", "data BrivovelRace = Fuling", "data BrivovelHeight = 0.03", "body mesh FulingFemale" })
                Assert.Contains(line, cancel);
        }
    }
}
