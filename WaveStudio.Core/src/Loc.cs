using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace WaveStudio.Core;

/// <summary>
/// The localization layer: one active language for the strings shown to people.
/// Keys are the source text, shown as they are while the language is Russian; any other
/// language reads a flat table keyed by that text, and a key missing from the table
/// shows its source text.
/// </summary>
public static class Loc
{
    /// <summary>The languages with shipped support.</summary>
    public const string Russian = "ru";
    public const string English = "en";
    /// <summary>The stored value meaning "the machine's language, chosen at start-up".</summary>
    public const string SystemSetting = "system";

    static FrozenDictionary<string, string>? table;

    /// <summary>The active language; <see cref="Russian"/> until a table loads.</summary>
    public static string Language { get; private set; } = Russian;
    public static bool IsRussian => Language == Russian;

    public static IReadOnlyList<string> Supported => [Russian, English];

    /// <summary>The language a <c>"system"</c> setting, or an unset one, resolves to.</summary>
    public static string SystemLanguage(CultureInfo? culture = null) =>
        (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == Russian ? Russian : English;

    /// <summary>
    /// The language a stored setting names. <c>"system"</c>, <c>null</c> and any name with
    /// no plural rule all mean "the machine's language" — a machine in any language other
    /// than Russian gets English.
    /// </summary>
    public static string Resolve(string? setting, CultureInfo? culture = null) =>
        setting is null || !PluralRules.ContainsKey(setting)
            ? SystemLanguage(culture)
            : setting;

    /// <summary>
    /// Set the active language. A table of any other language is read from the
    /// <c>Languages</c> folder or the embedded resource; an unknown name — or an unreadable
    /// or missing table — yields Russian, which needs no table.
    /// </summary>
    public static void Use(string language)
    {
        // Only a language with a plural rule reaches LoadTable; Russian and unknown names skip the
        // file read entirely.
        FrozenDictionary<string, string>? loaded = language != Russian && PluralRules.ContainsKey(language) ? LoadTable(language) : null;
        // A failed load falls back to Russian rather than keeping the previous language, so
        // Language and table always change together.
        if (loaded is null)
        {
            Language = Russian;
            table = null;
            return;
        }
        Language = language;
        table = loaded;
    }

    /// <summary>
    /// Install a custom table under a name with a <see cref="PluralRules"/> entry. Leaves the
    /// active table as it was and throws for a name with no plural rule.
    /// </summary>
    public static void Use(string language, IReadOnlyDictionary<string, string> translations)
    {
        if (!PluralRules.ContainsKey(language))
        {
            throw new ArgumentException($"No plural rule for «{language}».", nameof(language));
        }
        Language = language;
        // Russian stores no table, so L and LP show the source text even if translations were
        // passed for it.
        table = language == Russian ? null : translations.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// A table from <c>Languages/</c> under the application folder when it is present,
    /// else the embedded resource. Null when neither is readable.
    /// </summary>
    public static FrozenDictionary<string, string>? LoadTable(string language)
    {
        try
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Languages", $"{language}.json");
            if (File.Exists(file))
            {
                // A file in the application folder wins over the embedded resource, so a shipped
                // table can be replaced without rebuilding.
                return Parse(File.ReadAllBytes(file));
            }
            using Stream? resource = typeof(Loc).Assembly.GetManifestResourceStream(ResourceName(language));
            if (resource is null)
            {
                return null;
            }
            using var memory = new MemoryStream();
            resource.CopyTo(memory);
            return Parse(memory.ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static string ResourceName(string language) => $"WaveStudio.Localization.{language}.json";

    /// <summary>
    /// A flat translation table: source text to translated text, one string per key.
    /// Entries that are not strings are skipped, with no error.
    /// </summary>
    public static FrozenDictionary<string, string> Parse(ReadOnlySpan<byte> json)
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        if (json.StartsWith(Encoding.UTF8.Preamble))
        {
            json = json[Encoding.UTF8.Preamble.Length..];
        }
        // The table files may hold comments and trailing commas; JsonDocument.ParseValue honours
        // these reader options.
        var reader = new Utf8JsonReader(json, new JsonReaderOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });
        using JsonDocument document = JsonDocument.ParseValue(ref reader);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            // Reported as JsonException so LoadTable's filter turns a non-object root into a null
            // table.
            throw new JsonException("A translation table is a JSON object.");
        }
        foreach (JsonProperty pair in document.RootElement.EnumerateObject())
        {
            if (pair.Value.ValueKind == JsonValueKind.String)
            {
                // A duplicate key keeps its last value, since the indexer overwrites.
                map[pair.Name] = pair.Value.GetString()!;
            }
        }
        return map.ToFrozenDictionary(StringComparer.Ordinal);
    }

    // ------------------------------------------------------------------------------
    // Formatting — template substitution and plural categories.
    // ------------------------------------------------------------------------------

    /// <summary>
    /// Translate <paramref name="key"/>, then fill <paramref name="args"/> into its
    /// positional <c>{0}</c> … <c>{n}</c> holes.
    /// </summary>
    public static string L(string key, params object[] args)
    {
        // The context suffix is stripped only on fallback; a translated entry is used exactly as
        // written.
        string template = table is not null && table.TryGetValue(key, out string? v) ? v : Display(key);
        return args.Length == 0 ? template : Fill(template, args);
    }

    /// <summary>
    /// A plural-aware lookup: <c>{0}</c> is <paramref name="count"/> and <paramref name="args"/>
    /// follow it. The template is a <c>|</c>-separated list of cells by the CLDR categories of
    /// the language it is written in — the active language for a translated key, Russian for
    /// the source text — and <see cref="Form"/> picks the cell the count takes.
    /// </summary>
    public static string LP(long count, string key, params object[] args)
    {
        string? template;
        string categories;
        // The cells are chosen by the rule of the language the template is written in: a missing
        // key falls back to Russian source text, which carries Russian cells even under English.
        if (table is not null && table.TryGetValue(key, out template))
        {
            categories = Language;
        }
        else
        {
            template = Display(key);
            categories = Russian;
        }
        // The count becomes hole {0}, so LP("{0} file|{0} files", …) with args ("x") puts "x" into
        // {1}.
        var filled = new object[args.Length + 1];
        filled[0] = count;
        args.CopyTo(filled, 1);
        return Fill(Form(template, categories, count), filled);
    }

    /// <summary>
    /// The cell of a <c>|</c>-separated <paramref name="forms"/> the number takes in
    /// <paramref name="language"/>'s CLDR categories; a cell beyond the written ones
    /// repeats the last, and a language with no plural rule takes the first cell.
    /// </summary>
    public static string Form(string forms, string language, long count)
    {
        string[] cells = forms.Split('|');
        int index = PluralRules.TryGetValue(language, out (int Count, Func<long, int> Select) rule)
            ? rule.Select(count)
            : 0;
        // Clamping means a template with fewer cells than categories still works: "файл|файла"
        // with count 5 selects index 2 and takes the last cell "файла".
        return cells[Math.Min(index, cells.Length - 1)];
    }

    /// <summary>Plural categories a language distinguishes, in number order — the cell width of <see cref="LP"/>.</summary>
    public static int PluralForms(string language) => PluralRules[language].Count;

    /// <summary>
    /// The category a count takes in Russian: 0 for one (1, 21, …), 1 for few (2–4, 22–24, …),
    /// 2 for many — by the tail, with the 11–14 exception.
    /// </summary>
    public static int RussianForm(long count)
    {
        // Abs gives negatives the same form as their magnitude; for long.MinValue it throws
        // OverflowException.
        long n = Math.Abs(count);
        long mod100 = n % 100;
        long mod10 = n % 10;
        // 11–14 are checked first because their last digit alone would wrongly give one or few:
        // 111 is many, 121 is one, 122 is few.
        return mod100 is >= 11 and <= 14
            ? 2
            : mod10 == 1
                ? 0
                : mod10 is >= 2 and <= 4 ? 1 : 2;
    }

    /// <summary>
    /// The text behind a key: the part before the optional <c>#context</c> suffix.
    /// <c>"Format#verb"</c> shows as <c>"Format"</c>, keyed apart from the same word
    /// in another sense.
    /// </summary>
    public static string Display(string key)
    {
        int mark = key.LastIndexOf('#');
        // mark > 0 keeps a key that starts with '#' whole, and a suffix that is not a valid tag
        // stays as text, so "C#" or "Take #2" display unchanged.
        return mark > 0 && IsContext(key.AsSpan(mark + 1)) ? key[..mark] : key;
    }

    /// <summary>The context a key carries — <c>"Format#verb"</c> has <c>"verb"</c> — or null.</summary>
    public static string? Context(string key)
    {
        int mark = key.LastIndexOf('#');
        return mark > 0 && IsContext(key.AsSpan(mark + 1)) ? key[(mark + 1)..] : null;
    }

    /// <summary>A context is a lower-case ASCII tag: a letter, then letters, digits, '_' or '-'.</summary>
    static bool IsContext(ReadOnlySpan<char> suffix)
    {
        if (suffix.IsEmpty || suffix[0] is < 'a' or > 'z')
        {
            return false;
        }
        foreach (char c in suffix)
        {
            if (c is not (>= 'a' and <= 'z') and not (>= '0' and <= '9') and not '_' and not '-')
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Substitute positional <c>{n}</c> holes; an unmatched brace run is kept verbatim.
    /// Args format by <see cref="IFormattable"/> under <see cref="CultureInfo.CurrentCulture"/>.
    /// </summary>
    public static string Fill(string template, IReadOnlyList<object?> args)
    {
        // A template with no '{' is returned as is without allocating a builder.
        if (template.IndexOf('{') < 0)
        {
            return template;
        }
        var builder = new StringBuilder(template.Length + 16);
        for (int i = 0; i < template.Length; i++)
        {
            if (template[i] == '{')
            {
                int close = i + 1;
                while (close < template.Length && char.IsAsciiDigit(template[close]))
                {
                    close++;
                }
                // A hole needs at least one digit and a closing brace, and its index must be
                // within args; "{}", "{x}", "{5}" with two args, or a trailing "{" are copied
                // literally.
                if (close > i + 1
                    && close < template.Length
                    && template[close] == '}'
                    && int.TryParse(template.AsSpan(i + 1, close - i - 1), NumberStyles.None, CultureInfo.InvariantCulture, out int index)
                    && index < args.Count)
                {
                    // A null arg appends nothing, so its hole becomes empty.
                    builder.Append(args[index] is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : args[index]);
                    // The loop's i++ then moves past the closing brace.
                    i = close;
                    continue;
                }
            }
            builder.Append(template[i]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// The distinct <c>{n}</c> holes of a template, ascending — the check that keeps a
    /// translation from dropping or inventing a hole.
    /// </summary>
    public static IReadOnlyList<int> Placeholders(string text)
    {
        var found = new SortedSet<int>();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '{')
            {
                int close = i + 1;
                while (close < text.Length && char.IsAsciiDigit(text[close]))
                {
                    close++;
                }
                if (close > i + 1 && close < text.Length && text[close] == '}')
                {
                    // Unlike Fill, this does not guard overflow: a digit run past int.MaxValue
                    // makes int.Parse throw.
                    found.Add(int.Parse(text.AsSpan(i + 1, close - i - 1), CultureInfo.InvariantCulture));
                }
            }
        }
        return [.. found];
    }

    /// <summary>
    /// CLDR plural categories per language: how many forms, and which one a count takes.
    /// </summary>
    static readonly FrozenDictionary<string, (int Count, Func<long, int> Select)> PluralRules =
        new Dictionary<string, (int, Func<long, int>)>
        {
            // The rule index order must match the cell order in templates, and Count must cover
            // every index the selector can return.
            ["ru"] = (3, RussianForm),
            ["en"] = (2, n => n == 1 ? 0 : 1),
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
