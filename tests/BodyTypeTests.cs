/*
 * Checks the creator's body-type and beard arrows from start to finish. A HostRun executes a
 * script of newline-separated commands, and the test matches the text that comes back and the
 * profile that gets saved. One Right click moves from the default model to the female one. Ten
 * beard clicks each record the selected beard, seven more body-type clicks reach Female3, and one
 * Left beard click steps back. Two later runs load the saved profile and then hand-written
 * profiles to check how a stored body-type value is read back.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class BodyTypeTests
    {
        [Fact]
        public void BodyTypeArrowsStepTypesAndFemaleBeardsSkipDisallowedOnes()
        {
            using var host = new HostRun();
            // Each beard click is paired with a show, so the output holds one "Selected" line per
            // click, in click order.
            string output = host.Run("click New\nclick BrivovelBodyTypePanel/Right\nplayer preview\n"
                + string.Concat(Enumerable.Repeat("click BeardPanel/Right\nshow BeardPanel/Selected\n", 10))
                + string.Concat(Enumerable.Repeat("click BrivovelBodyTypePanel/Right\n", 7))
                + "show BrivovelBodyTypePanel/Selected\nclick BeardPanel/Left\nshow BeardPanel/Selected\nplayer preview\nset CharacterName Freya\nclick Done\n");
            Assert.DoesNotContain("Exception", output);
            // One Right click on the body-type panel from the default male gives model 1 with the
            // female mesh.
            Assert.Contains("model 1\n  skin (1, 1, 1)  hair (1, 1, 1)\n  body mesh body_female", output);
            // One allowed beard per click on the female models (1, then 7); BeardFull (tool tier 1) is skipped.
            string[] beards = Regex.Matches(output, "Selected \"\\$customization_(beard\\w+)\"").Select(m => m.Groups[1].Value).ToArray();
            // Eleven entries: ten from the Right clicks, then one from the Left click that follows
            // the seven body-type steps. That final "bearddwarf6" is one step back from
            // beardlongwide.
            Assert.Equal(new[] { "beard1", "beard2", "beard3", "bearddwarf1", "bearddwarf2", "bearddwarf3", "bearddwarf4", "bearddwarf5", "bearddwarf6", "beardlongwide", "bearddwarf6" }, beards);
            Assert.Contains("Selected \"Female3\"", output);
            Assert.Contains("model 7\n  skin (1, 1, 1)  hair (1, 1, 1)\n  body mesh Female3  material Player_female_mat", output);
            string profile = File.ReadAllText(Path.Combine(host.SavesDir, "freya.profile"));
            Assert.Contains("model=7", profile);
            Assert.Contains("custom.BrivovelBodyType=Female3", profile);

            output = host.Run("play freya\nplayer local\n");
            Assert.Contains("model 7\n  skin (1, 1, 1)  hair (1, 1, 1)\n  body mesh Female3", output);
            // Saved values that are no type: "Slim" reads as Male2, anything else as the saved model.
            foreach (var (value, model, type) in new[] { ("Slim", 0, "Male2"), ("bogus", 7, "Female3") })
            {
                // Each case overwrites the same odd.profile before its own run, so the two cases
                // never see each other's values.
                File.WriteAllText(Path.Combine(host.SavesDir, "odd.profile"), "name=Odd\nmodel=" + model + "\ncustom.BrivovelBodyType=" + value + "\n");
                output = host.Run("play odd\nplayer local\n");
                Assert.Contains("data BrivovelBodyType = " + type, output);
                Assert.Contains("body mesh " + type, output);
            }
        }
    }
}
