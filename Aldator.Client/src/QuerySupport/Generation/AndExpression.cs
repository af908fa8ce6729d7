using Aldator.Client.QuerySupport.Compiler;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class AndExpression : QueryExpression
    {
        internal QueryExpression LeftValue { get; }
        internal QueryExpression RightValue { get; }

        internal AndExpression(QueryExpression leftValue, QueryExpression rightValue)
        {
            LeftValue = leftValue;
            RightValue = rightValue;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.And);
            LeftValue.GenerateExpression(queryRepresentation, indexCollection);
            RightValue.GenerateExpression(queryRepresentation, indexCollection);
            return;
        }

        internal override QueryExpression PromoteHashMatchAllCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            QueryExpression result1 = LeftValue.PromoteHashMatchAllCompares(hashRepresentation, indexCollection);
            QueryExpression result2 = RightValue.PromoteHashMatchAllCompares(hashRepresentation, indexCollection);

            if (result1 == null)
                return result2;

            if (result2 == null)
                return result1;

            if (result1 == LeftValue && result2 == RightValue)
                return this;

            return new AndExpression(result1, result2);
        }

        internal override QueryExpression PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
        {
            QueryExpression result1 = LeftValue.PromoteHashMatchAnyCompares(hashRepresentation, indexCollection);

            hashRepresentation.Emit(MatchOptions.MatchAny);
            QueryExpression result2 = RightValue.PromoteHashMatchAnyCompares(hashRepresentation, indexCollection);

            if (result1 == null)
                return result2;

            if (result2 == null)
                return result1;

            if (result1 == LeftValue && result2 == RightValue)
                return this;

            return new AndExpression(result1, result2);
        }

        public override string ToString()
        {
            return "(" + LeftValue?.ToString() + " AND " + RightValue?.ToString() + ")";
        }
    }
}
