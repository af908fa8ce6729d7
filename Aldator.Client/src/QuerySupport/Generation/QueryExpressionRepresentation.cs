/*
 * Accumulates query bytecode as a flat byte list and can print it back as a readable tree. Opcodes
 * take one byte, comparisons one packed byte with the operand kind in the high four bits and the
 * operator in the low four, and every slot number two bytes, low byte first. The nested Formatter
 * walks the bytes in prefix order, reading an opcode and then the operands or subtrees that opcode
 * takes.
 */
using System.Collections.Generic;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class QueryExpressionRepresentation
    {
        private List<byte> queryByteCodes = new List<byte>(32);

        public void Emit(OpCode opCode)
        {
            queryByteCodes.Add((byte)opCode);
        }

        /// <summary>
        /// Only the low 16 bits are written: slot 300 (0x012C) becomes 0x2C then 0x01.
        /// </summary>
        public void Emit(int indexSlot)
        {
            queryByteCodes.Add(((byte)indexSlot));
            queryByteCodes.Add(((byte)((ushort)indexSlot >> 8)));
        }

        /// <summary>
        /// Short form that assumes a property-against-literal comparison.
        /// </summary>
        internal void Emit(ComparisonOperator comparisonOperator)
        {
            Emit(comparisonOperator, Comparands.PropertySpecWithQuerySpec);
        }

        /// <summary>
        /// Both values must fit in four bits, or the operand kind spills into the operator bits; an
        /// operand kind of 1 with operator 3 gives 0x13, which the formatter splits back with a
        /// shift and a 0x0f mask.
        /// </summary>
        internal void Emit(ComparisonOperator comparisonOperator, Comparands comparisonOperands)
        {
            queryByteCodes.Add((byte)((byte)comparisonOperands << 4 | (byte)comparisonOperator));
        }

        /// <summary>
        /// Returns a copy, so later emits do not change bytes already handed out.
        /// </summary>
        internal byte[] GetBytes()
        {
            return queryByteCodes.ToArray();
        }

        public int Count => queryByteCodes.Count;

        /// <summary>
        /// Index access for the formatter only, returning a byte widened to int.
        /// </summary>
        private int this[int index] => queryByteCodes[index];

        public override string ToString()
        {
            return new Formatter(this).ToString();
        }

        public string ToString(IndexedPropertiesManager? propManager, QuerySpecCollection? querySpec)
        {
            return new Formatter(this, propManager, querySpec).ToString();
        }

        /// <summary>
        /// One-shot printer: the text is built on the first ToString, and later calls return the
        /// same builder contents.
        /// </summary>
        private class Formatter : ByteCodeFormatterBase
        {
            private QueryExpressionRepresentation queryExpression;

            public Formatter(QueryExpressionRepresentation queryExpression,
                             IndexedPropertiesManager? propManager = null,
                             QuerySpecCollection? querySpec = null)
                 : base(propManager, querySpec)
            {
                this.queryExpression = queryExpression;
            }

            public override string ToString()
            {
                if (Builder.Length == 0)
                {
                    Dump();
                }
                return Builder.ToString();
            }

            protected override int this[int index] => queryExpression[index];

            /// <summary>
            /// Resets the read position and indentation, then prints one top-level operator tree;
            /// bytes left after that tree are not printed.
            /// </summary>
            private void Dump()
            {
                Builder.Length = 0;
                indentLevel = 0;
                ptr = 0;
                DumpOperator();
                if (Builder.Length > 0)
                    Builder.AppendLine();
            }

            /// <summary>
            /// Prints one operator and, through DumpOperands, its whole subtree on indented lines;
            /// past the end of the bytes it prints nothing, which ends recursion on truncated
            /// input.
            /// </summary>
            private void DumpOperator()
            {
                if (ptr >= queryExpression.Count)
                    return;

                if (Builder.Length > 0)
                    Builder.AppendLine();

                Indent();

                var nextOperator = (OpCode)GetByte();



                Builder.Append(nextOperator).Append('(');
                indentLevel++;
                DumpOperands(nextOperator);


                Builder.Append(')');
                indentLevel--;
            }

            /// <summary>
            /// Knows what each opcode takes: Not one subtree; And, Or and Equals two; the tag
            /// opcodes two or three slots; and comparisons a packed byte. Unlisted opcodes read
            /// nothing more.
            /// </summary>
            private void DumpOperands(OpCode opCode)
            {
                switch (opCode)
                {
                    case OpCode.Compare:
                        DumpOperands("CmpOp");
                        break;

                    case OpCode.StringContains:
                        DumpOperands("CmpOp");
                        break;

                    case OpCode.Not:
                        DumpOperator();
                        break;

                    case OpCode.And:
                        DumpOperator();
                        DumpOperator();
                        break;

                    case OpCode.Or:
                        DumpOperator();
                        DumpOperator();
                        break;

                    case OpCode.Equals:
                        DumpOperator();
                        DumpOperator();
                        break;

                    case OpCode.HasAnyTag:
                        DumpOperands("PropIndex", "TagsIndex");
                        break;

                    case OpCode.HasAllTags:
                        DumpOperands("PropIndex", "TagsIndex");
                        break;

                    case OpCode.HasTags:
                        DumpOperands("PropIndex", "MaskIndex", "TagsIndex");
                        break;

                    default:
                        break;
                }
            }

            /// <summary>
            /// Reads one value per label in order, so the label list has to match the emitted
            /// layout exactly; CmpOp consumes one byte and every slot label two.
            /// </summary>
            protected void DumpOperands(params string[] operands)
            {
                for (int ndx = 0; ndx < operands.Length; ndx++)
                {
                    var item = operands[ndx];
                    if (ndx > 0)
                        Builder.Append(", ");

                    Builder.Append(item).Append('=');

                    switch (item)
                    {
                        case "CmpOp":
                            // The packed byte tells which slots follow, so the operand labels are
                            // chosen only after it is decoded.
                            int bits = GetByte();
                            ComparisonOperator op = (ComparisonOperator)(bits & 0x0f);
                            Comparands comparisonOperands = (Comparands)((bits >> 4) & 0x0f);

                            Builder.Append(op);

                            switch (comparisonOperands)
                            {
                                case Comparands.PropertySpecWithQuerySpec:
                                    DumpOperands("PropIndex", "QueryIndex");
                                    break;
                                case Comparands.PropertySpecWithPropertySpec:
                                    DumpOperands("PropIndex", "PropIndex");
                                    break;
                                case Comparands.QuerySpecWithPropertySpec:
                                    DumpOperands("QueryIndex", "PropIndex");
                                    break;
                            }
                            break;

                        case "PropIndex":
                            // Slot numbers are turned into property names or stored values through
                            // the base formatter's lookups.
                            Builder.Append(GetPropertyName(GetShort()));
                            break;

                        case "QueryIndex":
                            Builder.Append(GetQuerySpecValue(GetShort()));
                            break;

                        case "TagsIndex":
                            Builder.Append(GetQuerySpecValue(GetShort()));
                            break;

                        case "MaskIndex":
                            Builder.Append(GetQuerySpecValue(GetShort()));
                            break;

                        default:
                            Builder.Append(GetShort());
                            break;
                    }
                }
            }
        }
    }
}
