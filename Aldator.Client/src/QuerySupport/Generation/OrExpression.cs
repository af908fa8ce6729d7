/*
 * Query node joining two sub-expressions with a logical OR; its bytecode is the Or opcode followed
 * by the left and right subtrees in prefix order. In the match-all hash pass it keeps the base
 * behaviour and stays whole; only the match-any pass is overridden.
 */
using Aldator.Client.QuerySupport.Compiler;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class OrExpression : QueryExpression
    {
        internal QueryExpression LeftValue { get; private set; }
        internal QueryExpression RightValue { get; private set; }

        internal OrExpression(QueryExpression leftValue, QueryExpression rightValue)
        {
            this.LeftValue = leftValue;
            this.RightValue = rightValue;
        }


        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.Or);
            LeftValue.GenerateExpression(queryRepresentation, indexCollection);
            RightValue.GenerateExpression(queryRepresentation, indexCollection);
        }

        /// <summary>
        /// Right is tried only when left returns null. If both are absorbed, null is returned and
        /// their hash entries are kept; otherwise everything written since the checkpoint is
        /// discarded and the OR stays whole.
        /// </summary>
        internal override QueryExpression? PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            var checkpoint = hashRepresentation.CreateCheckpoint();

            if ((LeftValue.PromoteHashMatchAnyCompares(hashRepresentation, indexCollection) == null) &&
                (RightValue.PromoteHashMatchAnyCompares(hashRepresentation, indexCollection) == null))
            {
                return null;
            }
            hashRepresentation.Revert(checkpoint);
            return this;
        }

        public override string ToString() => "(" + LeftValue?.ToString() + " OR " + RightValue?.ToString() + ")";
    }
}
