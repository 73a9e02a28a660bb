/*
 * Presses Randomize three times and then Reset, each followed by a preview dump and a UI dump. It
 * checks that the drawn values, the player's look and the on-screen sliders and selectors agree.
 * Splitting at "> click PELVITIX_" gives the text before the first press plus one part per press.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class RandomizeResetTests
    {
        /// <summary>
        /// Returns the first capture group; when nothing matches, Groups[1].Value is an empty
        /// string.
        /// </summary>
        static string Get(string s, string re) => Regex.Match(s, re).Groups[1].Value;

        [Fact]
        public void RandomizePicksValidDrawnChoicesAndResetRestoresDefaultsWithSlidersFollowing()
        {
            using var host = new HostRun();
            string output = host.Run("click New\n" + string.Concat(Enumerable.Repeat("click PELVITIX_RandomizeButton\nplayer preview\nshow\n", 3)) + "click PELVITIX_ResetButton\nplayer preview\nshow\n");
            Assert.DoesNotContain("Exception", output);
            string[] parts = output.Split("> click PELVITIX_");
            // Five parts: the leading text, three Randomize parts and one Reset part.
            Assert.Equal(5, parts.Length);
            var heights = parts.Skip(1).Take(3).Select(p =>
            {
                string race = Get(p, "BrivovelRace = (\\w+)"), body = Get(p, "BrivovelBodyType = (\\w+)"), tattoo = Get(p, "BrivovelTattoo = (\\w+)");
                Assert.Contains(race, new[] { "Human", "Alfir", "Dverger", "Fuling" });
                Assert.Matches("^(Male|Female)[2-6]?$", body);
                // The race toggle marked [on] must carry the label of the drawn race.
                Assert.Equal(race, Get(p, "\\[on\\]\\s+Checkmark\\s+Label \"(\\w+)\""));
                Assert.Contains("Topic \"BODY TYPE\"\n      Selected \"" + body + "\"", p);
                Assert.Contains("Topic \"TATTOO\"\n      Selected \"" + tattoo + "\"", p);
                if (race != "Human") Assert.Contains("material " + race + "_", p);
                if (tattoo != "None") Assert.Contains("skin texture PELVITIX_Tattoo_" + tattoo + "_", p);
                float h = float.Parse(Get(p, "BrivovelHeight = (\\S+)"), CultureInfo.InvariantCulture);
                Assert.InRange(h, -0.05f, 0.05f);
                // The height is formatted with at most three decimals to match the slider's text,
                // e.g. 0.031 gives "[slider 0.031 ".
                Assert.Contains("Height_Slider [slider " + h.ToString("0.###", CultureInfo.InvariantCulture) + " ", p);
                Assert.Contains("skin (" + Get(p, "RedSkin_Slider \\[slider (\\S+)") + ", " + Get(p, "GreenSkin_Slider \\[slider (\\S+)") + ", " + Get(p, "BlueSkin_Slider \\[slider (\\S+)") + ")", p);
                // The stored eye value is reformatted as "0.###" so it can be compared with the
                // red eye slider's text.
                Assert.Equal(Get(p, "RedEye_Slider \\[slider (\\S+)"), float.Parse(Get(p, "BrivovelEyesX = (\\S+)"), CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture));
                return h;
            }).ToList();
            // The three Randomize presses must produce three different heights.
            Assert.Equal(3, heights.Distinct().Count());

            string reset = parts[4];
            foreach (string line in new[] { "BrivovelRace = Human", "BrivovelBodyType = Male\n", "BrivovelHeight = 0\n", "BrivovelTattoo = None", "BrivovelEyesX = 1\n", "model 0", "skin (1, 1, 1)  hair (1, 1, 1)", "body mesh body_male", "visual scale (1, 1, 1)",
                "Height_Slider [slider 0 ", "MaleToggle [on]", "$customization_hairnone", "$customization_beardnone", "Selected \"Male\"", "Selected \"None\"" })
                Assert.Contains(line, reset);
            // Nine colour sliders (three each for skin, hair and eyes) read 1 after Reset.
            Assert.Equal(9, Regex.Matches(reset, "_Slider \\[slider 1 in").Count);
            // A reset Human player shows no bone scale lines.
            Assert.DoesNotContain("  bone ", reset);
        }
    }
}
