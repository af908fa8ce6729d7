/*
 * Wraps values used in queries and indexed properties as objects that serialize to a fixed-size
 * header followed by a type-specific payload, and rebuilds them from bytes. The static constructor
 * fills three lookup tables: CLR type to boxing factory and constructor, CLR type to type code,
 * and (type code, nullable flag) to a compiled from-bytes constructor. The bytes table is derived
 * from the type table by building a sample wrapper for each type, so the type table must be filled
 * first. Writing emits the header from LengthOfBlobValue, BlobValueFlags and TypeCode, then lets
 * the subclass write its payload.
 */
using Aldator.Client.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [Serializable]
    abstract class TypedIndexValue : IStreamable, IComparable
    {
        /// <summary>
        /// Pairs the compiled boxing lambda with the wrapper constructor it calls, so callers can
        /// either invoke it or reach the constructor by reflection.
        /// </summary>
        private protected class FactoryDetails
        {
            public Func<object, TypedIndexValue> BoxingFactoryDelegate;

            public ConstructorInfo Constructor;
        }

        private protected class TypedIndexValueRegistry : Dictionary<Type, FactoryDetails>
        {
            /// <summary>
            /// The key is the type of the wrapper constructor's first parameter, so v =&gt; new
            /// Int32IndexValue((int)v) is keyed by int and the bool? entry by Nullable&lt;bool&gt;.
            /// A constructor with no parameters throws IndexOutOfRangeException, and a second entry
            /// with the same key throws ArgumentException from Dictionary.Add.
            /// </summary>
            public void Add(Expression< Func <object, TypedIndexValue>> expression)
            {
                //  Note: This code will throw exceptions if
                //      a) The input expression is not a NewExpression

                //  Get the type for the key
                var typeKey = ((NewExpression)expression.Body).Constructor.GetParameters()[0].ParameterType;
                // The lambda is compiled once here; the constructor is kept because
                // GetSuitableConstructor returns it and the by-bytes table uses its DeclaringType.
                Add(typeKey, new FactoryDetails() { BoxingFactoryDelegate = expression.Compile(), Constructor = ((NewExpression)expression.Body).Constructor});
            }
        }

        public abstract BlobValueTypeCode TypeCode { get; }
        public abstract bool IsNull { get; }
        public abstract bool IsNullable { get; }

        private protected abstract void WriteBlobUnion(Stream stream);
        private protected abstract Task WriteBlobUnionAsync(Stream stream, CancellationToken cancellationToken = default);

        /// <summary>
        /// Size of the payload alone, excluding the header; it is written into the header's Length
        /// field.
        /// </summary>
        private protected abstract int LengthOfBlobValue { get; }
        public abstract int CompareTo(object obj);

        private protected static TypedIndexValueRegistry _factoryRegistry;
        private protected static TypedIndexValueByTypeCodeRegistry2 _factoryFromBytes;

        /// <summary>
        /// Assignment order matters: _factoryRegistry must be set before
        /// TypedIndexValueByTypeCodeRegistry2 is constructed, because that constructor enumerates
        /// it.
        /// </summary>
        static TypedIndexValue()
        {
            _factoryRegistry = new TypedIndexValueRegistry
            {

                { v => new BoolIndexValue((bool)v) },
                { v => new ByteIndexValue((byte)v) },
                { v => new CharIndexValue((char)v) },
                { v => new DateTimeIndexValue((DateTime)v) },
                { v => new DecimalIndexValue((decimal)v) },
                { v => new DoubleIndexValue((double)v) },
                { v => new Int16IndexValue((short)v) },
                { v => new Int32IndexValue((int)v) },
                { v => new Int64IndexValue((long)v) },
                { v => new SByteIndexValue((sbyte)v) },
                { v => new SingleIndexValue((float)v) },
                { v => new StringIndexValue((string)v) },
                { v => new UInt16IndexValue((ushort)v) },
                { v => new UInt32IndexValue((uint)v) },
                { v => new UInt64IndexValue((ulong)v) },
                { v => new ByteArrayIndexValue((byte[])v) },
                { v => new GuidIndexValue((Guid)v) },
                { v => new SparseBitmapIndexValue((SparseBitmap)v) },
                { v => new TypeSignatureIndexValue((TypeSignature)v) },
                { v => new NullableBoolIndexValue((bool?)v) },
                { v => new NullableByteIndexValue((byte?)v) },
                { v => new NullableCharIndexValue((char?)v) },
                { v => new NullableDateTimeIndexValue((DateTime?)v) },
                { v => new NullableDecimalIndexValue((decimal?)v) },
                { v => new NullableDoubleIndexValue((double?)v) },
                { v => new NullableInt16IndexValue((short?)v) },
                { v => new NullableInt32IndexValue((int?)v) },
                { v => new NullableInt64IndexValue((long?)v) },
                { v => new NullableSByteIndexValue((sbyte?)v) },
                { v => new NullableSingleIndexValue((float?)v) },
                { v => new NullableUInt16IndexValue((ushort?)v) },
                { v => new NullableUInt32IndexValue((uint?)v) },
                { v => new NullableUInt64IndexValue((ulong?)v) },
                { v => new NullableGuidIndexValue((Guid?)v) }
            };

            _factoryFromBytes = new TypedIndexValueByTypeCodeRegistry2();
            // Nullable and non-nullable forms share one type code; nullability travels in the
            // IsNullable flag instead. Reference types such as string, byte[], SparseBitmap and
            // TypeSignature have a single entry.
            _typeToTypeCodeRegistry = new Dictionary<Type, BlobValueTypeCode>
            {
                { typeof(bool), BlobValueTypeCode.Boolean },
                { typeof(byte), BlobValueTypeCode.Byte },
                { typeof(char), BlobValueTypeCode.Char },
                { typeof(DateTime), BlobValueTypeCode.DateTime },
                { typeof(decimal), BlobValueTypeCode.Decimal },
                { typeof(double), BlobValueTypeCode.Double },
                { typeof(short), BlobValueTypeCode.Int16 },
                { typeof(int), BlobValueTypeCode.Int32 },
                { typeof(long), BlobValueTypeCode.Int64 },
                { typeof(sbyte), BlobValueTypeCode.SByte },
                { typeof(float), BlobValueTypeCode.Single },
                { typeof(string), BlobValueTypeCode.String },
                { typeof(ushort), BlobValueTypeCode.UInt16 },
                { typeof(uint), BlobValueTypeCode.UInt32 },
                { typeof(ulong), BlobValueTypeCode.UInt64 },
                { typeof(byte[]), BlobValueTypeCode.Bytes },
                { typeof(Guid), BlobValueTypeCode.Guid },
                { typeof(SparseBitmap), BlobValueTypeCode.SparseBitmap },
                { typeof(TypeSignature), BlobValueTypeCode.TypeSignature },
                { typeof(bool?), BlobValueTypeCode.Boolean },
                { typeof(byte?), BlobValueTypeCode.Byte },
                { typeof(char?), BlobValueTypeCode.Char },
                { typeof(DateTime?), BlobValueTypeCode.DateTime },
                { typeof(decimal?), BlobValueTypeCode.Decimal },
                { typeof(double?), BlobValueTypeCode.Double },
                { typeof(short?), BlobValueTypeCode.Int16 },
                { typeof(int?), BlobValueTypeCode.Int32 },
                { typeof(long?), BlobValueTypeCode.Int64 },
                { typeof(sbyte?), BlobValueTypeCode.SByte },
                { typeof(float?), BlobValueTypeCode.Single },
                { typeof(ushort?), BlobValueTypeCode.UInt16 },
                { typeof(uint?), BlobValueTypeCode.UInt32 },
                { typeof(ulong?), BlobValueTypeCode.UInt64 },
                { typeof(Guid?), BlobValueTypeCode.Guid },
            };
        }

        /// <summary>
        /// Maps (type code, IsNullable flag) read from a header to a factory taking (bytes, payload
        /// offset, payload length, isNull).
        /// </summary>
        private protected class TypedIndexValueByTypeCodeRegistry2 : Dictionary<ValueTuple<BlobValueTypeCode, bool>, Func<byte[], int, int, bool, TypedIndexValue>>
        {
            public TypedIndexValueByTypeCodeRegistry2()
            {
                foreach (var kvp in _factoryRegistry)
                {
                    var type = kvp.Key;
                    // A sample instance is needed only to read its TypeCode and flags. Value types
                    // get their default; for Nullable<T> Activator.CreateInstance yields null,
                    // which the cast turns into an empty nullable. Reference-type wrappers must
                    // accept null here.
                    TypedIndexValue typedIndexValue = type.IsValueType
                        ? kvp.Value.BoxingFactoryDelegate(Activator.CreateInstance(type))
                        : kvp.Value.BoxingFactoryDelegate(null);

                    // The key comes from the instance rather than the type, so the nullable part
                    // reflects the wrapper's own IsNullable.
                    var key = (typedIndexValue.TypeCode, typedIndexValue.BlobValueFlags.HasFlag(BlobValueFlags.IsNullable));
                    // Looks for a (byte[], int, int, bool) constructor on the wrapper class, the
                    // shape Create(bytes, offset) calls.
                    var constructorInfo = kvp.Value.Constructor.DeclaringType.GetConstructor(new[] { typeof(Byte[]), typeof(Int32), typeof(Int32), typeof(Boolean) });
                    if (constructorInfo == null) continue; // nullable value types have no from-bytes constructor

                    var bytesParameter = Expression.Parameter(typeof(byte[]), "bytes");
                    var offsetParameter = Expression.Parameter(typeof(int), "offset");
                    var countParameter = Expression.Parameter(typeof(int), "count");
                    var valueIsNullParameter = Expression.Parameter(typeof(bool), "isValueNull");

                    // Builds (bytes, offset, count, isValueNull) => new Wrapper(bytes, offset,
                    // count, isValueNull) so decoding avoids per-call reflection.
                    var factoryFunctionExpression = Expression.Lambda<Func<byte[], int, int, bool, TypedIndexValue>>(
                        Expression.New(constructorInfo, 
                            bytesParameter,
                            offsetParameter,
                            countParameter,
                            valueIsNullParameter),
                        bytesParameter,
                        offsetParameter,
                        countParameter,
                        valueIsNullParameter);

                    var factoryFunction = factoryFunctionExpression.Compile();

                    // If two wrappers report the same type code and nullability, Add throws and
                    // type initialization fails.
                    Add(key, factoryFunction);
                }
            }
        }
        private static Dictionary<Type, BlobValueTypeCode> _typeToTypeCodeRegistry;

        /// <summary>
        /// Lookup is by exact type, so a subclass or any unregistered type throws
        /// NotSupportedException. The factory casts value, so a mismatched runtime type throws
        /// InvalidCastException and null for a non-nullable value type fails on unboxing.
        /// </summary>
        public static TypedIndexValue Create(Type type, object value)
        {
            if (_factoryRegistry.TryGetValue(type, out var factoryDetails))
            {
                return factoryDetails.BoxingFactoryDelegate(value);
            }

            throw new NotSupportedException($"Values of type {type.FullName} are not supported in queries and indexed properties");
        }

        public static BlobValueTypeCode GetTypeCode(Type type)
        {
            if (_typeToTypeCodeRegistry.TryGetValue(type, out var typeCode))
            {
                return typeCode;
            }

            throw new NotSupportedException($"Values of type {type.FullName} are not supported in queries and indexed properties");
        }


        /// <summary>
        /// Uses the static type T, not the runtime type: Create&lt;object&gt;(5) looks up object,
        /// which is not registered, and throws.
        /// </summary>
        public static TypedIndexValue Create<T>(T value)
        {
            return Create(typeof(T), value);
        }

        /// <summary>
        /// Reads a header at offset, then hands the factory the payload starting right after it;
        /// with offset 10 the payload starts at 10 + BlobValueHeader.Size and spans header.Length
        /// bytes. The header's IsNull flag becomes the factory's last argument.
        /// </summary>
        public static TypedIndexValue Create(byte[] bytes, int offset)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException(nameof(bytes));
            }

            // Only the header is checked to fit here.
            if (offset + BlobValueHeader.Size > bytes.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(offset), offset, $"Offset + length of the header is larger than the size of the the byte array ({bytes.Length}).");
            }

            var header = ConversionHelpers.FromBytes<BlobValueHeader>(bytes, offset);
            // Nullability is part of the key, so the same type code can resolve to a nullable or
            // non-nullable wrapper.
            if (_factoryFromBytes.TryGetValue((header.TypeCode, header.Flags.HasFlag(BlobValueFlags.IsNullable)), out var factory))
            {
                return factory(bytes, offset + BlobValueHeader.Size, (int)header.Length, header.Flags.HasFlag(BlobValueFlags.IsNull));
            }

            throw new NotSupportedException($"Unable to find a factory for index values with TypeCode: {header.TypeCode} and Flags: {header.Flags}");
        }

        /// <summary>
        /// Unlike Create and GetTypeCode, an unknown type returns null instead of throwing.
        /// </summary>
        internal static ConstructorInfo GetSuitableConstructor(Type type)
        {
            if (_factoryRegistry.TryGetValue(type, out var fd))
            {
                return fd.Constructor;
            }

            return null;
        }

        /// <summary>
        /// Computed on every read; a null NullableInt32IndexValue yields IsNull | IsNullable, plus
        /// any flags in AttributedBlobValueFlags.
        /// </summary>
        public BlobValueFlags BlobValueFlags
        {
            get
            {
                var flags = BlobValueFlags.None;
                if (IsNull) flags |= BlobValueFlags.IsNull;
                if (IsNullable) flags |= BlobValueFlags.IsNullable;
                return flags | AttributedBlobValueFlags;
            }
        }

        /// <summary>
        /// Extra flags ORed into BlobValueFlags on top of those derived from IsNull and IsNullable.
        /// </summary>
        internal BlobValueFlags AttributedBlobValueFlags { get; set; }

        /// <summary>
        /// The header records the payload length only; Length adds the header size for the total.
        /// </summary>
        private protected void WriteBlobValueHeader(Stream stream)
        {
            var header = new BlobValueHeader(LengthOfBlobValue, BlobValueFlags, TypeCode);
            ConversionHelpers.Write(stream, ref header);
        }

        private protected Task WriteBlobValueHeaderAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            var header = new BlobValueHeader(LengthOfBlobValue, BlobValueFlags, TypeCode); 
            return ConversionHelpers.WriteAsync(stream, header, cancellationToken);
        }

        /// <summary>
        /// Total serialized size: header plus payload.
        /// </summary>
        public int Length => LengthOfBlobValue + BlobValueHeader.Size;
        /// <summary>
        /// Header first, then payload, the order Create(bytes, offset) expects when reading back.
        /// </summary>
        public virtual void WriteTo(Stream stream)
        {
            WriteBlobValueHeader(stream);
            WriteBlobUnion(stream);
        }

        /// <summary>
        /// Each write is awaited before the next starts, so the payload never precedes or
        /// interleaves with the header.
        /// </summary>
        public virtual async Task WriteToAsync(Stream stream, CancellationToken cancellationToken = default)
        {
            await WriteBlobValueHeaderAsync(stream, cancellationToken);
            await WriteBlobUnionAsync(stream, cancellationToken);
        }
    }
}
