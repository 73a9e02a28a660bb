/*
 * Starts the host with an empty script and diagnostics on. It checks that the three races are
 * registered, that the config file holds its default keys, that the translation folder is created
 * and that every Harmony patch target in the plug-in assembly is reported as patched.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginStartsRegistersRacesWritesConfigAndAppliesEveryPatch()
        {
            using var host = new HostRun();
            File.WriteAllText(Path.Combine(host.ConfigDir, "brivovel.beldevio.BralaTor.cfg"), "[9 - Diagnostics]\nEnable Debug Diagnostics = true\n");
            string output = host.Run("");

            Assert.DoesNotContain("Exception", output);
            foreach (string race in new[] { "Alfir", "Dverger", "Fuling" })
                Assert.Contains("Registered race '" + race + "'", output);
            string cfg = File.ReadAllText(Path.Combine(host.ConfigDir, "brivovel.beldevio.BralaTor.cfg"));
            foreach (string key in new[] { "Lock Configuration = true", "Enable Custom Races = true", "Enable Tattoos = true", "Cloth Helmet Uniform Scale = 1", "Enable Debug Diagnostics = true" })
                Assert.Contains(key, cfg);
            Assert.True(Directory.Exists(Path.Combine(host.ConfigDir, "BralaTor-translation")));
            // Every [HarmonyPatch(typeof(X), "Method")] in the plug-in is applied.
            var patched = typeof(PlayerColors.Launch).Assembly.GetTypes()
                .SelectMany(t => t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Cast<HarmonyLib.HarmonyPatch>())
                .Select(a => a.info.declaringType.Name + "." + a.info.methodName).Distinct().ToList();
            // Exactly 24 distinct patch targets are expected.
            Assert.Equal(24, patched.Count);
            foreach (string method in patched)
                Assert.Matches(new Regex(@"Patched " + Regex.Escape(method) + " \\("), output);
        }
    }
}
