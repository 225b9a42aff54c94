/*
 * Checks the UI resource texts against the source code. The tests scan both source trees, with
 * whole-line comments removed, for the lookup patterns used, add keys built from enum names, and
 * require each key to exist in the invariant resource set. They then count the arguments at each
 * format call and compare that count with the placeholders in the resource text.
 */
using System.Collections;
using System.Globalization;
using System.Resources;
using System.Text.RegularExpressions;
using VelteLio.Application.Services.Assistant;
using VelteLio.Application.Services.Licensing;
using VelteLio.Domain;

namespace VelteLio.Tests;

public sealed class UiResourceTests
{
    /// <summary>
    /// Loaded once from the invariant resource set and shared by both tests.
    /// </summary>
    private static readonly Dictionary<string, string> Texts = LoadTexts();

    [Fact]
    public void Every_key_the_code_looks_up_is_in_the_resource()
    {
        // Ordinal sorting removes duplicates when the same key is used in many places.
        var keys = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (_, src) in Sources())
        {
            // Matches UiText/AppText.T or Format with a literal key, and bare T("Key") only when
            // no word character or dot comes just before it, so calls such as x.T(...) are left
            // out.
            foreach (Match m in Regex.Matches(src, @"(?:(?:UiText|AppText)\.(?:T|Format)|(?<![\w.])T)\(\s*""(\w+)""\s*[,)]"))
                keys.Add(m.Groups[1].Value);
            // Catches T(condition ? "A" : "B") and records both keys.
            foreach (Match m in Regex.Matches(src, @"(?:UiText|AppText)\.T\([^;""]*\?\s*""(\w+)""\s*:\s*""(\w+)""\s*\)"))
            {
                keys.Add(m.Groups[1].Value);
                keys.Add(m.Groups[2].Value);
            }

            // Keys held in tables: theme names (ThemeManager) and licence field labels.
            foreach (Match m in Regex.Matches(src, @"\.xaml"", ""(\w+)""|=> ""(LicenseField\w+)"""))
                keys.Add(m.Groups[1].Value + m.Groups[2].Value);
        }

        // Keys composed at run time from enum member names.
        (string Prefix, Type Enum)[] families =
        [
            ("Status_", typeof(InvoiceStatus)), ("InvoiceType_", typeof(InvoiceType)), ("QuoteStatus_", typeof(QuoteStatus)),
            ("BankImportStatus_", typeof(BankImportEntryStatus)), ("RecipientAddressPosition_", typeof(RecipientAddressPosition)),
            ("FinancialCategory_", typeof(FinancialCategory)), ("FinancialYearPositionType_", typeof(FinancialYearPositionType)),
            ("FinancialEntryType_", typeof(FinancialEntryType)), ("DunningLevel", typeof(DunningLevel)),
            ("DunningRunResult", typeof(DunningRunItemResult)), ("DunningDocumentStatus", typeof(DunningDocumentStatus)),
            ("LicenseActivationRejected_", typeof(LicenseActivationRejectionReason)),
            ("AssistantLoadError", typeof(AssistantLoadFailureKind)), ("AssistantDownloadError", typeof(AssistantModelDownloadFailureKind)),
        ];
        // Adds prefix plus each member name, e.g. "Status_" for every InvoiceStatus member; some
        // prefixes, such as "DunningLevel", have no underscore.
        foreach (var (prefix, type) in families)
            keys.UnionWith(Enum.GetNames(type).Select(name => prefix + name));

        var missing = keys.Where(key => !Texts.ContainsKey(key)).ToList();
        // More than 1000 keys shows the scan really found the sources, so an empty missing list is
        // meaningful.
        Assert.True(keys.Count > 1000);
        Assert.Empty(missing);
    }

    [Fact]
    public void Every_format_text_takes_the_arguments_its_callers_pass()
    {
        var wrong = new List<string>();
        foreach (var (file, src) in Sources())
        {
            // Two call shapes: AppText.Format("Key", ...) and string.Format with an optional first
            // argument followed by UiText/AppText.T("Key"), where the match ends after the T call.
            var calls = Regex.Matches(src, @"AppText\.Format\(\s*""(\w+)""")
                .Concat(Regex.Matches(src, @"[sS]tring\.Format\(\s*(?:[\w.]+,\s*)?(?:UiText|AppText)\.T\(""(\w+)""(?:,\s*\w+)?\)"));
            foreach (var m in calls)
            {
                var key = m.Groups[1].Value;
                // Counts arguments after the match: for AppText.Format("K", a, b) the rest ", a,
                // b)" gives 2.
                var passed = CountRemainingArguments(src, m.Index + m.Length);
                // Keys missing from the resource are skipped here; the other test reports them.
                if (Texts.TryGetValue(key, out var text) && Placeholders(text) != passed)
                    wrong.Add($"{Path.GetFileName(file)}: {key} gets {passed}");
            }
        }

        Assert.Empty(wrong);
    }

    /// <summary>
    /// Returns the highest placeholder index plus one, ignoring those directly after "{"; "{0} of
    /// {2}" gives 3, and text without placeholders gives 0.
    /// </summary>
    private static int Placeholders(string text) =>
        Regex.Matches(text, @"(?<!\{)\{(\d+)[^}]*\}").Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();

    // Counts the top-level arguments between pos and the closing parenthesis of the call.
    private static int CountRemainingArguments(string src, int pos)
    {
        // depth counts open brackets of any kind, so commas inside nested calls, arrays or braces
        // are ignored; ", F(a, b), c)" gives 2.
        int depth = 0, commas = 0;
        for (var i = pos; i < src.Length; i++)
        {
            var c = src[i];
            if (c is '"' or '\'')
            {
                // Skips a string or char literal, jumping over any character after a backslash, so
                // brackets and commas in text are not counted.
                for (i++; i < src.Length && src[i] != c; i++)
                    if (src[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}' && depth-- == 0) return commas;
            else if (c == ',' && depth == 0) commas++;
        }

        // If the text ends before the call closes, the commas counted so far are returned.
        return commas;
    }

    private static IEnumerable<(string File, string Source)> Sources()
    {
        // Walks up from the test output folder to the folder holding VelteLio.sln, and throws once
        // it passes the root.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "VelteLio.sln")))
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("VelteLio.sln");
        // Both source trees are read, and whole-line // comments are blanked out so commented-out
        // calls are not counted.
        return new[] { "VelteLio.Wpf/src", "VelteLio/src" }
            .SelectMany(dir => Directory.EnumerateFiles(Path.Combine(root, dir), "*.cs", SearchOption.AllDirectories))
            .Select(file => (file, Regex.Replace(File.ReadAllText(file), @"^\s*//.*$", "", RegexOptions.Multiline)));
    }

    /// <summary>
    /// Only the invariant set is read (created if needed, no parent fallback), and key comparison
    /// is ordinal.
    /// </summary>
    private static Dictionary<string, string> LoadTexts() =>
        new ResourceManager("VelteLio.Resources.Ui", typeof(AppText).Assembly)
            .GetResourceSet(CultureInfo.InvariantCulture, true, false)!
            .Cast<DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!, StringComparer.Ordinal);
}
