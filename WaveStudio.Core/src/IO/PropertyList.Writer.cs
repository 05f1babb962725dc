using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace WaveStudio.Core.IO;

public static partial class PropertyList
{
    /// <summary>
    /// Writes <paramref name="root"/> as a binary property list ("bplist00"): dictionaries with
    /// string keys, lists, strings, integers, reals, booleans, dates and data. A float array is
    /// written as data of little-endian 32-bit floats.
    /// </summary>
    public static void WriteBinary(object? root, Stream stream)
    {
        var writer = new BinaryWriter(stream);
        writer.Register(root ?? throw new ArgumentException("Null values are not allowed."));
        writer.WriteAll();
    }

    private sealed partial class BinaryWriter
    {
        public BinaryWriter(Stream stream)
        {
            this.stream = stream;
            unique = [];
            objects = [];
            refs = [];
        }

        /// <summary>
        /// Writes the header, every registered object in index order, the offset table and the
        /// trailer. Object 0 is the root, the first one registered.
        /// </summary>
        public void WriteAll()
        {
            // Ref writes at most four bytes, which covers any count a list can hold.
            refSize = objects.Count <= 0xFF ? 1 : objects.Count <= 0xFFFF ? 2 : 4;
            Write("bplist00"u8);
            var offsets = new long[objects.Count];
            for (int i = 0; i < objects.Count; i++)
            {
                offsets[i] = position;
                Object(i);
            }
            long tableOffset = position;
            // The widest offset is the last object's, which starts before the table.
            int offsetSize = 1;
            while (offsetSize < 8 && tableOffset >> (offsetSize * 8) != 0) offsetSize++;
            Span<byte> b = stackalloc byte[8];
            foreach (long offset in offsets)
            {
                BinaryPrimitives.WriteInt64BigEndian(b, offset);
                Write(b[(8 - offsetSize)..]);
            }
            // Trailer: five unused bytes and the sort version, the two widths, then object count,
            // top object and table offset as 8-byte big-endian values.
            Span<byte> trailer = stackalloc byte[32];
            trailer.Clear();
            trailer[6] = (byte)offsetSize;
            trailer[7] = (byte)refSize;
            BinaryPrimitives.WriteInt64BigEndian(trailer[8..], objects.Count);
            BinaryPrimitives.WriteInt64BigEndian(trailer[16..], 0);
            BinaryPrimitives.WriteInt64BigEndian(trailer[24..], tableOffset);
            Write(trailer);
        }

        private void Object(int index)
        {
            Span<byte> b = stackalloc byte[9];
            switch (objects[index])
            {
                case bool flag:
                    Write([(byte)(flag ? 0x09 : 0x08)]);
                    break;
                case long or int or short or byte or uint:
                    Int(Convert.ToInt64(objects[index], CultureInfo.InvariantCulture));
                    break;
                // A float goes out as the double it widens to, the value Register keyed it by.
                case double or float:
                    b[0] = 0x23;
                    BinaryPrimitives.WriteDoubleBigEndian(b[1..],
                        Convert.ToDouble(objects[index], CultureInfo.InvariantCulture));
                    Write(b);
                    break;
                case DateTime date:
                    b[0] = 0x33;
                    BinaryPrimitives.WriteDoubleBigEndian(b[1..],
                        (date.ToUniversalTime() - referenceDate).TotalSeconds);
                    Write(b);
                    break;
                case string text:
                    // Plain ASCII takes one byte a character; anything else is UTF-16 with the
                    // count in code units, as the reader expects.
                    if (Ascii.IsValid(text))
                    {
                        Header(0x5, text.Length);
                        Write(Encoding.ASCII.GetBytes(text));
                    }
                    else
                    {
                        Header(0x6, text.Length);
                        Write(Encoding.BigEndianUnicode.GetBytes(text));
                    }
                    break;
                case byte[] bytes:
                    Header(0x4, bytes.Length);
                    Write(bytes);
                    break;
                case ReadOnlyMemory<byte> memory:
                    Header(0x4, memory.Length);
                    Write(memory.Span);
                    break;
                case float[] samples:
                {
                    // Little-endian on every host, the layout ProjectIO reads samples back in.
                    var data = new byte[samples.Length * 4L];
                    for (int i = 0; i < samples.Length; i++)
                        BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(i * 4), samples[i]);
                    Header(0x4, data.Length);
                    Write(data);
                    break;
                }
                case IDictionary<string, object?>:
                {
                    int[] itemRefs = refs[index]!;
                    Header(0xD, itemRefs.Length / 2);
                    foreach (int item in itemRefs) Ref(item);
                    break;
                }
                case IList<object?>:
                {
                    int[] itemRefs = refs[index]!;
                    Header(0xA, itemRefs.Length);
                    foreach (int item in itemRefs) Ref(item);
                    break;
                }
                case var other:
                    throw new ArgumentException(
                        $"Unsupported property list value {other?.GetType().Name ?? "null"}.");
            }
        }
    }
}
