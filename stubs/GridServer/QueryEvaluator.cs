// Stand-in for the grid server, for tests and local runs: selects a cache's objects by a query
// spec, evaluating its expression byte code (every op code and comparison the client emits)
// against each object's property spec (both are the client's TypedIndexCollection layout).
using System.Runtime.InteropServices;
using Aldator.Client.Net;
using Aldator.Client.QuerySupport;
using Aldator.Client.QuerySupport.Generation;
using Aldator.Client.QuerySupport.TypeSystem;

namespace GridServer
{
    internal static class QueryEvaluator
    {
        private const ushort NoSlot = 0xFFFF;

        // Keys of the app's objects that match (all of them for an empty spec); withVersions puts each
        // object's version in its key's app id field, as invoke keys carry it.
        public static List<ObjectKey> Select(uint appId, byte[] querySpec, bool withVersions = false)
        {
            var objects = GridStore.Objects(appId);
            if (querySpec != null && querySpec.Length > 0)
            {
                var query = new Spec(querySpec);
                var slot = query.Header.Parameters.QuerySpecParams.ExpressionQuery;
                if (slot != NoSlot)
                {
                    var code = query.Payload(slot);
                    objects = objects.Where(o =>
                    {
                        var pc = 0;
                        return Evaluate(code, ref pc, query, new Spec(o.PropertySpec));
                    }).ToList();
                }
            }
            return objects.Select(o => withVersions ? ObjectKey.FromFastReadKey(o.Key, o.Version) : o.Key).ToList();
        }

        private static bool Evaluate(byte[] code, ref int pc, Spec query, Spec props)
        {
            var op = (OpCode)code[pc++];
            switch (op)
            {
                case OpCode.Compare:
                case OpCode.StringContains:
                    var comparison = code[pc];
                    int a = Slot(code, pc + 1), b = Slot(code, pc + 3);
                    pc += 5;
                    var comparands = (Comparands)(comparison >> 4);
                    var left = comparands == Comparands.QuerySpecWithPropertySpec ? query : props;
                    var right = comparands == Comparands.PropertySpecWithQuerySpec ? query : props;
                    if (op == OpCode.StringContains)
                        return left.Value(a) is StringIndexValue host && right.Value(b) is StringIndexValue sought
                            && host.Value.Contains(sought.Value, StringComparison.Ordinal);
                    return Compare(left, a, right, b, (ComparisonOperator)(comparison & 0xF));
                case OpCode.Not:
                    return !Evaluate(code, ref pc, query, props);
                case OpCode.And:
                case OpCode.Or:
                case OpCode.Equals:
                    var first = Evaluate(code, ref pc, query, props);
                    var second = Evaluate(code, ref pc, query, props);
                    return op == OpCode.And ? first && second : op == OpCode.Or ? first || second : first == second;
                case OpCode.HasAnyTag:
                case OpCode.HasAllTags:
                case OpCode.HasTags:
                    // The object's tags (none: an empty slot) against the query's bitmaps
                    var tags = props.Value(Slot(code, pc)) is SparseBitmapIndexValue t ? t.Value : new SparseBitmap();
                    var bits = ((SparseBitmapIndexValue)query.Value(Slot(code, pc + 2))).Value;
                    pc += 4;
                    if (op == OpCode.HasAnyTag)
                        return tags.MatchesAny(bits);
                    if (op == OpCode.HasAllTags)
                        return tags.MatchesAll(bits);
                    var set = ((SparseBitmapIndexValue)query.Value(Slot(code, pc))).Value;
                    pc += 2;
                    return tags.MatchesAllUnderMask(bits, set);
                default:
                    throw new NotSupportedException($"Query op code {op} is not supported by the grid stand-in.");
            }
        }

        private static ushort Slot(byte[] code, int at) => BitConverter.ToUInt16(code, at);

        // A value of an absent slot (a property the object lacks) matches nothing; null equals only null and has no order.
        // Equal values have the same payload bytes (the client makes both sides the same type); order is the client's own.
        private static bool Compare(Spec left, int a, Spec right, int b, ComparisonOperator op)
        {
            if (!left.Has(a) || !right.Has(b))
                return false;
            TypedIndexValue x = left.Value(a), y = right.Value(b);
            if (op == ComparisonOperator.Equal || op == ComparisonOperator.NotEqual)
                return (x == null ? y == null : y != null && left.Payload(a).SequenceEqual(right.Payload(b))) == (op == ComparisonOperator.Equal);
            if (x == null || y == null)
                return false;
            var order = x.CompareTo(y);
            return op switch
            {
                ComparisonOperator.LessThan => order < 0,
                ComparisonOperator.LessOrEqual => order <= 0,
                ComparisonOperator.GreaterThan => order > 0,
                ComparisonOperator.GreaterOrEqual => order >= 0,
                _ => throw new NotSupportedException($"Comparison {op} is not supported by the grid stand-in.")
            };
        }

        // A TypedIndexCollection: header, then per slot an int byte count (0 = empty) and the value.
        private sealed class Spec
        {
            private readonly byte[] _blob;
            private readonly int[] _offsets = Array.Empty<int>();

            public Spec(byte[] blob)
            {
                _blob = blob;
                if (blob == null || blob.Length < BlobValueCollectionHeader.Size)
                    return;
                Header = ConversionHelpers.FromBytes<BlobValueCollectionHeader>(blob, 0);
                _offsets = new int[Header.ValueCount];
                var pos = BlobValueCollectionHeader.Size;
                for (var i = 0; i < _offsets.Length; i++)
                {
                    var n = BitConverter.ToInt32(blob, pos);
                    _offsets[i] = n == 0 ? -1 : pos + sizeof(int);
                    pos += sizeof(int) + n;
                }
            }

            public BlobValueCollectionHeader Header { get; }

            public bool Has(int slot) => slot < _offsets.Length && _offsets[slot] >= 0;

            // The value's header and payload.
            public ReadOnlySpan<byte> Raw(int slot) =>
                _blob.AsSpan(_offsets[slot], BlobValueHeader.Size + (int)BitConverter.ToUInt32(_blob, _offsets[slot]));

            // The value, by the client's own decoding, or null (empty slot, null value). A nullable value type carries its
            // plain type's payload under the IsNullable flag, which the client decodes as the plain type.
            public TypedIndexValue Value(int slot)
            {
                if (!Has(slot))
                    return null;
                var raw = Raw(slot).ToArray();
                var header = ConversionHelpers.FromBytes<BlobValueHeader>(raw, 0);
                if (header.Flags.HasFlag(BlobValueFlags.IsNull))
                    return null;
                if (header.TypeCode is not (BlobValueTypeCode.String or BlobValueTypeCode.Bytes or BlobValueTypeCode.SparseBitmap or BlobValueTypeCode.TypeSignature))
                {
                    header.Flags &= ~BlobValueFlags.IsNullable;
                    MemoryMarshal.Write(raw, in header);
                }
                return TypedIndexValue.Create(raw, 0);
            }

            public byte[] Payload(int slot) =>
                _blob.AsSpan(_offsets[slot] + BlobValueHeader.Size, (int)BitConverter.ToUInt32(_blob, _offsets[slot])).ToArray();
        }
    }
}
