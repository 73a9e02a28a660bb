/*
 * Loads a hand-written Dverger profile with the cloth-helmet scale set to 1.2, equips three
 * helmets in turn and then none. From each "player local" answer the test keeps the first "
 * helmet " line and checks which parent the helmet hangs under and at what scale.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class HelmetTests
    {
        [Fact]
        public void RaceHelmetsKeepAuthoredScaleIsolatePointyHatAndWrapClothAtTheSetting()
        {
            using var host = new HostRun();
            File.WriteAllText(Path.Combine(host.SavesDir, "brok.profile"), "name=Brok\nmodel=0\ncustom.BrivovelRace=Dverger\n");
            string output = host.Run(string.Join("\n", "config 4 - Race Fit/Cloth Helmet Uniform Scale 1.2", "play Brok",
                "equip HelmetLeather", "player local", "equip HelmetPointyHat", "player local", "equip HelmetHood", "player local",
                "unequip", "player local", "show PELVITIX_ClothHelmetUniformScale"));
            // FirstOrDefault gives null for an answer with no helmet line, which is what the
            // unequipped case is checked against.
            string[] helmets = output.Split("\n> ").Where(s => s.StartsWith("player local"))
                .Select(p => p.Split('\n').FirstOrDefault(l => l.StartsWith("  helmet "))).ToArray();

            Assert.DoesNotContain("Exception", output);
            Assert.StartsWith("  helmet attach(Clone) under Helmet_attach scale (1.235, 0.988, 1.179)", helmets[0]);
            // The backreference \1 requires all three scale components to be the same number, so
            // the pointy hat's scale is uniform.
            Assert.Matches(@"under PELVITIX_RuntimeScaleHeadgearIsolation scale \((\d\.\d+), \1, \1\)", helmets[1]);
            // The hood: its authored fit on the race's socket, times the setting.
            Assert.StartsWith("  helmet attach(Clone) under PELVITIX_ClothHelmetUniformScale scale (1.482, 1.185, 1.415)", helmets[2]);
            Assert.Null(helmets[3]);
            // After unequip, showing the cloth wrapper answers "unknown", so the wrapper no longer
            // exists.
            Assert.EndsWith("unknown: PELVITIX_ClothHelmetUniformScale\n", output);
        }
    }
}
