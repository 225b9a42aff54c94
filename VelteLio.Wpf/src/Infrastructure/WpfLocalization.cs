/*
 * Translates literal German UI text at load time into the current app language by reverse lookup.
 * On first need it lazily builds a map from each invariant resource string to the keys that carry
 * that text. After Register, every FrameworkElement Loaded event rewrites the window title, local
 * TextBlock text, string headers and content, tooltips and DataGrid column headers. Text is
 * replaced only when the language is not DE and all matching keys give exactly one distinct
 * non-blank translation; otherwise the original text stays.
 */
using System.Globalization;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using VelteLio.Domain;

namespace VelteLio.Wpf.Infrastructure;

internal static class WpfLocalization
{
    /// <summary>
    /// Reads the Ui resources from the assembly that holds AppText.
    /// </summary>
    private static readonly ResourceManager Resources = new("VelteLio.Resources.Ui", typeof(AppText).Assembly);
    /// <summary>
    /// Lazy defers building the map until the first non-German translation and, in its default
    /// mode, builds it only once.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string[]>> GermanTextToKeys = new(BuildGermanTextToKeys);
    private static bool _registered;

    public static void Register()
    {
        // Calls after the first return here, so the class handler is added only once.
        if (_registered)
        {
            return;
        }

        _registered = true;
        // A class handler fires for the Loaded event of every FrameworkElement in the application,
        // including elements loaded again after being re-added.
        EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded));
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        // The first matching case wins; Window comes before ContentControl, which it derives from,
        // so only its Title is translated.
        switch (element)
        {
            case Window window:
                window.Title = Translate(window.Title);
                break;
            // ReadLocalValue yields a string only for literal text; bound text returns a binding
            // expression and is left alone.
            case TextBlock text when text.ReadLocalValue(TextBlock.TextProperty) is string source:
                text.Text = Translate(source);
                break;
            case MenuItem menuItem when menuItem.Header is string header:
                menuItem.Header = Translate(header);
                break;
            case HeaderedContentControl headeredContent when headeredContent.Header is string header:
                headeredContent.Header = Translate(header);
                break;
            case HeaderedItemsControl headeredItems when headeredItems.Header is string header:
                headeredItems.Header = Translate(header);
                break;
            case ContentControl contentControl when contentControl.Content is string content:
                contentControl.Content = Translate(content);
                break;
        }

        // Tooltips are handled separately from the switch, so an element can have both its text
        // and its tooltip translated.
        if (element.ToolTip is string toolTip)
        {
            element.ToolTip = Translate(toolTip);
        }

        // Columns are not FrameworkElements and get no Loaded event of their own, so their headers
        // are translated through the grid.
        if (element is DataGrid grid)
        {
            foreach (var column in grid.Columns)
            {
                if (column.Header is string header)
                {
                    column.Header = Translate(header);
                }
            }
        }
    }

    private static string Translate(string source)
    {
        if (UiText.AppLanguage == AppLanguage.DE || string.IsNullOrWhiteSpace(source))
        {
            return source;
        }

        var prefix = string.Empty;
        var value = source;
        // A leading access-key underscore is dropped for the lookup and put back afterwards, so
        // "_Abc" is looked up as "Abc" and, if that maps to "Xyz", returns "_Xyz"; a lone "_" is
        // kept as is.
        if (value[0] == '_' && value.Length > 1)
        {
            prefix = "_";
            value = value[1..];
        }

        if (!GermanTextToKeys.Value.TryGetValue(value, out var keys) || keys.Length == 0)
        {
            return source;
        }

        // If two keys share the German text "Neu" and translate to "New" and "New…", there are two
        // distinct results and the source is kept; if both give "New", the text becomes "New".
        var distinctTranslations = keys
            .Select(UiText.T)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return distinctTranslations.Length == 1
            ? prefix + distinctTranslations[0]
            : source;
    }

    private static IReadOnlyDictionary<string, string[]> BuildGermanTextToKeys()
    {
        var result = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        // Uses the invariant-culture set as the German source text, falling back through parent
        // cultures.
        var resourceSet = Resources.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true);
        if (resourceSet is null)
        {
            // Without a resource set, the map is empty and Translate always returns its input.
            return new Dictionary<string, string[]>(StringComparer.Ordinal);
        }

        foreach (System.Collections.DictionaryEntry entry in resourceSet)
        {
            if (entry.Key is not string key || entry.Value is not string value || string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            // Keys with identical text are grouped under one entry, which is what makes the
            // ambiguity check in Translate possible.
            if (!result.TryGetValue(value, out var keys))
            {
                result[value] = keys = [];
            }

            keys.Add(key);
        }

        return result.ToDictionary(pair => pair.Key, pair => pair.Value.ToArray(), StringComparer.Ordinal);
    }
}
