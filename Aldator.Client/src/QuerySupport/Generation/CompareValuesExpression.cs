/*
 * Builds the comparison node of a query tree and turns it into bytecode. The constructor checks
 * both operands for null, then InitializeExpression chooses a case from the runtime types of the
 * pair. It folds every accepted form into one of two shapes, property against literal or property
 * against property. To do so it swaps sides and mirrors the operator when the literal is on the
 * left, and it unwraps CompareTo wrappers by calling itself. Type codes of the two sides are then
 * aligned or rejected, and GenerateExpression later writes only those two shapes.
 */
using System;
using System.Collections.Generic;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class CompareValuesExpression : QueryExpression
    {
        /// <summary>
        /// Operator as stored after normalization; when the operands were swapped this is the
        /// mirrored operator, not the one passed to the constructor.
        /// </summary>
        public ComparisonOperator ComparisonOperator { get; private set; }

        /// <summary>
        /// Once construction succeeds this holds one of the two normalized kinds, because the
        /// reversed and CompareTo kinds are rewritten before InitializeExpression returns.
        /// </summary>
        public Comparands ComparisonOperands { get; private set; }

        // Create an instance of the CompareValues node.
        public CompareValuesExpression(QueryExpression left, QueryExpression right, ComparisonOperator compareOp)
        {
            if (left == null)
            {
                throw new System.ArgumentNullException(nameof(left), $"{nameof(QueryExpression)} cannot be null");
            }

            if (right == null)
            {
                throw new System.ArgumentNullException(nameof(right), $"{nameof(QueryExpression)} cannot be null");
            }

            InitializeExpression(left, right, compareOp);
        }

        /// <summary>
        /// Called by the constructor and by itself for CompareTo wrappers; each nested call
        /// overwrites the operator and operand kind, so the innermost call decides the final shape.
        /// </summary>
        void InitializeExpression(QueryExpression left, QueryExpression right, ComparisonOperator compareOp)
        {
            ComparisonOperator = compareOp;

            // The key is the exact runtime type pair, so a type derived from either operand class
            // finds no entry and the comparison is rejected here.
            if (!_comparandsLookup.TryGetValue((left.GetType(), right.GetType()), out Comparands comparisonOperands))
            {
                throw new System.NotSupportedException($"Comparing {left.GetType().Name} with {right.GetType().Name} is not currently supported on the server.");
            }

            ComparisonOperands = comparisonOperands;

            switch (comparisonOperands)
            {
                case Comparands.PropertySpecWithQuerySpec:
                    Property1 = left as IndexedPropertyExpression;
                    Literal = right as LiteralExpression;
                    break;
                case Comparands.PropertySpecWithPropertySpec:
                    Property1 = left as IndexedPropertyExpression;
                    Property2 = right as IndexedPropertyExpression;
                    break;
                // Literal on the left: the sides are swapped and the operator mirrored so later
                // code always sees the property first, e.g. 5 < x is stored as x > 5 with
                // PropertySpecWithQuerySpec.
                case Comparands.QuerySpecWithPropertySpec:
                    ComparisonOperator = ReverseOp(compareOp);
                    ComparisonOperands = Comparands.PropertySpecWithQuerySpec;
                    Property1 = right as IndexedPropertyExpression;
                    Literal = left as LiteralExpression;
                    break;
                // A CompareTo result compared with a literal: the literal must be zero, and the
                // wrapped pair is compared directly with the same operator, so CompareTo(a, b) < 0
                // becomes a < b.
                case Comparands.CompareToWithQuerySpec:
                    VerifyCompareToLiteral(right);
                    // The lookup already matched CompareArgsHolder as the exact runtime type of
                    // left.
                    var cta = (CompareArgsHolder)(object)left;
                    InitializeExpression(cta.Left, cta.Right, ComparisonOperator);
                    break;
                // Zero on the left: the operator is mirrored before unwrapping, so 0 <
                // CompareTo(a, b), meaning CompareTo(a, b) > 0, becomes a > b.
                case Comparands.QuerySpecWithCompareTo:
                    VerifyCompareToLiteral(left);
                    var ctb = (CompareArgsHolder)(object)right;
                    InitializeExpression(ctb.Left, ctb.Right, ReverseOp(ComparisonOperator));
                    break;
                default:
                    throw new System.NotSupportedException($"{nameof(ComparisonOperands)} of type {ComparisonOperands} are not supported.");
            }

            // Two properties are accepted only with identical type codes; no conversion is
            // attempted between properties.
            if (Property2 != null && Property2.TypeCode != Property1.TypeCode)
            {
                throw new System.NotSupportedException($"Comparisons between property values ({Property1} {GetSymbol(compareOp)} {Property2}) are supported only if the two properties have the same type.");
            }

            if (Literal != null)
            {
                // A literal whose type code differs may first be rebuilt as the property's type;
                // the check below then rejects any pair that still does not match.
                Literal = ConvertLiteralToMakeTypeCodesMatch(Property1, Literal);

                if (Property1.TypeCode != Literal.TypeCode)
                {
                    throw new System.NotSupportedException($"Comparisons between the property value and literal value ({Property1} {GetSymbol(compareOp)} {Literal}) is supported only if the two properties have the same type.");
                }
            }
        }

        /// <summary>
        /// Maps each supported (left type, right type) pair to its operand kind; any other pairing,
        /// such as literal with literal or two CompareTo wrappers, has no entry and is rejected.
        /// </summary>
        static Dictionary<(Type, Type), Comparands> _comparandsLookup = new Dictionary<(Type, Type), Comparands>()
        {
            { (typeof(IndexedPropertyExpression), typeof(IndexedPropertyExpression)), Comparands.PropertySpecWithPropertySpec },
            { (typeof(IndexedPropertyExpression), typeof(LiteralExpression)), Comparands.PropertySpecWithQuerySpec },
            { (typeof(LiteralExpression), typeof(IndexedPropertyExpression)), Comparands.QuerySpecWithPropertySpec },
            { (typeof(CompareArgsHolder), typeof(LiteralExpression)), Comparands.CompareToWithQuerySpec },
            { (typeof(LiteralExpression), typeof(CompareArgsHolder)), Comparands.QuerySpecWithCompareTo }
        };

        /// <summary>
        /// The literal operand after swapping and any type conversion; null when two properties are
        /// compared.
        /// </summary>
        private protected LiteralExpression Literal { get; private set; }

        /// <summary>
        /// The property operand, set in both normalized forms and always the left side after
        /// swapping.
        /// </summary>
        private protected IndexedPropertyExpression Property1 { get; private set; }

        /// <summary>
        /// The right-hand property, set only when two properties are compared.
        /// </summary>
        private protected IndexedPropertyExpression Property2 { get; private set; }

        /// <summary>
        /// Returns a converted literal only when the two type codes differ and both byte values are
        /// at most 9; otherwise the literal comes back unchanged, and a mismatch is left for the
        /// caller to reject. Convert.ChangeType throws when the value cannot be represented, such
        /// as 300 converted to byte.
        /// </summary>
        private LiteralExpression ConvertLiteralToMakeTypeCodesMatch(IndexedPropertyExpression propertyExpression, LiteralExpression literalExpression)
        {
            if (propertyExpression.TypeCode != literalExpression.TypeCode &&
                (byte)propertyExpression.TypeCode <= 9 &&
                (byte)literalExpression.TypeCode <= 9)
            {
                return LiteralExpression.ConvertToType(propertyExpression.PropertyType, literalExpression);
            }

            return literalExpression;
        }

        /// <summary>
        /// Accepts only a literal whose value coerces to the integer zero; a non-numeric value
        /// throws with the integer message, and any other number throws the zero message.
        /// </summary>
        private void VerifyCompareToLiteral(QueryExpression expr)
        {
            if (CoerceToInteger(expr as LiteralExpression, "Expected integer value in Compare or CompareTo expression") != 0)
            {
                throw new System.NotSupportedException("Expected the literal value zero in Compare or CompareTo expressions.");
            }
        }
        /// <summary>
        /// Pulls an int out of the listed numeric index value types; wider and floating types are
        /// cast, and floating casts truncate toward zero, so 0.9 yields 0. Any other value type
        /// throws with the caller's message.
        /// </summary>
        private static int CoerceToInteger(LiteralExpression literal, string errorMessage)
        {
            switch (literal.Value)
            {
                case TypeSystem.DecimalIndexValue decimalVal:
                    return (int)decimalVal.Value;
                case TypeSystem.DoubleIndexValue doubleVal:
                    return (int)doubleVal.Value;
                case TypeSystem.Int16IndexValue int16Val:
                    return int16Val.Value;
                case TypeSystem.Int32IndexValue int32Val:
                    return int32Val.Value;
                case TypeSystem.Int64IndexValue int64Val:
                    return (int)int64Val.Value;
                case TypeSystem.SByteIndexValue sbyteVal:
                    return sbyteVal.Value;
                case TypeSystem.SingleIndexValue floatVal:
                    return (int)floatVal.Value;
                case TypeSystem.UInt16IndexValue uInt16Val:
                    return uInt16Val.Value;
                case TypeSystem.UInt32IndexValue uInt32Val:
                    return (int)uInt32Val.Value;
                case TypeSystem.UInt64IndexValue uInt64Val:
                    return (int)uInt64Val.Value;
                default:
                    throw new System.NotSupportedException(errorMessage);
            }
        }
        /// <summary>
        /// Writes the Compare opcode, one packed byte of operand kind and operator, then two 16-bit
        /// slots: the property slot and either the second property slot or the literal's slot, six
        /// bytes in all.
        /// </summary>
        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.Compare);
            queryRepresentation.Emit(ComparisonOperator, ComparisonOperands);

            switch (ComparisonOperands)
            {
                case Comparands.PropertySpecWithQuerySpec:
                    queryRepresentation.Emit(Property1.PropertySlot);
                    // The literal value goes into the shared collection, and only its returned
                    // slot is written into the bytecode.
                    int literalSlot = indexCollection.Add(Literal.Value);
                    queryRepresentation.Emit(literalSlot);
                    break;
                case Comparands.PropertySpecWithPropertySpec:
                    queryRepresentation.Emit(Property1.PropertySlot);
                    queryRepresentation.Emit(Property2.PropertySlot);
                    break;
                default:
                    throw new System.NotSupportedException($"{nameof(ComparisonOperands)} of type {ComparisonOperands} are not supported.");
            }
        }

        /// <summary>
        /// Mirrors an operator for swapped operands, so a &lt; b holds exactly when b &gt; a; Equal
        /// and NotEqual are symmetric, and unknown operators pass through unchanged.
        /// </summary>
        private static ComparisonOperator ReverseOp(ComparisonOperator op)
        {
            switch (op)
            {
                case ComparisonOperator.Equal:
                    return ComparisonOperator.Equal;
                case ComparisonOperator.NotEqual:
                    return ComparisonOperator.NotEqual;
                case ComparisonOperator.LessThan:
                    return ComparisonOperator.GreaterThan;
                case ComparisonOperator.LessOrEqual:
                    return ComparisonOperator.GreaterOrEqual;
                case ComparisonOperator.GreaterOrEqual:
                    return ComparisonOperator.LessOrEqual;
                case ComparisonOperator.GreaterThan:
                    return ComparisonOperator.LessThan;
                default:
                    return op;
            }
        }

        /// <summary>
        /// Prints the operands around the symbol from GetSymbol, which already supplies the spaces;
        /// other kinds, which construction does not leave behind, print the fixed label.
        /// </summary>
        public override string ToString()
        {
            switch (this.ComparisonOperands)
            {
                case Comparands.PropertySpecWithQuerySpec:
                    return $"{Property1}{GetSymbol(ComparisonOperator)}{Literal}";
                case Comparands.PropertySpecWithPropertySpec:
                    return $"{Property1}{GetSymbol(ComparisonOperator)}{Property2}";
                default:
                    return "CompareValues";
            }
        }

        /// <summary>
        /// Operators without a dedicated symbol print as their enum name, padded the same way.
        /// </summary>
        private static string GetSymbol(ComparisonOperator op)
        {
            switch (op)
            {
                case ComparisonOperator.Equal:
                    return " = ";
                case ComparisonOperator.NotEqual:
                    return " != ";
                case ComparisonOperator.LessThan:
                    return " < ";
                case ComparisonOperator.LessOrEqual:
                    return " <= ";
                case ComparisonOperator.GreaterOrEqual:
                    return " >= ";
                case ComparisonOperator.GreaterThan:
                    return " > ";
                default:
                    return " " + op.ToString() + " ";
            }
        }
    }
}
