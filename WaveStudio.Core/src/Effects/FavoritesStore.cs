/*
 * Keeps favourite effect chains as a JSON array in a file and converts single slots to and from
 * JSON. Load decodes entries and silently drops any that fail decoding, repeat an id, have a blank
 * name, hold too many slots or hold invalid slots. Save checks every favourite it will write
 * before touching the disk, then writes a temporary file in the same directory and moves it over
 * the target. The slot decoder and writer serve both the file format and the one-slot string form.
 * Applying and Favorite build rack edits and new favourites, each capped at MaxSlots.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace WaveStudio.Core.Effects;

/// <summary>Versioned on-disk library of favourite chains under the global preset base. Specifications and bounded size are the Windows port's stricter follow-up to this JSON schema.
/// </summary>
public sealed class FavoritesStore
{
    /// <summary>
    /// Load and Save both cut the list to this many entries before any per-entry check, so entries
    /// past the limit are dropped unchecked.
    /// </summary>
    public const int MaxFavorites = 200;

    public const int MaxSlots = 8;

    /// <summary>
    /// Counted in text elements by Prefix, not in chars.
    /// </summary>
    private const int MaxNameLength = 120;

    public FavoritesStore(string path) => Path = path;

    public string Path { get; }

    public FavoritesStore() : this(DefaultPath) { }

    public static string DefaultPath => Settings.AppPaths.FavoritesFile;

    /// <summary>Loads the library or the empty library when the file is absent; corruption throws without changing the file.</summary>
    public ImmutableArray<EffectFavorite> Load()
    {
        // A missing file is an empty library, not an error.
        if (!File.Exists(Path)) return ImmutableArray<EffectFavorite>.Empty;
        var file = new FileInfo(Path);
        // The size is checked before reading, so an oversized file is never loaded into memory (8
        // MiB limit).
        if (file.Length > 8 * 1024 * 1024)
            throw new StudioException(Loc.L("Файл избранного слишком большой."));

        using var document = ParseDocument(File.ReadAllBytes(Path));
        if (document.RootElement.ValueKind != JsonValueKind.Array)
            throw new StudioException(Loc.L("Файл избранного повреждён."));

        // Holds the ids already accepted, so the first entry with an id wins and later ones are
        // skipped.
        var ids = new HashSet<Guid>();
        var favorites = ImmutableArray.CreateBuilder<EffectFavorite>();
        foreach (var favorite in document.RootElement.EnumerateArray().Select(DecodeFavorite)
            .OfType<EffectFavorite>().Take(MaxFavorites))
        {
            var name = favorite.Name.Trim();
            // Short-circuit order matters: a blank name is rejected before its id is recorded, but
            // an entry rejected for its slots has already recorded its id and still blocks later
            // entries with that id.
            if (name.Length == 0 || !ids.Add(favorite.Id) || favorite.Slots.Length > MaxSlots
                || !favorite.Slots.All(static s => s.IsValid)) continue;
            favorites.Add(favorite with { Name = Prefix(name, MaxNameLength) });
        }
        return favorites.ToImmutable();
    }

    private static JsonDocument ParseDocument(byte[] data)
    {
        // Parse errors surface as the same corrupted-file StudioException as a non-array root.
        try { return JsonDocument.Parse(data); }
        catch (JsonException)
        {
            throw new StudioException(Loc.L("Файл избранного повреждён."));
        }
    }

    /// <summary>Persists atomically (directory-local temporary file and
    /// replace). Rejects a non-conforming favourite before any file
    /// modification.</summary>
    public void Save(IEnumerable<EffectFavorite> favorites)
    {
        // Names are neither trimmed nor length-checked here; only slot validity is enforced.
        var valid = favorites.Take(MaxFavorites).ToList();
        if (valid.Any(f => !f.Slots.All(static s => s.IsValid)))
            throw new StudioException(
                Loc.L("Избранное содержит недопустимые параметры эффекта."));
        var directory = System.IO.Path.GetDirectoryName(Path);
        // GetDirectoryName gives an empty string for a bare file name, and then no directory is
        // created.
        if (!String.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions
        {
            Indented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            writer.WriteStartArray();
            foreach (var favorite in valid) WriteFavorite(writer, favorite);
            writer.WriteEndArray();
        }
        // A fresh Guid in the name keeps concurrent saves from sharing one temporary file.
        var temporary = System.IO.Path.Combine(directory ?? ".", $".favorites-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temporary, buffer.ToArray());
            // If the write fails, the target file is never touched and the old library stays
            // readable.
            File.Move(temporary, Path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this removes it only when
            // writing or moving failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>A chain application as a rack edit: fresh identifiers
    /// and normalised settings; replace keeps only slots owned by the
    /// current copy, append keeps all, the eight-slot cap holds.
    /// </summary>
    public static ImmutableArray<EffectSlot> Applying(
        EffectFavorite favorite, IEnumerable<EffectSlot> rack, bool append,
        IReadOnlySet<Guid>? owned = null)
    {
        // New ids keep two applications of the same favourite from putting duplicate ids in the
        // rack.
        var adopted = favorite.Slots.Select(slot => slot with
        {
            Id = Guid.NewGuid(),
            Params = EffectPresetParameters.Sanitized(slot.Preset, slot.Parameters),
        });
        // With replace and a null owned set, `null == true` is false, so nothing from the rack
        // survives. Rack slots come first and Take trims from the end: with 6 kept and 4 adopted,
        // only the first 2 adopted fit.
        var kept = append ? rack : rack.Where(s => owned?.Contains(s.Id) == true);
        return kept.Concat(adopted).Take(MaxSlots).ToImmutableArray();
    }

    /// <summary>Saves the current chain (original slots only),
    /// whitespace-trimmed name, fallback «Цепочка», at most eight
    /// effects.
    /// </summary>
    public static EffectFavorite Favorite(
        string name, IEnumerable<EffectSlot> rack,
        IReadOnlySet<Guid>? excluding = null)
    {
        var text = name.Trim();
        // A null exclusion set makes `null != true` true, so every rack slot qualifies before the
        // cap.
        var slots = rack.Where(s => excluding?.Contains(s.Id) != true).Take(MaxSlots)
            .ToImmutableArray();
        return new EffectFavorite(
            text.Length == 0 ? Loc.L("Цепочка") : Prefix(text, MaxNameLength), slots);
    }

    /// <summary>
    /// Cuts on text-element boundaries so a surrogate pair or combining sequence is never split.
    /// For "abcd" and count 3, the loop stops on "c", the next MoveNext lands on "d" at index 3,
    /// and "abc" is returned. A text with count or fewer elements is returned whole.
    /// </summary>
    private static string Prefix(string text, int count)
    {
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        var units = 0;
        while (units < count && enumerator.MoveNext()) units++;
        return units < count || !enumerator.MoveNext() ? text
            : text[..enumerator.ElementIndex];
    }

    /// <summary>Slot serialisation (sorted parameters, stable keys) -
    /// the favourite's on-disk slot format and clipboard payload.</summary>
    public static void WriteSlot(Utf8JsonWriter writer, EffectSlot slot)
    {
        // Object keys are written in a fixed alphabetical order. Ids use the uppercase hyphenated
        // D form that DecodeSlot's TryParseExact accepts.
        writer.WriteStartObject();
        writer.WriteBoolean("enabled", slot.Enabled);
        writer.WriteString("id", slot.Id.ToString("D").ToUpperInvariant());
        writer.WriteStartObject("params");
        foreach (var (key, value) in slot.Parameters) writer.WriteNumber(key, value);
        writer.WriteEndObject();
        writer.WriteString("preset", EffectPresetInfo.RawName(slot.Preset));
        writer.WriteNumber("wet", slot.Wet);
        writer.WriteEndObject();
    }

    private static void WriteFavorite(Utf8JsonWriter writer, EffectFavorite favorite)
    {
        writer.WriteStartObject();
        writer.WriteString("id", favorite.Id.ToString("D").ToUpperInvariant());
        writer.WriteString("name", favorite.Name);
        writer.WriteStartArray("slots");
        foreach (var slot in favorite.Slots) WriteSlot(writer, slot);
        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>Decodes one slot in the SAME format as a favourite
    /// entry (preset key, enabled, id, params, wet): a missing or
    /// malformed id, an unknown preset, or a value of the wrong JSON
    /// type gives null. Strict boolean and number types keep the
    /// schema checkable.</summary>
    public static EffectSlot? DecodeSlot(JsonElement element)
    {
        // The id and preset are required. "enabled" and "wet" default to true and 1.0 when absent
        // or null, and missing or null params give an empty set. Any present value of the wrong
        // JSON kind rejects the whole slot. Wet is not range-checked here; Load applies IsValid
        // afterwards.
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (!element.TryGetProperty("id", out var idElement)
            || idElement.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(idElement.GetString(), "D", out var id)) return null;
        if (!element.TryGetProperty("preset", out var presetElement)
            || presetElement.ValueKind != JsonValueKind.String
            || EffectPresetInfo.FromRawName(presetElement.GetString()) is not { } preset)
            return null;
        var enabled = true;
        if (element.TryGetProperty("enabled", out var enabledElement))
        {
            if (enabledElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
                enabled = enabledElement.GetBoolean();
            else if (enabledElement.ValueKind != JsonValueKind.Null) return null;
        }
        var wet = 1.0;
        if (element.TryGetProperty("wet", out var wetElement))
        {
            if (wetElement.ValueKind == JsonValueKind.Number) wet = wetElement.GetDouble();
            else if (wetElement.ValueKind != JsonValueKind.Null) return null;
        }
        var values = ImmutableSortedDictionary.CreateBuilder<string, double>(StringComparer.Ordinal);
        if (element.TryGetProperty("params", out var paramsElement)
            && paramsElement.ValueKind != JsonValueKind.Null)
        {
            if (paramsElement.ValueKind != JsonValueKind.Object) return null;
            foreach (var property in paramsElement.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.Number) return null;
                // A repeated key keeps its last value.
                values[property.Name] = property.Value.GetDouble();
            }
        }
        return new EffectSlot(id, preset, enabled, wet, values.ToImmutable());
    }

    public static EffectSlot? DecodeSlot(string json)
    {
        // Malformed text gives null instead of throwing. Every value is read out into the slot
        // before the document is disposed.
        try { using var d = JsonDocument.Parse(json); return DecodeSlot(d.RootElement); }
        catch (JsonException) { return null; }
    }

    public static string EncodeSlot(EffectSlot slot)
    {
        using var buffer = new MemoryStream();
        // The writer must be disposed, which flushes it, before ToArray, or the buffer could still
        // be empty.
        using (var writer = new Utf8JsonWriter(buffer)) WriteSlot(writer, slot);
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    private static EffectFavorite? DecodeFavorite(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object) return null;
        if (!element.TryGetProperty("id", out var idElement)
            || idElement.ValueKind != JsonValueKind.String
            || !Guid.TryParseExact(idElement.GetString(), "D", out var id)) return null;
        if (!element.TryGetProperty("name", out var nameElement)
            || nameElement.ValueKind != JsonValueKind.String) return null;
        if (!element.TryGetProperty("slots", out var slotsElement)
            || slotsElement.ValueKind != JsonValueKind.Array) return null;
        var slots = ImmutableArray.CreateBuilder<EffectSlot>();
        foreach (var slotElement in slotsElement.EnumerateArray())
        {
            var slot = DecodeSlot(slotElement);
            // A single undecodable slot rejects the whole favourite, which Load then skips.
            if (slot is null) return null;
            slots.Add(slot);
        }
        // GetString cannot return null here because the kind was checked as String. The name is
        // stored untrimmed; Load trims it.
        return new EffectFavorite(id, nameElement.GetString()!, slots.ToImmutable());
    }
}
