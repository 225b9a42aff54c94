/*
 * Checks that each translated UI resource file has exactly the German resource's keys and, for
 * every key, the same numbered format placeholders in any order.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace VelteLio.Tests;

public sealed class UiTranslationTests
{
    [Theory]
    [InlineData("fr"), InlineData("it"), InlineData("en"), InlineData("es"), InlineData("pt"), InlineData("sq")]
    public void Language_file_has_the_keys_and_placeholders_of_the_German_resource(string language)
    {
        var german = Load("Ui.resx");
        var translated = Load($"Ui.{language}.resx");

        Assert.Equal(german.Keys.Order(StringComparer.Ordinal), translated.Keys.Order(StringComparer.Ordinal));
        // Indexing translated cannot throw here because the key sets were just asserted equal.
        var wrong = german.Where(e => Placeholders(e.Value) != Placeholders(translated[e.Key])).Select(e => e.Key);
        Assert.Empty(wrong);
    }

    /// <summary>
    /// Sorting makes word order irrelevant: "{1} of {0}" and "{0} von {1}" both give "{0} {1}"; a
    /// brace preceded by another brace is skipped as an escape.
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"(?<!\{)\{\d+[^}]*\}").Select(m => m.Value).Order(StringComparer.Ordinal));

    private static Dictionary<string, string> Load(string fileName)
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until the solution file appears; reaching the
        // filesystem root throws.
        while (!File.Exists(Path.Combine(root, "VelteLio.sln")))
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("VelteLio.sln");
        return XDocument.Load(Path.Combine(root, "VelteLio/src/Resources", fileName)).Root!.Elements("data")
            .ToDictionary(d => (string)d.Attribute("name")!, d => (string?)d.Element("value") ?? "", StringComparer.Ordinal);
    }
}
