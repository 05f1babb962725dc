/*
 * Checks that the English table holds every key the three projects pass to Loc.L or Loc.LP, with
 * matching placeholders and the right number of plural cells. It also checks that choosing English
 * changes what L and LP return. Keys are found by scanning each .cs file with the Call regex and
 * reading the literal that follows with a small C# literal reader. SkipSpace passes whitespace and
 * line comments, Literal turns a quoted string into its runtime text, and AfterArgument skips LP's
 * count argument. The tests share one collection with parallel runs turned off, because Loc.Use
 * changes a global language.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using WaveStudio.Core;
using Xunit;

namespace WaveStudio.Tests;

/// <summary>Tests that switch the global Loc language run alone, after the parallel ones.</summary>
[CollectionDefinition(nameof(LocalizationCollection), DisableParallelization = true)]
public class LocalizationCollection;

[Collection(nameof(LocalizationCollection))]
public class LocalizationTests
{
    // Loc.L( / L( under "using static Loc" / LP(; not some other type's L member.
    static readonly Regex Call = new(@"(?:\bLoc\.|(?<![\w.]))(LP?)\(", RegexOptions.Compiled);

    [Fact]
    public void EnglishTableCoversEveryKeyWithItsHoles()
    {
        var table = Loc.LoadTable(Loc.English);
        Assert.NotNull(table);
        // A table saved with a byte-order mark, as many editors save it, reads the same.
        Assert.Equal("Track {0}", Loc.Parse(Encoding.UTF8.GetBytes("\uFEFF{\"Дорожка {0}\": \"Track {0}\"}"))["Дорожка {0}"]);
        // Both lists collect every problem before asserting, so one run reports all of them at
        // once.
        var missing = new List<string>();
        var wrong = new List<string>();
        foreach (var (key, plural, file) in SourceKeys())
        {
            if (!table.TryGetValue(key, out var text))
            {
                missing.Add($"{Json(key)}  ({file})");
                continue;
            }
            // The placeholders Loc.Placeholders finds must match as sequences, so a translation
            // may not drop, add or reorder a hole.
            if (!Loc.Placeholders(text).SequenceEqual(Loc.Placeholders(key)))
            {
                wrong.Add($"{Json(key)}: holes differ in {Json(text)}");
            }
            // An LP key lists one cell per Russian form, here three, while the English entry needs
            // as many cells as Loc.PluralForms gives for English.
            if (plural && text.Split('|').Length != Loc.PluralForms(Loc.English))
            {
                wrong.Add($"{Json(key)}: LP entry needs one|other cells, has {Json(text)}");
            }
        }
        Assert.True(missing.Count == 0 && wrong.Count == 0,
            $"Localization/en.json lacks {missing.Count} key(s):\n{string.Join("\n", missing)}\n\nWrong entries:\n{string.Join("\n", wrong)}");
    }

    [Fact]
    public void EnglishSettingShowsEnglish()
    {
        try
        {
            // With the system setting, an en-US culture must resolve to English.
            Assert.Equal(Loc.English, Loc.Resolve(Loc.SystemSetting, CultureInfo.GetCultureInfo("en-US")));
            Loc.Use(Loc.Resolve(Loc.SystemSetting, CultureInfo.GetCultureInfo("en-US")));
            Assert.Equal(Loc.English, Loc.Language);
            Assert.Equal("Track 3", Loc.L("Дорожка {0}", 3));
            // The #context suffix keys the English entry apart from the same Russian word.
            Assert.Equal("Ready", Loc.L("Готово#ready"));
            // The key is the Russian three-form text; the count chooses among the English entry's
            // cells.
            Assert.Equal("1 clip", Loc.LP(1, "{0} клип|{0} клипа|{0} клипов"));
            Assert.Equal("3 clips", Loc.LP(3, "{0} клип|{0} клипа|{0} клипов"));
        }
        finally
        {
            // Restoring Russian in finally keeps a failed assertion from leaving English on for
            // later tests.
            Loc.Use(Loc.Russian);
        }
        // Back in Russian, the key itself is the text, with its hole filled.
        Assert.Equal("Дорожка 3", Loc.L("Дорожка {0}", 3));
    }

    /// <summary>Every literal key passed to L/LP in the .cs files of the three projects.</summary>
    static IEnumerable<(string Key, bool Plural, string File)> SourceKeys()
    {
        // Starts at the test binaries and climbs to the folder holding WaveStudio.sln, which is
        // the root the project folders hang from.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "WaveStudio.sln")))
        {
            root = root.Parent ?? throw new DirectoryNotFoundException("WaveStudio.sln not found above the test folder.");
        }
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var project in new[] { "WaveStudio.App", "WaveStudio.Core", "WaveStudio.Platform.Windows" })
        {
            foreach (var path in Directory.EnumerateFiles(Path.Combine(root.FullName, project), "*.cs", SearchOption.AllDirectories))
            {
                var relative = Path.GetRelativePath(root.FullName, path);
                // Build output under bin or obj is skipped, so generated copies add no keys.
                if (relative.Split(Path.DirectorySeparatorChar).Any(part => part is "bin" or "obj"))
                {
                    continue;
                }
                string s = File.ReadAllText(path);
                foreach (Match m in Call.Matches(s))
                {
                    // The match ends just after the opening parenthesis, where the first argument
                    // begins.
                    int i = m.Index + m.Length;
                    bool plural = m.Groups[1].Value == "LP";
                    if (plural)
                    {
                        // LP's first argument is the count, so the key starts after its top-level
                        // comma.
                        i = AfterArgument(s, i);
                    }
                    var key = new StringBuilder();
                    // A key is one literal or literals joined by '+'.
                    while (Literal(s, SkipSpace(s, i)) is ({ } part, int end))
                    {
                        key.Append(part);
                        i = SkipSpace(s, end);
                        // A '+' after a literal continues the key, so "a" + "b" gives "ab"; i++
                        // then steps past the '+'. Anything else ends the key.
                        if (i >= s.Length || s[i] != '+')
                        {
                            break;
                        }
                        i++;
                    }
                    // A call with no literal key, such as one given a variable, leaves key empty
                    // and is skipped. The set reports each key once, with the first file it was
                    // found in.
                    if (key.Length > 0 && seen.Add(key.ToString()))
                    {
                        yield return (key.ToString(), plural, relative);
                    }
                }
            }
        }
    }

    static int SkipSpace(string s, int i)
    {
        while (i < s.Length)
        {
            // Whitespace and // comments up to the newline are passed over. A last comment with no
            // newline sends the index to the end.
            if (char.IsWhiteSpace(s[i])) i++;
            else if (string.CompareOrdinal(s, i, "//", 0, 2) == 0) i = s.IndexOf('\n', i) is var n and >= 0 ? n : s.Length;
            else break;
        }
        return i;
    }

    /// <summary>The runtime value of a "regular" or @"verbatim" literal at i, and the index after it.</summary>
    static (string?, int) Literal(string s, int i)
    {
        // A verbatim literal starts with @". Any other start without '"' means no literal here, so
        // null and the unchanged index are returned.
        bool verbatim = i + 1 < s.Length && s[i] == '@' && s[i + 1] == '"';
        if (!verbatim && (i >= s.Length || s[i] != '"'))
        {
            return (null, i);
        }
        i += verbatim ? 2 : 1;
        var text = new StringBuilder();
        while (i < s.Length)
        {
            char c = s[i++];
            if (c == '"')
            {
                // In a verbatim literal a doubled "" is one quote; a lone quote ends the literal
                // and the index after it is returned.
                if (verbatim && i < s.Length && s[i] == '"')
                {
                    text.Append('"');
                    i++;
                    continue;
                }
                return (text.ToString(), i);
            }
            if (c == '\\' && !verbatim)
            {
                char e = s[i++];
                if (e == 'u')
                {
                    text.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                    i += 4;
                    continue;
                }
                // n, t, r and 0 map to their control characters, and any other escaped character
                // is kept as is, so \" gives " and \\ gives \.
                text.Append(e switch { 'n' => '\n', 't' => '\t', 'r' => '\r', '0' => '\0', _ => e });
                continue;
            }
            text.Append(c);
        }
        // The text ended before a closing quote, so there is no literal.
        return (null, i);
    }

    /// <summary>The index after the first argument's top-level comma (LP's count).</summary>
    static int AfterArgument(string s, int i)
    {
        // Depth counts open brackets of every kind, so commas inside a nested call such as
        // Count(x, y) do not end the argument. A bracket closing below depth 0 means there was no
        // comma, and its index is returned.
        for (int depth = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '"' || (c == '@' && i + 1 < s.Length && s[i + 1] == '"'))
            {
                // Literal returns the index after the closing quote; minus one because the loop's
                // i++ steps onto it.
                i = Literal(s, i).Item2 - 1;
            }
            else if (c == '\'')
            {
                // A character literal is skipped to its closing quote, searching from two
                // characters on for 'x' and three for an escaped one such as '\''.
                i = s.IndexOf('\'', i + (s[i + 1] == '\\' ? 3 : 2));
            }
            else if (c is '(' or '[' or '{') depth++;
            else if (c is ')' or ']' or '}') { if (--depth < 0) return i; }
            else if (c == ',' && depth == 0) return i + 1;
        }
        return i;
    }

    /// <summary>
    /// Serializes as a JSON string with relaxed escaping, so Cyrillic keys stay readable in the
    /// failure message and are quoted as they would be in en.json.
    /// </summary>
    static string Json(string text) => System.Text.Json.JsonSerializer.Serialize(text,
        new System.Text.Json.JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
}
