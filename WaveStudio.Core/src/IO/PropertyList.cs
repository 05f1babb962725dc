/*
 * Parses property lists into plain .NET values and writes them in binary form. Read looks at the
 * leading bytes: a bplist00 header goes to the nested binary reader, while text starting with '<'
 * goes through XDocument and a recursive element mapping. The binary reader checks the trailer,
 * then resolves objects by index through the offset table, recursing into arrays and dictionaries.
 * Both paths return bools, longs, doubles, strings, DateTime, byte memory, lists and string-keyed
 * dictionaries. On the write side, Register flattens a value tree into numbered objects, sharing
 * equal scalars, and the remaining writer helpers emit type headers, integers and references.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using System.Xml.Linq;

namespace WaveStudio.Core.IO;

/// <summary>
/// Reader and writer for Apple binary and XML property lists.
/// </summary>
public static partial class PropertyList
{
    /// <summary>
    /// Both readers throw this for malformed input; because it is nested, the bare name
    /// FormatException inside this class means this type, not System.FormatException.
    /// </summary>
    public sealed class FormatException(string message) : Exception(message);

    /// <summary>
    /// Keeps the whole input and the trailer fields; each lookup goes through the offset table by
    /// index with no caching, so an object referenced twice is decoded twice.
    /// </summary>
    private sealed class BinaryReader
    {
        private readonly ReadOnlyMemory<byte> memory;
        private readonly int offsetSize;
        private readonly int refSize;
        private readonly long objectCount;
        private readonly long top;
        private readonly long tableOffset;
        /// <summary>
        /// Current ReadObject recursion depth, used to stop reference cycles and very deep nesting.
        /// </summary>
        private int depth;

        public BinaryReader(ReadOnlyMemory<byte> memory)
        {
            this.memory = memory;
            var span = memory.Span;
            // 40 bytes is the 8-byte header plus the 32-byte trailer, the smallest possible file.
            if (span.Length < 40) throw new FormatException("Truncated binary property list.");
            // Trailer layout: byte 6 is the offset-table entry width, byte 7 the reference width,
            // then three big-endian 64-bit fields: object count, top object index and offset-table
            // position.
            var trailer = span[^32..];
            offsetSize = trailer[6];
            refSize = trailer[7];
            objectCount = (long)BinaryPrimitives.ReadUInt64BigEndian(trailer[8..]);
            top = (long)BinaryPrimitives.ReadUInt64BigEndian(trailer[16..]);
            tableOffset = (long)BinaryPrimitives.ReadUInt64BigEndian(trailer[24..]);
            // The offset table must start after the header and end before the trailer; with 10
            // objects, 2-byte offsets and a 100-byte file, tableOffset may be at most 48.
            if (offsetSize is < 1 or > 8 || refSize is < 1 or > 8 || objectCount <= 0 ||
                top < 0 || top >= objectCount || tableOffset < 8 ||
                tableOffset + objectCount * offsetSize > span.Length - 32)
                throw new FormatException("Invalid binary property list trailer.");
        }

        public object? ReadTop() => ReadObject(top);

        /// <summary>
        /// Reads size bytes as a big-endian unsigned number; an 8-byte value with its top bit set
        /// becomes negative after the cast to long.
        /// </summary>
        private static long ReadSized(ReadOnlySpan<byte> span, int size)
        {
            ulong value = 0;
            for (int i = 0; i < size; i++) value = (value << 8) | span[i];
            return (long)value;
        }

        private long ObjectOffset(long index)
        {
            if (index < 0 || index >= objectCount)
                throw new FormatException("Object reference out of range.");
            // The entry for an index sits at tableOffset + index * offsetSize.
            long offset = ReadSized(memory.Span.Slice(
                (int)(tableOffset + index * offsetSize), offsetSize), offsetSize);
            // An object must start after the header and before the offset table.
            if (offset < 8 || offset >= tableOffset)
                throw new FormatException("Object offset out of range.");
            return offset;
        }

        /// <summary>
        /// Returns an element count and the payload start. A low nibble below 15 is the count
        /// itself (0x53 gives 3, data at offset + 1); 0xF means an integer object follows, so 0x5F
        /// 0x10 0x14 gives 20 with data at offset + 3.
        /// </summary>
        private (long Count, int Offset) Length(int offset, int info)
        {
            if (info != 0xF) return (info, offset + 1);
            var span = memory.Span;
            int marker = span[offset + 1];
            if (marker >> 4 != 0x1) throw new FormatException("Invalid length marker.");
            // The marker's low nibble is log2 of the byte width, so 0x10 to 0x13 mean 1, 2, 4 and
            // 8 bytes.
            int size = 1 << (marker & 0xF);
            if (size > 8) throw new FormatException("Invalid length size.");
            long count = ReadSized(span[(offset + 2)..], size);
            if (count < 0) throw new FormatException("Negative length.");
            return (count, offset + 2 + size);
        }

        /// <summary>
        /// Returns a view of count bytes from start and rejects any range that reaches into the
        /// offset table.
        /// </summary>
        private ReadOnlySpan<byte> Bytes(int start, long count)
        {
            if (count < 0 || start + count > tableOffset)
                throw new FormatException("Object runs past the end.");
            return memory.Span.Slice(start, (int)count);
        }

        private object? ReadObject(long index)
        {
            // Each nested container adds a level, so a reference cycle ends here instead of
            // overflowing the stack.
            if (++depth > 512) throw new FormatException("Property list nesting is too deep.");
            // Indexing past the end of the input, for example in Length, raises these exceptions,
            // which are reported as a truncated object.
            try { return ReadCore(index); }
            catch (ArgumentOutOfRangeException) { throw new FormatException("Truncated property list object."); }
            catch (IndexOutOfRangeException) { throw new FormatException("Truncated property list object."); }
            finally { depth--; }
        }

        private object? ReadCore(long index)
        {
            // The marker's high nibble picks the type and its low nibble holds a size or count.
            int start = (int)ObjectOffset(index);
            var span = memory.Span;
            byte id = span[start];
            switch (id >> 4)
            {
                case 0x0:
                    // Within this group, only the boolean markers 0x08 and 0x09 are accepted.
                    switch (id & 0xF)
                    {
                        case 8: return false;
                        case 9: return true;
                        default: throw new FormatException("Unsupported null or fill object.");
                    }
                case 0x1:
                {
                    // The width is 2^n bytes; a 16-byte integer returns its low 8 bytes as signed,
                    // and 1, 2 and 4-byte values are unsigned.
                    int size = 1 << (id & 0xF);
                    var bytes = Bytes(start + 1, size);
                    if (size == 16)
                        return BinaryPrimitives.ReadInt64BigEndian(bytes[8..]);
                    if (size > 8) throw new FormatException("Invalid integer size.");
                    return ReadSized(bytes, size);
                }
                case 0x2:
                    switch (id & 0xF)
                    {
                        // Single-precision values are widened, so callers always get a double.
                        case 2: return (double)BinaryPrimitives.ReadSingleBigEndian(Bytes(start + 1, 4));
                        case 3: return BinaryPrimitives.ReadDoubleBigEndian(Bytes(start + 1, 8));
                        default: throw new FormatException("Invalid real size.");
                    }
                case 0x3:
                    // Seconds, possibly fractional or negative, counted from referenceDate.
                    return referenceDate.AddSeconds(
                        BinaryPrimitives.ReadDoubleBigEndian(Bytes(start + 1, 8)));
                case 0x4:
                {
                    var (count, dataStart) = Length(start, id & 0xF);
                    Bytes(dataStart, count);  // bounds check
                    // Returns a slice of the input memory, not a copy, so the result stays tied to
                    // the input buffer.
                    return memory.Slice(dataStart, (int)count);
                }
                case 0x5:
                {
                    var (count, dataStart) = Length(start, id & 0xF);
                    return Encoding.ASCII.GetString(Bytes(dataStart, count));
                }
                case 0x6:
                {
                    var (count, dataStart) = Length(start, id & 0xF);
                    // The count is in UTF-16 code units, so the byte length is twice the count.
                    return Encoding.BigEndianUnicode.GetString(Bytes(dataStart, count * 2));
                }
                case 0x8:
                    // The payload width is the low nibble plus one, read as an unsigned integer
                    // and returned as a long.
                    return ReadSized(Bytes(start + 1, (id & 0xF) + 1), (id & 0xF) + 1);
                case 0xA:
                {
                    var (count, dataStart) = Length(start, id & 0xF);
                    // count references of refSize bytes each, and each one is an index into the
                    // offset table.
                    byte[] refs = Bytes(dataStart, count * refSize).ToArray();  // bounds check
                    // The initial capacity is capped at 65536, and the list grows past that when
                    // needed.
                    var items = new List<object?>((int)Math.Min(count, 65536));
                    for (int i = 0; i < count; i++)
                        items.Add(ReadObject(ReadSized(refs.AsSpan(i * refSize), refSize)));
                    return items;
                }
                case 0xD:
                {
                    var (count, dataStart) = Length(start, id & 0xF);
                    // Key references fill the first count slots and value references the next
                    // count, so key i pairs with value count + i. A repeated key keeps its last
                    // value.
                    byte[] refs = Bytes(dataStart, count * 2 * refSize).ToArray();
                    var dictionary = new Dictionary<string, object?>((int)Math.Min(count, 65536));
                    for (int i = 0; i < count; i++)
                    {
                        // Keys may be ASCII or UTF-16 strings, because both types decode to
                        // string.
                        if (ReadObject(ReadSized(refs.AsSpan(i * refSize), refSize)) is not string key)
                            throw new FormatException("Dictionary key is not a string.");
                        dictionary[key] = ReadObject(ReadSized(
                            refs.AsSpan((int)((count + i) * refSize)), refSize));
                    }
                    return dictionary;
                }
                default:
                    throw new FormatException($"Unsupported object type 0x{id >> 4:X}.");
            }
        }
    }

    /// <summary>
    /// Epoch of binary date objects, in UTC.
    /// </summary>
    private static readonly DateTime referenceDate = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Binary input is recognized only by the exact bplist00 header. Anything else is treated as
    /// XML after skipping leading tabs, newlines, carriage returns, spaces and UTF-8
    /// byte-order-mark bytes.
    /// </summary>
    public static object? Read(ReadOnlyMemory<byte> bytes)
    {
        var span = bytes.Span;
        if (span.Length >= 8 && span[..8].SequenceEqual("bplist00"u8))
            return new BinaryReader(bytes).ReadTop();
        int i = 0;
        while (i < span.Length && span[i] is 9 or 10 or 13 or 32 or 0xEF or 0xBB or 0xBF) i++;
        // Decoding starts at the first '<', so the skipped mark bytes never reach the XML parser.
        if (i < span.Length && span[i] == '<')
            return ReadXml(Encoding.UTF8.GetString(span[i..]));
        throw new FormatException("Not a property list.");
    }

    public static object? ReadFile(string path) => Read(File.ReadAllBytes(path));

    /// <summary>
    /// XML syntax errors become this class's FormatException. The root must be &lt;plist&gt;, its
    /// first child element is the value, and any later siblings are ignored.
    /// </summary>
    private static object? ReadXml(string text)
    {
        XElement root;
        try { root = XDocument.Parse(text).Root ?? throw new FormatException("Empty XML property list."); }
        catch (System.Xml.XmlException ex) { throw new FormatException(ex.Message); }
        if (root.Name.LocalName != "plist") throw new FormatException("Not a property list.");
        return XmlValue(root.Elements().FirstOrDefault() ??
                        throw new FormatException("Empty property list."));
    }

    /// <summary>
    /// Maps one element to a value by its local name, recursing into dict and array. Integer and
    /// real text is trimmed and parsed with the invariant culture, real also accepts nan and
    /// infinity spellings, data ignores whitespace inside the base64, and a date without an offset
    /// is taken as UTC.
    /// </summary>
    private static object? XmlValue(XElement element) => element.Name.LocalName switch
    {
        "dict" => DictionaryValue(element),
        "array" => element.Elements().Select(XmlValue).ToList(),
        "string" => element.Value,
        "integer" => long.Parse(element.Value.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture),
        "real" => element.Value.Trim() switch
        {
            "nan" => double.NaN,
            "+infinity" or "inf" or "+inf" => double.PositiveInfinity,
            "-infinity" or "-inf" => double.NegativeInfinity,
            var text => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture),
        },
        "true" => true,
        "false" => false,
        "data" => new ReadOnlyMemory<byte>(Convert.FromBase64String(
            string.Concat(element.Value.Where(c => !char.IsWhiteSpace(c))))),
        "date" => DateTime.Parse(element.Value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal),
        var tag => throw new FormatException($"Unsupported element <{tag}>."),
    };

    /// <summary>
    /// Children are read as key, value pairs in order. An odd trailing element is ignored, and a
    /// repeated key keeps its last value.
    /// </summary>
    private static Dictionary<string, object?> DictionaryValue(XElement element)
    {
        var result = new Dictionary<string, object?>();
        var children = element.Elements().ToList();
        for (int i = 0; i + 1 < children.Count; i += 2)
        {
            if (children[i].Name.LocalName != "key")
                throw new FormatException("Expected a key.");
            result[children[i].Value] = XmlValue(children[i + 1]);
        }
        return result;
    }

    /// <summary>
    /// Collects the output of the stream overload in memory and returns it as an array.
    /// </summary>
    public static byte[] WriteBinary(object? root)
    {
        using var stream = new MemoryStream();
        WriteBinary(root, stream);
        return stream.ToArray();
    }

    /// <summary>Writes to a sibling temporary file and renames it into place.</summary>
    public static void WriteBinaryFile(object? root, string path)
    {
        // The temporary name is in the target's directory, starts with a dot and contains a fresh
        // GUID, so concurrent writers get distinct names; CreateNew fails rather than reuse an
        // existing file.
        string target = Path.GetFullPath(path);
        string temporary = Path.Combine(
            Path.GetDirectoryName(target)!,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // The stream is disposed at the end of this statement, so its data is flushed and the
            // handle released before the move.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 64 * 1024))
                WriteBinary(root, stream);
            // The target is replaced only after the whole content has been written; the finally
            // block removes the temporary file if writing or moving failed.
            File.Move(temporary, target, overwrite: true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private sealed partial class BinaryWriter
    {
        /// <summary>
        /// Maps a (kind, canonical value) pair to an object index, so equal scalars are written
        /// only once.
        /// </summary>
        public Dictionary<(int Kind, object Value), int> unique;
        /// <summary>
        /// Holds every registered value in index order; an entry's position here is its reference
        /// number.
        /// </summary>
        public List<object?> objects;
        /// <summary>
        /// Runs parallel to objects, holding child indexes for containers and null for scalars.
        /// </summary>
        public List<int[]?> refs;
        public Stream stream;
        /// <summary>
        /// Running count of the bytes passed through Write.
        /// </summary>
        public long position;
        /// <summary>
        /// Width in bytes of each reference that Ref writes; the 4-byte buffer there limits it to 1
        /// to 4.
        /// </summary>
        public int refSize;

        /// <summary>
        /// Gives the value an index, registers its children recursively and returns the index. Kind
        /// keeps values of different types apart, so the string "1" and the integer 1 stay separate
        /// objects.
        /// </summary>
        public int Register(object? value)
        {
            int kind = value switch { string => 1, long or int or short or byte or uint => 2,
                                      double or float => 3, bool => 4, _ => 0 };
            // Integers widen to long, so int 5 and long 5 share one object. Reals are keyed by
            // their double bit pattern, so 0.5f and 0.5 match while 0.0 and -0.0 do not.
            object? canonical = value switch
            {
                string s => s,
                long or int or short or byte or uint => Convert.ToInt64(value,
                    CultureInfo.InvariantCulture),
                double d => BitConverter.DoubleToInt64Bits(d),
                float f => BitConverter.DoubleToInt64Bits(f),
                bool b => b,
                _ => null,
            };
            // Collections and opaque objects are never shared.
            if (canonical != null && unique.TryGetValue((kind, canonical), out int existing))
                return existing;
            // The index is taken before the children register, so a container's index is always
            // smaller than its descendants'.
            int index = objects.Count;
            objects.Add(value);
            // This placeholder keeps refs aligned with objects while the recursive calls below
            // append their own entries.
            refs.Add(null);
            if (canonical != null) unique[(kind, canonical)] = index;
            if (value is IDictionary<string, object?> dictionary)
            {
                // All keys are registered before any value, which matches the layout the reader
                // expects: a block of keys, then a block of values.
                var keys = dictionary.Keys.ToList();
                var itemRefs = new int[keys.Count * 2];
                for (int i = 0; i < keys.Count; i++) itemRefs[i] = Register(keys[i]);
                for (int i = 0; i < keys.Count; i++)
                    itemRefs[keys.Count + i] = Register(dictionary[keys[i]] ??
                        throw new ArgumentException("Null values are not allowed."));
                refs[index] = itemRefs;
            }
            else if (value is IList<object?> list)
            {
                // Null items are rejected here, just as null dictionary values are.
                refs[index] = list.Select(item => Register(item ??
                    throw new ArgumentException("Null values are not allowed."))).ToArray();
            }
            return index;
        }

        public void Write(ReadOnlySpan<byte> bytes)
        {
            stream.Write(bytes);
            position += bytes.Length;
        }

        /// <summary>
        /// Packs a count below 15 into the marker's low nibble. A larger count writes nibble 0xF
        /// followed by an integer object, so type 5 with count 20 gives 0x5F 0x10 0x14.
        /// </summary>
        public void Header(int type, long count)
        {
            if (count < 15) { Write([(byte)((type << 4) | (int)count)]); return; }
            Write([(byte)((type << 4) | 0xF)]);
            Int(count);
        }

        /// <summary>
        /// Uses the smallest of 1, 2, 4 or 8 bytes: 300 becomes 0x11 0x01 0x2C, and any negative
        /// value takes the 8-byte form.
        /// </summary>
        public void Int(long value)
        {
            Span<byte> b = stackalloc byte[9];
            if (value >= 0 && value <= 0xFF) { b[0] = 0x10; b[1] = (byte)value; Write(b[..2]); }
            else if (value >= 0 && value <= 0xFFFF)
            { b[0] = 0x11; BinaryPrimitives.WriteUInt16BigEndian(b[1..], (ushort)value); Write(b[..3]); }
            else if (value >= 0 && value <= 0xFFFFFFFF)
            { b[0] = 0x12; BinaryPrimitives.WriteUInt32BigEndian(b[1..], (uint)value); Write(b[..5]); }
            else { b[0] = 0x13; BinaryPrimitives.WriteInt64BigEndian(b[1..], value); Write(b[..9]); }
        }

        public void Ref(int index)
        {
            Span<byte> b = stackalloc byte[4];
            // Fills the buffer from the right with the low bytes of index, big-endian; with
            // refSize 2, index 300 gives 0x01 0x2C.
            for (int i = refSize - 1; i >= 0; i--) { b[i] = (byte)index; index >>= 8; }
            Write(b[..refSize]);
        }
    }
}
