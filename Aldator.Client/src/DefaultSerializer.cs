/*
 * Picks a binary serializer for a type parameter from a fixed set of built-ins: string, the
 * integer types, bool, char, byte arrays, double, float, decimal, TimeSpan and Guid. Any other
 * type gets null. Default builds the matching instance on first use and caches it per closed
 * generic type. Serialize writes one value and returns a size. Most Deserialize overrides require
 * the whole stream length to equal the value's width and then read from the current position.
 * Fixed-width values go through BitConverter, so byte order follows the running machine.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

namespace Aldator.Client
{
    internal abstract class DefaultSerializer<T>
    {
        /// <summary>
        /// Each closed type T has its own slot, since static fields of a generic class are separate
        /// per type argument. Two threads racing on first use may each build an instance, and the
        /// last write is kept; the built-in serializers hold no fields.
        /// </summary>
        private static volatile DefaultSerializer<T> _defaultSerializer = null;
        public abstract int Serialize(T obj, Stream stream);
        public abstract (T, int) Deserialize(Stream stream);

        /// <summary>
        /// For an unsupported T, CreateSerializer yields null and nothing is cached. Every read
        /// then repeats the type checks and returns null again.
        /// </summary>
        public static DefaultSerializer<T> Default
        {
            get {
                // Create an instance of the defaultSerializer lazily
                DefaultSerializer<T> serializer = _defaultSerializer;
                if (serializer == null)
                {
                    serializer = CreateSerializer();
                    _defaultSerializer = serializer;
                }

                return serializer;
            }
        }

        /// <summary>
        /// Matches exact types only, so int? or an enum over int falls through to null. The cast
        /// through object is needed because the compiler cannot convert a concrete serializer
        /// straight to DefaultSerializer&lt;T&gt;.
        /// </summary>
        private static DefaultSerializer<T> CreateSerializer() {
            Type type = typeof(T);

            // Optimization when the types are already equal
            if (type == typeof(string)) { return (DefaultSerializer<T>)(object)new StringSerializer(); }
            if (type == typeof(Int16)) { return (DefaultSerializer<T>)(object)new Int16Serializer(); }
            if (type == typeof(UInt16)) { return (DefaultSerializer<T>)(object)new UInt16Serializer(); }
            if (type == typeof(Int32)) { return (DefaultSerializer<T>)(object)new Int32Serializer(); }
            if (type == typeof(UInt32)) { return (DefaultSerializer<T>)(object)new UInt32Serializer(); }
            if (type == typeof(Int64)) { return (DefaultSerializer<T>)(object)new Int64Serializer(); }
            if (type == typeof(UInt64)) { return (DefaultSerializer<T>)(object)new UInt64Serializer(); }
            if (type == typeof(bool)) { return (DefaultSerializer<T>)(object)new BoolSerializer(); }
            if (type == typeof(char)) { return (DefaultSerializer<T>)(object)new CharSerializer(); }
            if (type == typeof(byte[])) { return (DefaultSerializer<T>)(object)new ByteArraySerializer(); }
            if (type == typeof(double)) { return (DefaultSerializer<T>)(object)new DoubleSerializer(); }
            if (type == typeof(float)) { return (DefaultSerializer<T>)(object)new SingleSerializer(); }
            if (type == typeof(decimal)) { return (DefaultSerializer<T>)(object)new DecimalSerializer(); }
            if (type == typeof(TimeSpan)) { return (DefaultSerializer<T>)(object)new TimeSpanSerializer(); }
            if (type == typeof(Guid)) { return (DefaultSerializer<T>)(object)new GuidSerializer(); }

            // NB: DateTime & DateTimeOffset needs special handling for implementation (Kind, etc.)
            return null;
        }
    }

    // Built in String serializer - convert to a utf-8 encoding byte array
    internal class StringSerializer : DefaultSerializer<string>
    {
        /// <summary>
        /// Reads stream.Length bytes from the current position and decodes them as UTF-8, so the
        /// stream must hold only the string and sit at its start. The size is chars times two, not
        /// bytes: "abc" comes from 3 bytes but reports 6.
        /// </summary>
        public override (string, int) Deserialize(Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            string res = Encoding.UTF8.GetString(bytes);
            int size = res.Length * sizeof(char); ;
            return (res, size);
        }

        /// <summary>
        /// A null string throws from Encoding.GetBytes before anything is written. The size matches
        /// Deserialize's formula: "é" writes 2 bytes and reports 2, while "abc" writes 3 and
        /// reports 6.
        /// </summary>
        public override int Serialize(string obj, Stream stream)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(obj);
            stream.Write(bytes, 0, bytes.Length);
            return obj.Length * sizeof(char);
        }
    };

    // Built in Int16 serializer
    internal class Int16Serializer : DefaultSerializer<Int16>
    {
        /// <summary>
        /// The check is on total stream length, not bytes remaining, so a 3-byte stream throws even
        /// if its first 2 bytes hold a value.
        /// </summary>
        public override (Int16, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(Int16))
            {
                throw new SerializationException("Serialized object wrong size for Int16");
            }

            byte[] bytes = new byte[sizeof(Int16)];
            stream.Read(bytes, 0, sizeof(Int16));

            return (BitConverter.ToInt16(bytes, 0), sizeof(Int16));
        }

        /// <summary>
        /// BitConverter emits the machine's byte order; on little-endian hardware 258 becomes 02
        /// 01.
        /// </summary>
        public override int Serialize(Int16 obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(Int16));
            return sizeof(Int16);
        }
    }

    // Built in UInt16 serializer
    internal class UInt16Serializer : DefaultSerializer<UInt16>
    {
        /// <summary>
        /// Same exact-length rule as Int16Serializer. The bytes FF FF read as 65535 here but as -1
        /// there, so writer and reader must agree on the type.
        /// </summary>
        public override (UInt16, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(UInt16))
            {
                throw new SerializationException("Serialized object wrong size for UInt16");
            }

            byte[] bytes = new byte[sizeof(UInt16)];
            stream.Read(bytes, 0, sizeof(UInt16));

            return (BitConverter.ToUInt16(bytes, 0), sizeof(UInt16));
        }

        public override int Serialize(UInt16 obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(UInt16));
            return sizeof(UInt16);
        }
    }

    // Built in Int32 serializer
    internal class Int32Serializer : DefaultSerializer<Int32>
    {
        /// <summary>
        /// Needs exactly 4 bytes; on little-endian hardware 01 00 00 00 reads as 1.
        /// </summary>
        public override (Int32, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(Int32))
            {
                throw new SerializationException("Serialized object wrong size for Int32");
            }

            byte[] bytes = new byte[sizeof(Int32)];
            stream.Read(bytes, 0, sizeof(Int32));

            return (BitConverter.ToInt32(bytes, 0), sizeof(Int32));
        }

        public override int Serialize(Int32 obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(Int32));
            return sizeof(Int32);
        }
    }

    // Built in UInt32 serializer
    internal class UInt32Serializer : DefaultSerializer<UInt32>
    {
        /// <summary>
        /// FF FF FF FF reads as 4294967295 here and as -1 through Int32Serializer.
        /// </summary>
        public override (UInt32, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(UInt32))
            {
                throw new SerializationException("Serialized object wrong size for UInt32");
            }

            byte[] bytes = new byte[sizeof(UInt32)];
            stream.Read(bytes, 0, sizeof(UInt32));

            return (BitConverter.ToUInt32(bytes, 0), sizeof(UInt32));
        }

        public override int Serialize(UInt32 obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(UInt32));

            return sizeof(UInt32);
        }
    }

    // Built in Int64 serializer
    internal class Int64Serializer : DefaultSerializer<Int64>
    {
        /// <summary>
        /// Needs exactly 8 bytes, so a 4-byte Int32 payload is rejected rather than widened.
        /// </summary>
        public override (Int64, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(Int64))
            {
                throw new SerializationException("Serialized object wrong size for Int64");
            }

            byte[] bytes = new byte[sizeof(Int64)];
            stream.Read(bytes, 0, sizeof(Int64));

            return (BitConverter.ToInt64(bytes, 0), sizeof(Int64));
        }

        public override int Serialize(Int64 obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(Int64));
            return sizeof(Int64);
        }
    }

    // Built in UInt64 serializer
    internal class UInt64Serializer : DefaultSerializer<UInt64>
    {
        /// <summary>
        /// Same 8-byte rule; a payload written by Int64Serializer from -1 reads here as
        /// 18446744073709551615.
        /// </summary>
        public override (UInt64, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(UInt64))
            {
                throw new SerializationException("Serialized object wrong size for UInt64");
            }

            byte[] bytes = new byte[sizeof(UInt64)];
            stream.Read(bytes, 0, sizeof(UInt64));

            return (BitConverter.ToUInt64(bytes, 0), sizeof(UInt64));
        }

        public override int Serialize(UInt64 obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(UInt64));
            return sizeof(UInt64);
        }
    }

    // Built in Bool serializer
    internal class BoolSerializer : DefaultSerializer<bool>
    {
        /// <summary>
        /// Only the bytes 0 and 1 are accepted. Any other byte, or -1 from ReadByte when the
        /// position is already at the end, throws InvalidOperationException rather than
        /// SerializationException, so a handler catching only the latter will not see it.
        /// </summary>
        public override (bool, int) Deserialize(Stream stream)
        {
            if (stream.Length != 1)
            {
                throw new SerializationException("Serialized object wrong size for bool");
            }

            int byteVal = stream.ReadByte();
            if (byteVal == 0) { return (false, sizeof(bool)); }
            else if (byteVal == 1) { return (true, sizeof(bool)); }
            else
            {
                throw new System.InvalidOperationException("Unexpected value in stream when deserializing boolean.");
            }
        }

        public override int Serialize(bool obj, Stream stream)
        {
            // Convert.ToByte maps true to 1 and false to 0, the two values Deserialize accepts.
            stream.WriteByte(Convert.ToByte(obj));
            return sizeof(bool);
        }
    }

    // Built in Char serializer
    internal class CharSerializer : DefaultSerializer<char>
    {
        /// <summary>
        /// A char is one UTF-16 code unit of 2 bytes. A character outside the Basic Multilingual
        /// Plane needs two chars and cannot pass through here as one value.
        /// </summary>
        public override (char, int) Deserialize(Stream stream)
        {
            if (stream.Length != 2)
            {
                throw new SerializationException("Serialized object wrong size for char");
            }

            byte[] bytes = new byte[2];
            stream.Read(bytes, 0, 2);
            return (BitConverter.ToChar(bytes, 0), sizeof(char));
        }

        public override int Serialize(char obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, 2);
            return sizeof(char);
        }
    };

    // Built in byte[] serializer
    internal class ByteArraySerializer : DefaultSerializer<byte[]>
    {
        /// <summary>
        /// There is no length check: every byte in the stream is returned, and an empty stream
        /// yields an empty array with size 0.
        /// </summary>
        public override (byte[], int) Deserialize(Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            return (bytes, bytes.Length);
        }

        public override int Serialize(byte[] obj, Stream stream)
        {
            stream.Write(obj, 0, obj.Length);
            return obj.Length;
        }
    };

    // Built in double serializer
    internal class DoubleSerializer : DefaultSerializer<double>
    {
        /// <summary>
        /// Exactly 8 bytes holding the IEEE 754 bit pattern, so NaN and infinities round-trip.
        /// </summary>
        public override (double, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(double))
            {
                throw new SerializationException("Serialized object wrong size for double");
            }

            byte[] bytes = new byte[sizeof(double)];
            stream.Read(bytes, 0, sizeof(double));

            return (BitConverter.ToDouble(bytes, 0), sizeof(double));
        }

        public override int Serialize(double obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(double));
            return sizeof(double);
        }
    }

    // Built in Single (float) serializer
    internal class SingleSerializer : DefaultSerializer<float>
    {
        /// <summary>
        /// Exactly 4 bytes, so an 8-byte double payload is rejected, not narrowed.
        /// </summary>
        public override (float, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(float))
            {
                throw new SerializationException("Serialized object wrong size for float");
            }

            byte[] bytes = new byte[sizeof(float)];
            stream.Read(bytes, 0, sizeof(float));

            return (BitConverter.ToSingle(bytes, 0), sizeof(float));
        }

        public override int Serialize(float obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj);
            stream.Write(bytes, 0, sizeof(float));
            return sizeof(float);
        }
    }

    // Built in decimal serializer
    internal class DecimalSerializer : DefaultSerializer<decimal>
    {
        /// <summary>
        /// Unlike the fixed-width readers above, there is no length check. ReadDecimal takes 16
        /// bytes from the current position, throws EndOfStreamException if fewer remain, and leaves
        /// extra bytes unread. The reader is left undisposed because disposing a BinaryReader
        /// closes the stream it wraps.
        /// </summary>
        public override (decimal, int) Deserialize(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            return (reader.ReadDecimal(), sizeof(decimal));
        }

        public override int Serialize(decimal obj, Stream stream)
        {
            // BinaryWriter writes the decimal's four 32-bit parts, 16 bytes in all. Like the
            // reader, it stays undisposed so the caller's stream remains open.
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(obj);
            return sizeof(decimal);
        }
    }

    // Built in TimeSpan Serializer
    internal class TimeSpanSerializer : DefaultSerializer<TimeSpan>
    {
        /// <summary>
        /// Stored as a count of 100-nanosecond ticks, so one second travels as 10,000,000.
        /// </summary>
        public override (TimeSpan, int) Deserialize(Stream stream)
        {
            if (stream.Length != sizeof(long))
            {
                throw new SerializationException("Serialized object wrong size for TimeSpan");
            }

            byte[] bytes = new byte[sizeof(long)];
            stream.Read(bytes, 0, sizeof(long));

            return (new TimeSpan(BitConverter.ToInt64(bytes, 0)), sizeof(long));
        }

        public override int Serialize(TimeSpan obj, Stream stream)
        {
            byte[] bytes = BitConverter.GetBytes(obj.Ticks);
            stream.Write(bytes, 0, sizeof(long));

            return sizeof(long);
        }
    }

    // Built in Guid serializer
    internal class GuidSerializer : DefaultSerializer<Guid>
    {
        /// <summary>
        /// Guid.ToByteArray stores the first three fields in little-endian order and new
        /// Guid(byte[]) reads them back the same way, so a round trip returns an equal Guid.
        /// </summary>
        public override (Guid, int) Deserialize(Stream stream)
        {
            if (stream.Length != 16)
            {
                throw new SerializationException("Serialized object wrong size for Guid");
            }

            byte[] bytes = new byte[16];
            stream.Read(bytes, 0, 16);

            return (new Guid(bytes), 16);
        }

        public override int Serialize(Guid obj, Stream stream)
        {
            byte[] bytes = obj.ToByteArray();
            stream.Write(bytes, 0, 16);

            return 16;
        }
    }

#pragma warning disable SYSLIB0011 // kept as written; no caller uses it
    /// <summary>
    /// Both methods report the whole stream length as the size, so bytes already in the stream
    /// before the call are counted too.
    /// </summary>
    internal static class BinaryFormatterSerialization<T>
    {
        public static (T, int) Deserialize(Stream stream)
        {
            BinaryFormatter binFormatter = new BinaryFormatter();
            return ((T)binFormatter.Deserialize(stream), (int)stream.Length);
        }

        public static int Serialize(T obj, Stream stream)
        {
            BinaryFormatter binFormatter = new BinaryFormatter();
            binFormatter.Serialize(stream, obj);
            return (int)stream.Length;
        }
    }

    /// <summary>
    /// The serializers above throw this type on size mismatches. It is separate from
    /// System.Runtime.Serialization.SerializationException, which this file does not import, so
    /// handlers must catch this one. The protected info/context constructor lets the exception
    /// itself pass through runtime serialization.
    /// </summary>
    [Serializable()]
    public class SerializationException : System.Exception
    {
        public SerializationException() : base() { }
        public SerializationException(string message) : base(message) { }
        public SerializationException(string message, System.Exception inner) : base(message, inner) { }
        protected SerializationException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
