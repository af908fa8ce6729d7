// Stand-in for the grid server, for tests and local runs: selects a cache's objects by a query
// spec, evaluating its expression byte code (equality tests, Not and And) against each object's
// property spec (both are the client's TypedIndexCollection layout).
using Aldator.Client.Net;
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
                    var comparison = code[pc];
                    int a = BitConverter.ToUInt16(code, pc + 1), b = BitConverter.ToUInt16(code, pc + 3);
                    pc += 5;
                    var comparands = (Comparands)(comparison >> 4);
                    var left = comparands == Comparands.QuerySpecWithPropertySpec ? query : props;
                    var right = comparands == Comparands.PropertySpecWithQuerySpec ? query : props;
                    return Compare(left, a, right, b, (ComparisonOperator)(comparison & 0xF));
                case OpCode.Not:
                    return !Evaluate(code, ref pc, query, props);
                case OpCode.And:
                    var first = Evaluate(code, ref pc, query, props);
                    var second = Evaluate(code, ref pc, query, props);
                    return first && second;
                default:
                    throw new NotSupportedException($"Query op code {op} is not supported by the grid stand-in.");
            }
        }

        // Equal values have the same type code, null flag and payload bytes.
        private static bool Compare(Spec left, int a, Spec right, int b, ComparisonOperator op)
        {
            if (op != ComparisonOperator.Equal && op != ComparisonOperator.NotEqual)
                throw new NotSupportedException($"Comparison {op} is not supported by the grid stand-in.");
            return left.Has(a) && right.Has(b) && left.Raw(a).SequenceEqual(right.Raw(b)) == (op == ComparisonOperator.Equal);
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

            public byte[] Payload(int slot) =>
                _blob.AsSpan(_offsets[slot] + BlobValueHeader.Size, (int)BitConverter.ToUInt32(_blob, _offsets[slot])).ToArray();
        }
    }
}
