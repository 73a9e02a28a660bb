/*
 * Steps through the tattoos in the creator, saves woad, then plays with a remote player while
 * tattoos are switched off and on. It compares the skin texture each player dump reports. Textures
 * lists every "skin texture" value in output order: four previews, then three local/remote pairs.
 * A final run swaps the saved tattoo for an unknown id.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class TattooTests
    {
        // The "skin texture" line of each `player` answer, in order.
        private static string[] Textures(string output) =>
            Regex.Matches(output, @"skin texture (.*)").Select(m => m.Groups[1].Value.Trim()).ToArray();

        [Fact]
        public void TattooArrowsCompositeIsSharedReleasedSavedAndUnknownReadsAsNone()
        {
            using var host = new HostRun();
            string output = host.Run(string.Join("\n",
                "click New", "player preview",
                "click BrivovelTattooPanel/Right", "player preview",
                "click BrivovelTattooPanel/Right", "player preview",
                "click BrivovelTattooPanel/Right", "player preview",
                "click BrivovelTattooPanel/Left", "set CharacterName Tat", "click Done",
                "play tat", "frames 30", "remote", "frames 30", "player local", "player remote",
                "config 1 - General/Enable Tattoos false", "frames 30", "player local", "player remote",
                "config 1 - General/Enable Tattoos true", "frames 30", "player local", "player remote", ""));
            Assert.DoesNotContain("Exception", output);
            string[] t = Textures(output);
            // Ten textures: four previews plus three pairs of local and remote dumps.
            Assert.Equal(10, t.Length);
            Assert.Equal("PlayerSkin_male_d", t[0]);
            Assert.StartsWith("PELVITIX_Tattoo_runes_", t[1]);
            Assert.StartsWith("PELVITIX_Tattoo_woad_", t[2]);
            // The third Right click passes woad and lands back on None, the default skin.
            Assert.Equal("PlayerSkin_male_d", t[3]);
            // Local and remote share one composite; off draws None but keeps the choice; when
            // neither holds it, it is released and a fresh one is built.
            Assert.StartsWith("PELVITIX_Tattoo_woad_", t[4]);
            Assert.Equal(t[4], t[5]);
            Assert.Equal("PlayerSkin_male_d", t[6]);
            Assert.Equal("PlayerSkin_male_d", t[7]);
            Assert.StartsWith("PELVITIX_Tattoo_woad_", t[8]);
            Assert.Equal(t[8], t[9]);
            // The name after switching off and on again differs, so the earlier composite was not
            // reused.
            Assert.NotEqual(t[4], t[8]);
            Assert.Equal(4, Regex.Matches(output, "data BrivovelTattoo = woad").Count); // preview and local x3

            string profile = Path.Combine(host.SavesDir, "tat.profile");
            Assert.Contains("custom.BrivovelTattoo=woad", File.ReadAllText(profile));
            // "dragon" replaces the saved woad as a tattoo id that the next check expects to read
            // as None.
            File.WriteAllText(profile, File.ReadAllText(profile).Replace("BrivovelTattoo=woad", "BrivovelTattoo=dragon"));
            output = host.Run("play tat\nframes 5\nplayer local\n");
            Assert.Contains("data BrivovelTattoo = None", output);
            Assert.Equal("PlayerSkin_male_d", Textures(output).Single());
        }
    }
}
