// Stand-in for Photon's message serializer (ExitGames.Client.Photon.Protocol): the big-endian,
// type-coded wire format of the values an event's parameter dictionary carries.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ExitGames.Client.Photon
{
    public static class Protocol
    {
        private const byte Null = 42, Boolean = 111, Byte = 98, Short = 107, Integer = 105, Long = 108,
            Float = 102, Double = 100, String = 115, ByteArray = 120, IntegerArray = 110, ObjectArray = 122,
            Dictionary = 68;

        public static byte[] Serialize(object obj)
        {
            using (var stream = new MemoryStream())
            {
                Write(stream, obj);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The whole buffer must hold exactly one value.
        /// </summary>
        public static object Deserialize(byte[] serializedData)
        {
            int offset = 0;
            object value = Read(serializedData, ref offset);
            if (offset != serializedData.Length) throw new InvalidDataException("Unexpected data after a Photon value.");
            return value;
        }

        private static void Write(Stream stream, object value)
        {
            switch (value)
            {
                case null: stream.WriteByte(Null); break;
                case bool flag: stream.WriteByte(Boolean); stream.WriteByte(flag ? (byte)1 : (byte)0); break;
                case byte number: stream.WriteByte(Byte); stream.WriteByte(number); break;
                case short number: stream.WriteByte(Short); WriteBig(stream, number, 2); break;
                case int number: stream.WriteByte(Integer); WriteBig(stream, number, 4); break;
                case long number: stream.WriteByte(Long); WriteBig(stream, number, 8); break;
                case float number: stream.WriteByte(Float); WriteBig(stream, BitConverter.SingleToInt32Bits(number), 4); break;
                case double number: stream.WriteByte(Double); WriteBig(stream, BitConverter.DoubleToInt64Bits(number), 8); break;
                case string text:
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    stream.WriteByte(String);
                    WriteBig(stream, CheckedLength(bytes.Length, short.MaxValue), 2);
                    stream.Write(bytes, 0, bytes.Length);
                    break;
                case byte[] data: stream.WriteByte(ByteArray); WriteBig(stream, data.Length, 4); stream.Write(data, 0, data.Length); break;
                case int[] numbers:
                    stream.WriteByte(IntegerArray);
                    WriteBig(stream, numbers.Length, 4);
                    foreach (int number in numbers) WriteBig(stream, number, 4);
                    break;
                case object[] values:
                    stream.WriteByte(ObjectArray);
                    WriteBig(stream, CheckedLength(values.Length, short.MaxValue), 2);
                    foreach (object element in values) Write(stream, element);
                    break;
                case Dictionary<byte, object> parameters:
                    // Byte keys written bare, values each with their own type code (value type 0).
                    stream.WriteByte(Dictionary);
                    stream.WriteByte(Byte);
                    stream.WriteByte(0);
                    WriteBig(stream, CheckedLength(parameters.Count, short.MaxValue), 2);
                    foreach (var pair in parameters)
                    {
                        stream.WriteByte(pair.Key);
                        Write(stream, pair.Value);
                    }
                    break;
                // Photon also serializes Hashtables, arrays of other element types and custom
                // types registered with it. This stub throws for everything outside the cases
                // above.
                default: throw new NotSupportedException("Photon cannot serialize " + value.GetType().FullName + ".");
            }
        }

        private static object Read(byte[] data, ref int offset)
        {
            byte code = (byte)ReadBig(data, ref offset, 1);
            switch (code)
            {
                case Null: return null;
                case Boolean: return ReadBig(data, ref offset, 1) != 0;
                case Byte: return (byte)ReadBig(data, ref offset, 1);
                case Short: return (short)ReadBig(data, ref offset, 2);
                case Integer: return (int)ReadBig(data, ref offset, 4);
                case Long: return ReadBig(data, ref offset, 8);
                case Float: return BitConverter.Int32BitsToSingle((int)ReadBig(data, ref offset, 4));
                case Double: return BitConverter.Int64BitsToDouble(ReadBig(data, ref offset, 8));
                case String:
                    return Encoding.UTF8.GetString(Take(data, ref offset, ReadLength(data, ref offset, 2)));
                case ByteArray: return Take(data, ref offset, ReadLength(data, ref offset, 4));
                case IntegerArray:
                {
                    var numbers = new int[ReadLength(data, ref offset, 4, 4)];
                    for (int i = 0; i < numbers.Length; i++) numbers[i] = (int)ReadBig(data, ref offset, 4);
                    return numbers;
                }
                case ObjectArray:
                {
                    var values = new object[ReadLength(data, ref offset, 2)];
                    for (int i = 0; i < values.Length; i++) values[i] = Read(data, ref offset);
                    return values;
                }
                case Dictionary:
                {
                    // Photon also reads dictionaries with other key and value types. This stub
                    // accepts only byte keys with per-value type codes and throws for the rest.
                    if (ReadBig(data, ref offset, 1) != Byte || ReadBig(data, ref offset, 1) != 0)
                        throw new InvalidDataException("Unsupported Photon dictionary types.");
                    int count = ReadLength(data, ref offset, 2);
                    var parameters = new Dictionary<byte, object>(count);
                    for (int i = 0; i < count; i++)
                    {
                        byte key = (byte)ReadBig(data, ref offset, 1);
                        parameters[key] = Read(data, ref offset);
                    }
                    return parameters;
                }
                default: throw new InvalidDataException("Unknown Photon type code " + code + ".");
            }
        }

        private static int CheckedLength(int length, int limit)
            => length <= limit ? length : throw new NotSupportedException("Photon value is too long.");

        private static void WriteBig(Stream stream, long value, int size)
        {
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8) stream.WriteByte((byte)(value >> shift));
        }

        /// <summary>
        /// Signed big-endian read; the result is sign-extended only by the caller's cast.
        /// </summary>
        private static long ReadBig(byte[] data, ref int offset, int size)
        {
            if (data.Length - offset < size) throw new EndOfStreamException("Photon value is truncated.");
            long value = 0;
            for (int i = 0; i < size; i++) value = value << 8 | data[offset++];
            return value;
        }

        /// <summary>
        /// A length must be nonnegative and its elements must fit in what is left.
        /// </summary>
        private static int ReadLength(byte[] data, ref int offset, int size, int elementBytes = 1)
        {
            long length = size == 2 ? (short)ReadBig(data, ref offset, 2) : (int)ReadBig(data, ref offset, 4);
            if (length < 0 || length * elementBytes > data.Length - offset) throw new InvalidDataException("Invalid Photon length.");
            return (int)length;
        }

        private static byte[] Take(byte[] data, ref int offset, int count)
        {
            var bytes = new byte[count];
            Buffer.BlockCopy(data, offset, bytes, 0, count);
            offset += count;
            return bytes;
        }
    }
}
