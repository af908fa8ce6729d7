/*
 * Equality node comparing a property held in a hash table with a literal, so the test can be moved
 * into the hash filter stage. IsHashable decides from the two operands whether that form applies,
 * and the constructor reuses the base comparison with Equal while demanding a property and a
 * literal. During either promotion pass, the node writes the hashtable number, the property slot
 * and the literal's slot into the hash representation. It still returns itself, so the same test
 * is also emitted as ordinary bytecode.
 */
using System;
using Aldator.Client.QuerySupport.Compiler;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class HashableCompareValuesExpression : CompareValuesExpression
    {
        /// <summary>
        /// True only for one hashed property and one literal in either order: two literals give
        /// just LiteralValueFound, and a non-hashed property contributes nothing, so both fail the
        /// exact match.
        /// </summary>
        public static bool IsHashable(QueryExpression left, QueryExpression right)
        {
            var hashVals = (GetOperandSpecifics(left) | GetOperandSpecifics(right));

            return (hashVals == (OperandCombo.HashedPropertyFound | OperandCombo.LiteralValueFound));
        }

        [Flags]
        private enum OperandCombo
        {
            HashedPropertyFound = 0x01,
            LiteralValueFound = 0x02
        }

        private static OperandCombo GetOperandSpecifics(QueryExpression operand)
        {
            var result = (OperandCombo)0;

            switch (operand)
            {
                case IndexedPropertyExpression ipExpr:
                    if (ipExpr.IsHashable)
                    {
                        result = OperandCombo.HashedPropertyFound;
                    }
                    break;
                case LiteralExpression lit:
                    result = OperandCombo.LiteralValueFound;
                    break;
                default:
                    break;
            }

            return result;
        }


        public HashableCompareValuesExpression(QueryExpression left, QueryExpression right) : base(left, right, ComparisonOperator.Equal)
        {
            // Also rejects two hashed properties, which the base accepts as a
            // property-against-property compare.
            if (Property1 is null || Literal is null)
            {
                throw new System.NotSupportedException($"Attempted to form a HashableCompareExpression with values of type {left.GetType().Name} and {right.GetType().Name}");
            }
        }

        internal override QueryExpression? PromoteHashMatchAllCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
            => EmitAsHashQuery(hashRepresentation, indexCollection);

        internal override QueryExpression? PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
            => EmitAsHashQuery(hashRepresentation, indexCollection);

        private QueryExpression? EmitAsHashQuery(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            hashRepresentation.Emit(Property1.HashtableNumber);
            hashRepresentation.Emit(Property1.PropertySlot);
            hashRepresentation.Emit(indexCollection.Add(Literal.Value));
            return this;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
            => base.GenerateExpression(queryRepresentation, indexCollection);
    }
}
