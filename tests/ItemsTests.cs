using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class ItemsTests
    {
        [Fact]
        public void PluginStylesAreOfferedWornAndUseTheGamesHairMaterialAndShaders()
        {
            using var host = new HostRun();
            string script = "click New\n" + string.Concat(Enumerable.Repeat("click HairPanel/Right\n", 8))
                + string.Concat(Enumerable.Repeat("click BeardPanel/Right\n", 4))
                + "show HairPanel/Selected\nshow BeardPanel/Selected\nset CharacterName Brok\nclick Done\nplay brok\nplayer local\n";
            string output = host.Run(script);

            Assert.DoesNotContain("Exception", output);
            // The arrows reach the plug-in's styles (sorted after the game's Hair1-3 / Beard1-3).
            Assert.Contains("Selected \"$customization_hairdwarfbraid\"", output);
            Assert.Contains("Selected \"$customization_bearddwarf1\"", output);
            string profile = File.ReadAllText(Path.Combine(host.SavesDir, "brok.profile"));
            Assert.Contains("hair=HairDwarfbraid", profile);
            Assert.Contains("beard=BeardDwarf1", profile);
            // Worn in the world: eyes, hair and beard attached from the world's item table.
            Assert.Equal(3, Regex.Matches(output, @"added .*/Helmet_attach/attach\(Clone\)").Count);
            // One warning site for all shaders: only the last missing one (LitMetal) is reported,
            // so the game's Custom/Hair, /Player and /Creature replaced the earlier Brivovel ones.
            Assert.Equal(new[] { "Shader not found Custom/LitMetal" }, Regex.Matches(output, @"Shader not found \S+").Select(m => m.Value));

            File.WriteAllText(Path.Combine(host.ConfigDir, "brivovel.beldevio.BralaTor.cfg"), "[9 - Diagnostics]\nEnable Debug Diagnostics = true\n");
            output = host.Run("");
            Assert.Contains("Rebound 59 custom Hair/Beard material slot(s) to vanilla PlayerHair.", output);
            Assert.All(Regex.Matches(output, @"Shader not found .*").Select(m => m.Value), l => Assert.Equal("Shader not found Custom/LitMetal", l));
        }
    }
}
