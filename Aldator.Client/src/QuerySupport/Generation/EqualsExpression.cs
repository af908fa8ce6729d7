namespace Aldator.Client.QuerySupport.Generation
{
    internal class EqualsExpression : QueryExpression
    {
        internal QueryExpression LeftValue { get; private set; }
        internal QueryExpression RightValue { get; private set; }

        internal EqualsExpression(QueryExpression leftValue, QueryExpression rightValue)
        {
            LeftValue = leftValue;
            RightValue = rightValue;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.Equals);
            LeftValue.GenerateExpression(queryRepresentation, indexCollection);
            RightValue.GenerateExpression(queryRepresentation, indexCollection);
            return;
        }

        public override string ToString()
        {
            return "(" + LeftValue?.ToString() + " ExprEquals " + RightValue?.ToString() + ")";
        }
    }
}
