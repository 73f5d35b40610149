/*
 * Holds the program's translation catalogs and applies them to WPF element trees. The constructor
 * builds one English-to-translation map per language from text rows, then records every English
 * string seen as the set of known texts. SetLanguage changes the current culture and raises
 * LanguageChanged, and Text looks up and formats strings for that culture. Apply walks logical and
 * visual trees and swaps known English strings for translations. It saves each English original in
 * a hidden attached property so that later language switches can start from English again.
 * AuditUntranslated walks a tree the same way and reports captured keys whose property still shows
 * English although a translation exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace FreeVideoConverter.Services;

public sealed partial class LocalizationService
{
    public static LocalizationService Current { get; } = new();

    /// <summary>
    /// Each entry pairs the code used as a catalog key with a display name and the culture name
    /// passed to CultureInfo. NormalizeCode can only return a code from this list, and it falls
    /// back to "en".
    /// </summary>
    public static IReadOnlyList<LanguageOption> Languages { get; } =
    [
        new LanguageOption("en", "English", "en-US"),
        new LanguageOption("zh-CN", "简体中文", "zh-CN"),
        new LanguageOption("zh-TW", "繁體中文", "zh-TW"),
        new LanguageOption("es", "Español", "es-ES"),
        new LanguageOption("pt-BR", "Português (Brasil)", "pt-BR"),
        new LanguageOption("de", "Deutsch", "de-DE"),
        new LanguageOption("fr", "Français", "fr-FR"),
        new LanguageOption("ja", "日本語", "ja-JP"),
        new LanguageOption("ko", "한국어", "ko-KR"),
        new LanguageOption("ru", "Русский", "ru-RU")
    ];

    /// <summary>
    /// When true on a TextBlock, ApplyProperty leaves its Text untouched, but its tooltip and
    /// automation strings are still translated.
    /// </summary>
    private static readonly DependencyProperty LiveTextProperty = DependencyProperty.RegisterAttached(
        "LiveText", typeof(bool), typeof(LocalizationService), new PropertyMetadata(false));

    public static void MarkLiveText(TextBlock target) => target.SetValue(LiveTextProperty, true);
    /// <summary>
    /// The key properties hold the English source string for one translatable property. Once a
    /// TextBlock shows a translation, its Text no longer matches a catalog key, so later Apply
    /// calls translate from the stored key.
    /// </summary>
    private static readonly DependencyProperty TitleKeyProperty = DependencyProperty.RegisterAttached(
        "TitleKey", typeof(string), typeof(LocalizationService));
    private static readonly DependencyProperty TextKeyProperty = DependencyProperty.RegisterAttached(
        "TextKey", typeof(string), typeof(LocalizationService));
    private static readonly DependencyProperty ContentKeyProperty = DependencyProperty.RegisterAttached(
        "ContentKey", typeof(string), typeof(LocalizationService));
    /// <summary>
    /// Format arguments saved by SetLocalizedContent, so Apply can reformat Content with the same
    /// values after a language change.
    /// </summary>
    private static readonly DependencyProperty ContentArgumentsProperty = DependencyProperty.RegisterAttached(
        "ContentArguments", typeof(object[]), typeof(LocalizationService));
    private static readonly DependencyProperty HeaderKeyProperty = DependencyProperty.RegisterAttached(
        "HeaderKey", typeof(string), typeof(LocalizationService));
    private static readonly DependencyProperty ToolTipKeyProperty = DependencyProperty.RegisterAttached(
        "ToolTipKey", typeof(string), typeof(LocalizationService));
    private static readonly DependencyProperty AutomationKeyProperty = DependencyProperty.RegisterAttached(
        "AutomationKey", typeof(string), typeof(LocalizationService));
    private static readonly DependencyProperty AutomationHelpKeyProperty = DependencyProperty.RegisterAttached(
        "AutomationHelpKey", typeof(string), typeof(LocalizationService));

    public event EventHandler? LanguageChanged;
    public string LanguageCode { get; private set; } = "en";
    public System.Globalization.CultureInfo Culture { get; private set; } =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    private LocalizationService()
    {
        // Outer lookup by language code ignores case, while inner lookup by English text is exact.
        // English has no map because Text returns the English string directly.
        _translations = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["zh-CN"] = Parse(ZhCn),
            ["zh-TW"] = Parse(ZhTw),
            ["es"] = Parse(Es),
            ["pt-BR"] = Parse(PtBr),
            ["de"] = Parse(De),
            ["fr"] = Parse(Fr),
            ["ja"] = Parse(Ja),
            ["ko"] = Parse(Ko),
            ["ru"] = Parse(Ru)
        };
        // Each merge writes into the maps built above, so a row merged later replaces an earlier
        // translation of the same English text.
        MergeFeatureRows(_translations, CropRows);
        MergeFeatureRows(_translations, CropAspectRows);
        MergeFeatureRows(_translations, ReliabilityRows);
        MergeFeatureRows(_translations, AttributionRows);
        MergeFeatureRows(_translations, ProjectSafetyRows);
        MergeFeatureRows(_translations, AccessibilityRows);
        MergeCompactRows(_translations, TrackRows);
        MergeCompactRows(_translations, ProductivityRows);
        MergeCompactRows(_translations, SubtitleMediaRows);
        SharedVideoTranslations.Merge(_translations);
        EncodingTranslations.Merge(_translations);
        OnlineFeatureTranslations.Merge(_translations);
        // Must run after every merge. This union of all languages' keys decides which English
        // strings Apply will capture and translate.
        _knownEnglishTexts = _translations.Values.SelectMany(map => map.Keys).ToHashSet(StringComparer.Ordinal);
    }

    public void SetLanguage(string code)
    {
        code = NormalizeCode(code);
        // First cannot fail here because NormalizeCode only returns codes present in Languages.
        var language = Languages.First(language => language.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
        LanguageCode = language.Code;
        Culture = System.Globalization.CultureInfo.GetCultureInfo(language.CultureName);
        // CurrentUICulture affects only the calling thread. DefaultThreadCurrentUICulture covers
        // threads started later. Listeners are notified only after both are set.
        System.Globalization.CultureInfo.CurrentUICulture = Culture;
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = Culture;
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    public string Text(string english, params object?[] arguments)
    {
        // A missing language map or missing entry falls back to the English text, so untranslated
        // strings still show in English.
        var format = LanguageCode.Equals("en", StringComparison.OrdinalIgnoreCase)
            ? english
            : _translations.TryGetValue(LanguageCode, out var map) &&
              map.TryGetValue(english, out var localized)
                ? localized
                : english;
        // With no arguments the template is returned unformatted, so literal braces survive. With
        // arguments, Culture drives number formats, e.g. "{0:N1}" with 1234.5 gives "1.234,5"
        // under de-DE. A template whose placeholders don't fit the arguments comes back
        // unformatted rather than throwing.
        if (arguments.Length == 0) return format;
        try { return string.Format(Culture, format, arguments); }
        catch { return format; }
    }

    public void SetLocalizedContent(ContentControl target, string english,
        params object?[] arguments)
    {
        // The key and arguments are stored before setting Content so later Apply calls rebuild the
        // same text in the new language.
        target.SetValue(ContentKeyProperty, english);
        target.SetValue(ContentArgumentsProperty, arguments);
        target.Content = Text(english, arguments);
    }

    public bool HasCompleteCatalog(string code, out IReadOnlyList<string> missing)
    {
        // English counts as complete. An unknown code reports every known text as missing, in set
        // order. A known code reports only the absent keys, sorted. Entries with empty values
        // count as present here, unlike in HasCatalogEntry.
        if (code.Equals("en", StringComparison.OrdinalIgnoreCase)) { missing = Array.Empty<string>(); return true; }
        if (!_translations.TryGetValue(code, out var map)) { missing = _knownEnglishTexts.ToList(); return false; }
        missing = _knownEnglishTexts.Where(key => !map.ContainsKey(key)).OrderBy(key => key).ToList();
        return missing.Count == 0;
    }

    internal int CatalogEntryCount(string code)
    {
        // For English the count is the union of keys across all languages. For an unknown code it
        // is 0.
        if (code.Equals("en", StringComparison.OrdinalIgnoreCase)) return _knownEnglishTexts.Count;
        return _translations.TryGetValue(code, out var map) ? map.Count : 0;
    }

    internal bool HasCatalogEntry(string code, string english)
    {
        if (code.Equals("en", StringComparison.OrdinalIgnoreCase))
            return _knownEnglishTexts.Contains(english);
        return _translations.TryGetValue(code, out var map) &&
               map.TryGetValue(english, out var localized) &&
               !string.IsNullOrWhiteSpace(localized);
    }

    public void Apply(DependencyObject root)
    {
        if (root is FrameworkElement frameworkRoot)
        {
            // SetCurrentValue changes Language and FlowDirection without replacing bindings or
            // styles on the root. The direction is taken from the culture's text info.
            frameworkRoot.SetCurrentValue(FrameworkElement.LanguageProperty,
                System.Windows.Markup.XmlLanguage.GetLanguage(Culture.IetfLanguageTag));
            frameworkRoot.SetCurrentValue(FrameworkElement.FlowDirectionProperty,
                Culture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);
        }
        // Iterative depth-first walk with an explicit stack. An element can be reached through
        // both the logical and visual trees, and the visited set processes it only once.
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var item = pending.Pop();
            if (!visited.Add(item)) continue;
            ApplyObject(item);
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>())
                pending.Push(child);
            if (item is Visual or Visual3D)
                for (int count = VisualTreeHelper.GetChildrenCount(item), index = 0; index < count; index++)
                    pending.Push(VisualTreeHelper.GetChild(item, index));
            // Context menus are pushed explicitly because this walk would not otherwise reach
            // them.
            if (item is FrameworkElement framework && framework.ContextMenu is not null)
                pending.Push(framework.ContextMenu);
        }
    }

    public IReadOnlyList<string> AuditUntranslated(DependencyObject root)
    {
        var remaining = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<DependencyObject>();
        var pending = new Stack<DependencyObject>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            // Mirrors Apply's walk but does not visit context menus. Under English, Text returns
            // every key unchanged, so the result is empty.
            var item = pending.Pop();
            if (!visited.Add(item)) continue;
            if (item is Window window) AuditProperty(window, Window.TitleProperty, TitleKeyProperty, remaining);
            if (item is TextBlock text) AuditProperty(text, TextBlock.TextProperty, TextKeyProperty, remaining);
            if (item is HeaderedItemsControl items) AuditProperty(items, HeaderedItemsControl.HeaderProperty, HeaderKeyProperty, remaining);
            else if (item is HeaderedContentControl headered) AuditProperty(headered, HeaderedContentControl.HeaderProperty, HeaderKeyProperty, remaining);
            if (item is ContentControl content) AuditProperty(content, ContentControl.ContentProperty, ContentKeyProperty, remaining);
            if (item is FrameworkElement framework)
            {
                AuditProperty(framework, ToolTipService.ToolTipProperty, ToolTipKeyProperty, remaining);
                AuditProperty(framework, AutomationProperties.NameProperty, AutomationKeyProperty, remaining);
                AuditProperty(framework, AutomationProperties.HelpTextProperty, AutomationHelpKeyProperty, remaining);
            }
            foreach (var child in LogicalTreeHelper.GetChildren(item).OfType<DependencyObject>())
                pending.Push(child);
            if (item is Visual or Visual3D)
                for (int count = VisualTreeHelper.GetChildrenCount(item), index = 0; index < count; index++)
                    pending.Push(VisualTreeHelper.GetChild(item, index));
        }
        return remaining.OrderBy(value => value).ToList();
    }

    public static string NormalizeCode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "en";
        // Accepts display names as well as codes. " Deutsch " trims and lowercases to "deutsch"
        // and becomes "de". "ZH-cn" passes through as "zh-cn" and matches "zh-CN"
        // case-insensitively. An unlisted value such as "it" ends as "en".
        var legacy = value.Trim().ToLowerInvariant() switch
        {
            "english" => "en",
            "简体中文" => "zh-CN",
            "繁體中文" => "zh-TW",
            "español" => "es",
            "português" or "português (brasil)" => "pt-BR",
            "deutsch" => "de",
            "français" => "fr",
            "日本語" => "ja",
            "한국어" => "ko",
            "русский" => "ru",
            var known => known
        };
        return Languages.FirstOrDefault(language => language.Code.Equals(legacy, StringComparison.OrdinalIgnoreCase))?.Code ?? "en";
    }
    private void ApplyObject(DependencyObject value)
    {
        // An element can match several branches. A Window is also a ContentControl and a
        // FrameworkElement, so its title, content, tooltip and automation strings are all handled.
        if (value is Window window) ApplyProperty(window, Window.TitleProperty, TitleKeyProperty);
        if (value is TextBlock text) ApplyProperty(text, TextBlock.TextProperty, TextKeyProperty);
        if (value is HeaderedItemsControl items) ApplyProperty(items, HeaderedItemsControl.HeaderProperty, HeaderKeyProperty);
        else if (value is HeaderedContentControl headered) ApplyProperty(headered, HeaderedContentControl.HeaderProperty, HeaderKeyProperty);
        if (value is ContentControl content) ApplyProperty(content, ContentControl.ContentProperty, ContentKeyProperty);
        if (value is FrameworkElement framework)
        {
            ApplyProperty(framework, ToolTipService.ToolTipProperty, ToolTipKeyProperty);
            ApplyProperty(framework, AutomationProperties.NameProperty, AutomationKeyProperty);
            ApplyProperty(framework, AutomationProperties.HelpTextProperty, AutomationHelpKeyProperty);
        }
    }

    private void ApplyProperty(DependencyObject target, DependencyProperty property, DependencyProperty keyProperty)
    {
        if (property == TextBlock.TextProperty &&
            (bool)target.GetValue(LiveTextProperty))
            return;
        // A missing key means this property has not been captured yet. Only a plain string that is
        // a known English text is adopted. Data-bound values and non-string content such as child
        // panels are skipped.
        var key = target.GetValue(keyProperty) as string;
        if (key is null)
        {
            if (System.Windows.Data.BindingOperations.IsDataBound(target, property)) return;
            if (target.GetValue(property) is not string currentValue ||
                !_knownEnglishTexts.Contains(currentValue))
                return;
            key = currentValue;
            // Stores the English original before translating so that this branch runs once per
            // property.
            target.SetValue(keyProperty, key);
        }
        // Only Content uses stored arguments. Every other property is translated without
        // formatting.
        target.SetCurrentValue(property, Text(key, keyProperty == ContentKeyProperty &&
            target.GetValue(ContentArgumentsProperty) is object?[] arguments ? arguments : []));
    }

    private void AuditProperty(DependencyObject target, DependencyProperty property,
        DependencyProperty keyProperty, ISet<string> remaining)
    {
        // Skips properties with no captured key and keys whose translation equals the English
        // text, because then there is nothing to apply. It reports a key only while the property
        // still shows the English original.
        if (target.GetValue(keyProperty) is not string key) return;
        var localized = Text(key);
        if (localized.Equals(key, StringComparison.Ordinal)) return;
        if (target.GetValue(property) is string current &&
            current.Equals(key, StringComparison.Ordinal))
            remaining.Add(key);
    }

    private static Dictionary<string, string> Parse(string text)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Trimming each entry also strips a trailing carriage return. Each line is
        // "english|||translation". Lines without the separator or with an empty key are ignored,
        // and a repeated key keeps its last value.
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var split = line.IndexOf("|||", StringComparison.Ordinal);
            if (split > 0) result[line[..split]] = line[(split + 3)..];
        }
        return result;
    }

    private static void MergeFeatureRows(
        Dictionary<string, Dictionary<string, string>> translations, string rows)
    {
        foreach (var line in rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Rows are "language|||english|||translation". The limit of 3 lets the translation
            // itself contain "|||". Rows for codes with no map are dropped.
            var parts = line.Split("|||", 3);
            if (parts.Length == 3 && translations.TryGetValue(parts[0], out var map))
                map[parts[1]] = parts[2];
        }
    }

    private static void MergeCompactRows(
        Dictionary<string, Dictionary<string, string>> translations, string rows)
    {
        // Column order after the English text must match these codes. Every code must already have
        // a map, because the indexer below throws for a missing one.
        string[] languages = ["zh-CN", "zh-TW", "es", "pt-BR", "de", "fr", "ja", "ko", "ru"];
        foreach (var line in rows.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split("|||");
            // A row is used only if it has exactly the English text plus nine translations. A
            // translation containing "|||" changes the count, and that row is skipped.
            if (parts.Length != languages.Length + 1) continue;
            for (var index = 0; index < languages.Length; index++) translations[languages[index]][parts[0]] = parts[index + 1];
        }
    }
}
