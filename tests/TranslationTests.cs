/*
 * Writes English and German word files into the translation folder, then shows the creator in the
 * default language, in German and in French, checking the labels each time. A second, fresh host
 * with no word files checks the words shipped with the plug-in.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    public class TranslationTests
    {
        [Fact]
        public void JsonWordsLabelTheCreatorPerLanguageWithEnglishFallback()
        {
            using var host = new HostRun();
            string folder = Path.Combine(host.ConfigDir, "BralaTor-translation");
            Directory.CreateDirectory(folder);
            // The English file sets three keys. The German one omits pelvitix_skin_color, which
            // exercises the fallback.
            File.WriteAllText(Path.Combine(folder, "English.json"), "{\"pelvitix_race\": \"Race\", \"tag_haircolor\": \"HAIR COLOUR\", \"pelvitix_skin_color\": \"Skin colour\"}");
            File.WriteAllText(Path.Combine(folder, "German.json"), "{\"pelvitix_race\": \"Rasse\", \"tag_haircolor\": \"HAARFARBE\"}");
            string output = host.Run("click New\nshow\nlanguage German\nshow\nlanguage French\nshow\n");

            Assert.DoesNotContain("Exception", output);
            // Three parts: before the German switch, the German part and the French part.
            string[] parts = Regex.Split(output, "> language ");
            Assert.Equal(3, parts.Length);
            // English file: its words replace the plug-in's defaults ("RACE", "Skin Color").
            Assert.Contains("Sex \"Race\"", parts[0]);
            Assert.Contains("HAIR COLOR_Title \"HAIR COLOUR\"", parts[0]);
            Assert.Contains("SKIN COLOR_Title \"Skin colour\"", parts[0]);
            // German: its word; a key it lacks keeps the plug-in's default.
            Assert.Contains("language German", parts[1]);
            Assert.Contains("HAIR COLOR_Title \"HAARFARBE\"", parts[1]);
            Assert.Contains("SKIN COLOR_Title \"Skin Color\"", parts[1]);
            // French has no file: English words again.
            Assert.Contains("HAIR COLOR_Title \"HAIR COLOUR\"", parts[2]);
            Assert.Contains("SKIN COLOR_Title \"Skin colour\"", parts[2]);
            // The English file still holds the test's own word, so startup did not overwrite it.
            Assert.Contains("HAIR COLOUR", File.ReadAllText(Path.Combine(folder, "English.json")));

            // A fresh install: the shipped English words, no warning, no bare keys.
            using var fresh = new HostRun();
            string shipped = fresh.Run("show\nclick New\nshow\n");
            Assert.DoesNotContain("No translation file found", shipped);
            Assert.DoesNotContain("$tag_", shipped);
            Assert.Contains("Text \"Edit\"", shipped);
            Assert.Contains("EYE COLOR_Title \"Eye Color\"", shipped);
            Assert.Contains("Height_Label \"Height\"", shipped);
        }
    }
}
