using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OSViewer.App.Services;

/// <summary>Runtime language switch: swaps merged resource dictionaries
/// (English provides the fallback for keys a translation omitted) and raises
/// Changed for output that does not update by itself.</summary>
public static class Loc
{
    public static readonly IReadOnlyList<(string Tag, string Name)> Supported =
    [
        ("en", "English"),
        ("ko", "한국어"),
        ("ja", "日本語"),
        ("zh-TW", "中文 (台灣)"),
        ("es", "Español"),
        ("ar", "العربية"),
        ("th", "ไทย"),
        ("vi", "Tiếng Việt"),
    ];

    private static readonly List<System.Windows.ResourceDictionary> Applied = new();

    public static event Action? Changed;

    /// <summary>
    /// Among the supported tags, only Arabic is right-to-left.
    /// </summary>
    public static bool IsRightToLeft => Current == "ar";

    public static void Apply(string? tag)
    {
        var resolved = string.IsNullOrEmpty(tag) ? Match(SystemCulture) : tag;
        // A saved tag that is not in Supported, including one with a different case, falls back to
        // English.
        if (Supported.All(s => s.Tag != resolved)) resolved = "en";
        var merged = System.Windows.Application.Current.Resources.MergedDictionaries;
        // Only the dictionaries this class added are removed. Any other merged dictionaries stay
        // in place.
        foreach (var dictionary in Applied) merged.Remove(dictionary);
        Applied.Clear();
        // Every locale loads English first, so keys a translation omits
        // still resolve; a missing dictionary file is skipped.
        foreach (var tagToLoad in resolved == "en" ? new[] { "en" } : new[] { "en", resolved })
            foreach (var kind in Kinds)
            {
                System.Windows.ResourceDictionary dictionary;
                try
                {
                    dictionary = new System.Windows.ResourceDictionary
                    {
                        Source = new Uri($"pack://application:,,,/OSViewer;component/Strings/{kind}.{tagToLoad}.xaml")
                    };
                }
                catch (IOException)
                {
                    continue;
                }

                // A later merged dictionary wins a lookup, so the translation added after English
                // overrides it key by key.
                merged.Add(dictionary);
                Applied.Add(dictionary);
            }

        Current = resolved;
        // Both the current thread and threads started later use the choice.
        var culture = CultureInfo.GetCultureInfo(resolved);
        // Only the UI culture changes. CurrentCulture keeps the system's number and date
        // formatting, and Format below uses that.
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        Changed?.Invoke();
    }

    private static readonly string[] Kinds = ["Android", "Pc", "PcViewers", "PcSettings"];

    /// <summary>Captured before anything else touches the thread culture.</summary>
    public static CultureInfo SystemCulture { get; } = CultureInfo.CurrentUICulture;

    /// <summary>Maps the system language onto a built locale: any Chinese
    /// goes to Traditional Chinese, an unsupported language to English.</summary>
    static string Match(CultureInfo culture)
    {
        if (culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return "zh-TW";
        var two = culture.TwoLetterISOLanguageName;
        // For example, "ko-KR" maps to "ko" and "pt-BR" maps to "en".
        return Supported.Any(s => s.Tag == two) ? two : "en";
    }

    public static string Current { get; private set; } = "en";

    /// <summary>Falls back to the key itself when no dictionary defines it.</summary>
    public static string Get(string key) =>
        System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    public static string Format(string key, params object[] args)
    {
        var format = Get(key);
        try
        {
            // Numbers and dates follow the system formatting culture, not the chosen language.
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // A translated template whose placeholders do not line up with the
            // argument list must not crash the dialog or the formatting call.
            return format;
        }
    }
}
