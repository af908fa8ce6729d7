/*
 * Builds the byte stream of hash-index clauses for a query and can render it as readable text.
 * Each clause is a match-option byte, then an operand-count byte, then its operands, where each
 * operand is three two-byte values. Emit(MatchOptions) opens a clause and Emit(int) appends
 * values. The open clause's operand count is filled in only when the next clause starts or when
 * GetBytes is called. Checkpoints let a caller cut the stream back to an earlier length, and the
 * nested Formatter reads the same bytes through the private indexer to print each clause and its
 * terms.
 */
using Aldator.Client.QuerySupport.Generation;

using System.Collections.Generic;

namespace Aldator.Client.QuerySupport.Compiler
{
    // This component builds the byte representation of the hash index
    // terms of a query.
    class HashQueryRepresentation
    {
        private List<byte> hashTermBytes = new List<byte>();

        /// <summary>
        /// Position of the open clause's header in hashTermBytes, or -1 when no clause is waiting
        /// for its operand count to be filled in.
        /// </summary>
        private int currentQueryClauseStart = -1;

        public void Emit(MatchOptions matchOption)
        {
            // Finishing the previous clause first means its count is worked out before this new
            // header's bytes are added to the list.
            UpdateQueryClauseOperandCount();
            currentQueryClauseStart = hashTermBytes.Count;
            hashTermBytes.Add((byte) matchOption);

            // Emit placeholder for operand count. This will be fixed up
            // when we emit the next query clause (or finish the filter
            // expression).
            hashTermBytes.Add(0);
        }

        /// <summary>
        /// The count fixup divides the operand bytes by six, so each operand is expected to be
        /// three calls to this method, which matches the three values the formatter reads for each
        /// hash term.
        /// </summary>
        public void Emit(int indexSlot)
        {
            // Low byte first, because the out of band hash index criteria
            // is sent as little-endian.
            hashTermBytes.Add((byte) (indexSlot & 0xFF));
            // Only the low 16 bits are kept. For example, 300 (0x12C) is emitted as 0x2C and then
            // 0x01.
            hashTermBytes.Add((byte) ((indexSlot >> 8) & 0xFF));
        }

        internal byte[] GetBytes()
        {
            // Without this step, the last clause would keep its placeholder count of zero.
            UpdateQueryClauseOperandCount();
            return hashTermBytes.ToArray();
        }

        private void UpdateQueryClauseOperandCount()
        {
            if (currentQueryClauseStart >= 0)
            {
                // The bytes after the two-byte header, divided by six bytes per operand. For
                // example, a header at position 4 with a list length of 18 gives (18 - 6) / 6 = 2.
                int newOperandCount = (hashTermBytes.Count - (currentQueryClauseStart + 2)) / 6;

                // NOTE: We may skip QueryClause emits when there are no
                // hashtables which would service the QueryClause.
                // (For example, an OR clause in which none of the propereties are indexed.)
                // Don't bother emitting it then.
                if (newOperandCount == 0)
                {
                    // A clause that received no operands loses its header, so no empty clause
                    // reaches the output.
                    hashTermBytes.RemoveRange(currentQueryClauseStart, 2);
                }
                else
                {
                    if (newOperandCount > 255)
                    {
                        throw new System.NotSupportedException("Query expression is too complex: no more than 255 AND'ed or OR'ed conditions in an expression");
                    }

                    // Replaces the placeholder zero with the real operand count.
                    hashTermBytes[currentQueryClauseStart + 1] = (byte) newOperandCount;
                }

                currentQueryClauseStart = -1;
            }
        }

        internal HashRepresentationCheckpoint CreateCheckpoint() =>
            new HashRepresentationCheckpoint(hashTermBytes.Count);

        internal void Revert(HashRepresentationCheckpoint checkpoint)
        {
            // Removes every byte emitted after the checkpoint was taken.
            hashTermBytes.RemoveRange(checkpoint.Position, hashTermBytes.Count - checkpoint.Position);
            // If the open clause's header was among the removed bytes, clearing the start stops a
            // later fixup from writing into bytes that belong to something else.
            if (currentQueryClauseStart >= checkpoint.Position)
            {
                currentQueryClauseStart = -1;
            }
        }

        public int Count
        {
            get
            {
                // Consider stream with no more than a clause header remaining
                // as being 0 length.
                if (hashTermBytes.Count <= 2)
                {
                    return 0;
                }

                return hashTermBytes.Count;
            }
        }

        private int this[int index] => hashTermBytes[index];

        private class Formatter : ByteCodeFormatterBase
        {
            private HashQueryRepresentation hashRepresentation;

            public Formatter(
                HashQueryRepresentation hashRepresentation,
                IndexedPropertiesManager propManager,
                QuerySpecCollection querySpec)
                : base(propManager, querySpec)
            {
                this.hashRepresentation = hashRepresentation;
            }

            public override string ToString()
            {
                // The dump runs only while the builder is empty, so later calls return the text
                // that was already built.
                if (Builder.Length == 0)
                {
                    Dump();
                }

                return Builder.ToString();
            }

            protected override int this[int index] => hashRepresentation[index];

            private void Dump()
            {
                Builder.Length = 0;
                indentLevel = 0;
                ptr = 0;

                // Each pass reads one clause header and all of its terms.
                while (ptr < hashRepresentation.Count)
                {
                    DumpOpCode();
                }
            }

            private void DumpOpCode()
            {
                Builder.Append(GetOpCode()).Append('(');
                ++indentLevel;
                string separator = "";
                int operandCount = GetOperandCount();
                for (int i = 0; i < operandCount; ++i)
                {
                    Builder.AppendLine(separator);
                    separator = ",";

                    Indent();
                    DumpHashTerm();
                }

                --indentLevel;

                // Only a clause that has terms gets a line break before its closing parenthesis.
                if (separator != "")
                {
                    Builder.AppendLine();
                }

                Builder.AppendLine(")");
            }

            private void DumpHashTerm()
            {
                int whichHash = GetShort();
                int propIndex = GetShort();
                int queryIndex = GetShort();

                Indent();
                Builder.AppendFormat("(Hashtable# {0}, PropIndex={1}, QueryIndex={2})",
                    whichHash, GetPropertyName(propIndex), GetQuerySpecValue(queryIndex));
            }

            private MatchOptions GetOpCode()
            {
                return (MatchOptions) GetByte();
            }

            private int GetOperandCount()
            {
                return GetByte();
            }
        }

        public override string ToString()
        {
            return new Formatter(this, null, null).ToString();
        }

        public string ToString(IndexedPropertiesManager propManager, QuerySpecCollection querySpec)
        {
            return new Formatter(this, propManager, querySpec).ToString();
        }
    }
}
