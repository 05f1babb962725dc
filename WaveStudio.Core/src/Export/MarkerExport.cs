using System.Globalization;
using System.Text;
using WaveStudio.Core.IO;
using WaveStudio.Core.Model;

namespace WaveStudio.Core.Export;

/// <summary>Маркеры-диапазоны проекта как набор файлов: по файлу на каждый маркер, <br/>
/// имя файла — «NN Название».</summary>
public static class MarkerExport
{
    /// <summary>Экспортируемый маркер: 1-based номер среди экспортируемых диапазонов <br/>
    /// и доля проекта.</summary>
    public sealed record Item(int Number, SessionMarker Marker, ClosedRange Range);

    /// <summary>Диапазоны проекта в порядке от начала, обрезанные по длительности <br/>
    /// проекта; маркеры-точки и диапазоны, от которых в пределах проекта почти ничего <br/>
    /// не остаётся, пропускаются.</summary>
    public static List<Item> Items(IEnumerable<SessionMarker> markers, double duration)
    {
        var list = new List<Item>();
        foreach (var marker in markers.OrderBy(m => m.Start))
        {
            if (marker.End is not { } end) continue;
            var start = Math.Max(0, marker.Start);
            var closing = Math.Min(duration, end);
            // The threshold is applied after clipping to 0..duration, so a range lying wholly
            // outside the project gets zero or negative length and is skipped.
            if (closing - start >= 2.0833333333333333e-05)
                list.Add(new Item(list.Count + 1, marker, new ClosedRange(start, closing)));
        }
        return list;
    }

    /// <summary>Имя экспортируемого файла маркера: «NN Название». Запрещённые в именах <br/>
    /// файлов и управляющие символы заменяются на «-», крайние пробелы и ведущие точки <br/>
    /// снимаются, название ограничено 120 символами.</summary>
    public static string FileName(Item item, string fileExtension)
    {
        var raw = new StringBuilder();
        foreach (var rune in item.Marker.Name.EnumerateRunes())
        {
            var value = rune.Value;
            // Checking value < 128 first keeps runes above U+FFFF from being cut down to a char.
            // Format characters are replaced as well. 0x2028 and 0x2029 are not in the Control
            // category, so they need their own test.
            var dangerous = value < 128 && @"/\:*?""<>|".Contains((char)value)
                || Rune.GetUnicodeCategory(rune) is
                   UnicodeCategory.Control or UnicodeCategory.Format
                || value is (>= 10 and <= 13) or 0x85 or 0x2028 or 0x2029;
            if (dangerous) raw.Append('-');
            else raw.Append(rune.ToString());
        }
        var name = TrimSpaces(raw.ToString());
        while (name.StartsWith('.')) name = name[1..];
        if (name.Length == 0) name = Loc.L("Маркер");
        // Counting text elements keeps the cut from splitting a grapheme. The result can therefore
        // be longer than 120 chars.
        var textElements = new StringInfo(name);
        if (textElements.LengthInTextElements > 120)
            name = textElements.SubstringByTextElements(0, 120);
        // The number is zero-padded to two digits: 7 gives "07", and 123 stays "123".
        return $"{item.Number:00} {name}.{fileExtension}";
    }

    private static string TrimSpaces(string text)
    {
        // Only tabs and space separators are trimmed. Line breaks were already turned into '-'.
        static bool Space(char c) =>
            c == '\t' || Char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        int start = 0, end = text.Length;
        while (start < end && Space(text[start])) start++;
        while (end > start && Space(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>Файлы, экспорт которых перезапишет существующие — для подтверждения.</summary>
    public static List<string> Existing(Session session, string directory, ExportOptions options) =>
        Items(session.Markers, session.Duration)
            .Select(item => Path.Combine(directory,
                FileName(item, ExportFormatInfo.FileExtension(options.Format))))
            .Where(File.Exists).ToList();

    /// <summary>Экспорт каждого маркера-диапазона в отдельный файл; возвращает пути <br/>
    /// записанных файлов. Файл, который иначе перезаписал бы существующий, <br/>
    /// становится «имя 2.ext».</summary>
    public static List<string> Export(Session session, string directory, ExportOptions options,
                                       bool replaceExisting = false)
    {
        var items = Items(session.Markers, session.Duration);
        if (items.Count == 0)
            throw new StudioException(Loc.L("В проекте нет маркеров-диапазонов. Выделите фрагмент и добавьте маркер (M)."));
        var extension = ExportFormatInfo.FileExtension(options.Format);
        var written = new List<string>();
        foreach (var item in items)
        {
            var path = Path.Combine(directory, FileName(item, extension));
            if (!replaceExisting)
            {
                var stem = Path.GetFileNameWithoutExtension(path);
                var suffix = 2;
                // This also finds files written earlier in this same loop. If "03 Intro.wav"
                // exists, the next tries are "03 Intro 2.wav", then "03 Intro 3.wav".
                while (File.Exists(path))
                {
                    path = Path.Combine(directory, $"{stem} {suffix}.{extension}");
                    suffix++;
                }
            }
            ExportPipeline.Export(session.Mixed(item.Range), path, options);
            written.Add(path);
        }
        return written;
    }

    /// <summary>CSV-список маркеров: «название, начало, конец, длительность, <br/>
    /// начало в секундах, конец в секундах, тип». Кавычки внутри ячейки удваиваются, <br/>
    /// перевод строки <c>\n</c>. Разделитель полей и десятичный разделитель — по <br/>
    /// культуре (по умолчанию инвариантной).</summary>
    public static string Csv(IEnumerable<SessionMarker> markers, CultureInfo? culture = null)
    {
        var effectiveCulture = culture ?? CultureInfo.InvariantCulture;
        var decimalSeparator = effectiveCulture.NumberFormat.NumberDecimalSeparator;
        // Разделитель полей — разделитель списков культуры. Если он пуст, совпадает с
        // десятичным или содержит кавычку — «;» при десятичной запятой, иначе «,».
        var separator = effectiveCulture.TextInfo.ListSeparator.Trim();
        // The lambda captures the variable separator, which is reassigned below before Field is
        // first called, so quoting uses the final separator.
        string Field(string text) =>
            text.Contains(separator, StringComparison.Ordinal) || text.IndexOfAny(['"', '\n', '\r']) >= 0
            ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        string Seconds(double value) =>
            Field(value.ToString("0.000", CultureInfo.InvariantCulture)
                .Replace(".", decimalSeparator));
        if (separator.Length == 0 || separator == decimalSeparator || separator.Contains('"'))
            separator = decimalSeparator == "," ? ";" : ",";
        var rows = new List<string>
        {
            string.Join(separator, Loc.L("Название"), Loc.L("Начало"), Loc.L("Конец"),
                Loc.L("Длительность"), Loc.L("Начало (с)"), Loc.L("Конец (с)"), Loc.L("Тип")),
        };
        foreach (var marker in markers.OrderBy(m => m.Start))
        {
            // A point marker gets an end equal to its start and a zero duration.
            var end = marker.End ?? marker.Start;
            rows.Add(string.Join(separator, Field(marker.Name), Field(Texts.TimeLabel(marker.Start)),
                Field(Texts.TimeLabel(end)), Field(Texts.TimeLabel(end - marker.Start)),
                Seconds(marker.Start), Seconds(end),
                marker.End is null ? Loc.L("Точка") : Loc.L("Диапазон")));
        }
        // The last row also ends with "\n".
        return string.Join("\n", rows) + "\n";
    }
}
