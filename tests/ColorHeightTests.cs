/*
 * Drives the creator's skin, hair, eye and height sliders, then checks the preview, clamping of
 * out-of-range values, the in-world player and the saved profile. The same slider block is sent
 * twice. The first pass is previewed. Then a round of out-of-range values is previewed. The second
 * pass comes last, so the character saved with Done carries the in-range values. The output is cut
 * at each "> player " echo, giving one part per player dump.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class ColorHeightTests
    {
        [Fact]
        public void SlidersSetExactColoursEyesAndHeightClampedSavedAndShownInWorld()
        {
            using var host = new HostRun();
            // The trailing empty string in the Join leaves a final newline, so the command that
            // follows the block starts on its own line.
            string sliders = string.Join("\n",
                "set SkinColorGroup/RedSkinRow/RedSkin_Slider 0.8", "set SkinColorGroup/GreenSkinRow/GreenSkin_Slider 0.5",
                "set SkinColorGroup/BlueSkinRow/BlueSkin_Slider 0.3", "set HairColorGroup/RedRow/Red_Slider 0.2",
                "set HairColorGroup/GreenRow/Green_Slider 0.4", "set HairColorGroup/BlueRow/Blue_Slider 0.6",
                "set EyeColorGroup/RedEyeRow/RedEye_Slider 0.1", "set EyeColorGroup/GreenEyeRow/GreenEye_Slider 0.7",
                "set EyeColorGroup/BlueEyeRow/BlueEye_Slider 0.9", "set HeightGroup/Height_Slider 0.04", "");
            string output = host.Run("click New\n" + sliders
                + "player preview\nset HeightGroup/Height_Slider 0.2\nset HairColorGroup/BlueRow/Blue_Slider 1.5\nset EyeColorGroup/RedEyeRow/RedEye_Slider -3\nplayer preview\n"
                + sliders + "click BrivovelRacePanel/RaceToggle_Dverger\nset CharacterName Col\nclick Done\nplay col\nframes 5\nplayer local\n");
            Assert.DoesNotContain("Exception", output);
            string[] parts = output.Split("> player ");
            // Four parts: the text before the first player command, then the two preview answers
            // and the world answer.
            Assert.Equal(4, parts.Length);
            string eyes = "_Color (0.1, 0.7, 0.9)  _EmissionColor (0.1, 0.7, 0.9)";
            Assert.Contains("skin (0.8, 0.5, 0.3)  hair (0.2, 0.4, 0.6)", parts[1]);
            Assert.Contains(eyes, parts[1]);
            // A height of 0.04 becomes a y scale of 1.04, while x and z stay at 1.
            Assert.Contains("visual scale (1, 1.04, 1)", parts[1]);
            // Past the sliders' ends: clamped.
            Assert.Contains("hair (0.2, 0.4, 1)", parts[2]);
            Assert.Contains("_Color (0, 0.7, 0.9)", parts[2]);
            // 0.2 is clamped to 0.05 (y scale 1.05), Blue 1.5 to 1 and RedEye -3 to 0.
            Assert.Contains("visual scale (1, 1.05, 1)", parts[2]);
            Assert.Contains("data BrivovelHeight = 0.05", parts[2]);
            // The world player: Dverger's 0.9 race scale times 1.04.
            Assert.Contains("skin (0.8, 0.5, 0.3)  hair (0.2, 0.4, 0.6)", parts[3]);
            Assert.Contains(eyes, parts[3]);
            Assert.Contains("visual scale (0.9, 0.936, 0.9)", parts[3]);
            string profile = Path.Combine(host.SavesDir, "col.profile");
            string saved = File.ReadAllText(profile);
            // The saved values are those of the second slider pass, not the clamped ones.
            foreach (string line in new[] { "skin=0.8 0.5 0.3", "hairColor=0.2 0.4 0.6", "custom.BrivovelHeight=0.04", "custom.BrivovelEyesX=0.1", "custom.BrivovelEyesY=0.7", "custom.BrivovelEyesZ=0.9" })
                Assert.Contains(line, saved);

            // A missing eye value reads as white.
            File.WriteAllText(profile, saved.Replace("custom.BrivovelEyesY=0.7\n", ""));
            // Only the Y channel is removed, so green reads 1 while red and blue keep 0.1 and 0.9.
            Assert.Contains("_Color (0.1, 1, 0.9)", host.Run("play col\nframes 5\nplayer local\n"));
        }
    }
}
