/*
 * Drives one scripted session through HostRun: it creates a Fuling character with a set look,
 * plays it, spawns a remote copy, then changes the race in the barber. The script's output is
 * split per command, and the test checks that the local player's dump and two remote dumps, one
 * before and one after the barber change, show the same look.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    public class WorldTests
    {
        [Fact]
        public void SpawnedPlayerShowsSavedLookAndRemoteCopyFollowsNetworkData()
        {
            using var host = new HostRun();
            // Eight Right clicks on the body type panel step it to the value the asserts expect as
            // Female3.
            string right = string.Concat(Enumerable.Repeat("click BrivovelBodyTypePanel/Right\n", 8));
            string output = host.Run("click New\nclick RaceToggle_Fuling\n" + right + "click BrivovelTattooPanel/Right\nset Height_Slider 0.03\n" +
                "set RedEye_Slider 0.2\nset GreenEye_Slider 0.6\nset BlueEye_Slider 0.9\nset CharacterName Fen\nclick Done\n" +
                "play Fen\nplayer local\nframes 30\nremote\nframes 30\nplayer remote\nbarber\nclick RaceToggle_Dverger\nclick Apply\nframes 30\nplayer remote\n");
            // Splitting on the prompt marker gives one chunk per command, each starting with the
            // command's own text.
            string[] parts = output.Split("\n> ");
            // Single fails unless exactly one "player local" chunk exists; First and Last pick the
            // remote dumps before and after the barber change.
            string local = parts.Single(p => p.StartsWith("player local")), remote = parts.First(p => p.StartsWith("player remote")), later = parts.Last(p => p.StartsWith("player remote"));

            Assert.DoesNotContain("Exception", output);
            foreach (string line in new[] { "BrivovelRace = Fuling", "BrivovelBodyType = Female3", "BrivovelTattoo = runes", "BrivovelHeight = 0.03", "BrivovelEyesX = 0.2", "PELVITIX_Fuling_Ears" })
                Assert.Contains(line, local);
            foreach (string socket in new[] { "LeftHand_Attach", "RightHand_Attach", "BackShield_attach" })
                Assert.Contains("socket " + socket + " under PELVITIX_AttachmentIsolationRoot scale (1, 1, 1)", local);
            // The remote copy has no profile: everything it shows came through the network data.
            Assert.DoesNotContain("  data ", remote);
            foreach (string part in new[] { "model 7", "body mesh Female3  material Fuling_Female_Body", "skin texture PELVITIX_Tattoo_runes", "visual scale (0.79, 0.814, 0.79)", "_Color (0.2, 0.6, 0.9)", "PELVITIX_Fuling_Ears" })
            {
                Assert.Contains(part, local);
                Assert.Contains(part, remote);
            }
            // After the barber switch to Dverger, the remote copy takes the new material and scale
            // and drops the Fuling ears.
            Assert.Contains("material Dverger_Female_Body", later);
            Assert.Contains("visual scale (0.9, 0.927, 0.9)", later);
            Assert.DoesNotContain("PELVITIX_Fuling_Ears", later);
        }
    }
}
