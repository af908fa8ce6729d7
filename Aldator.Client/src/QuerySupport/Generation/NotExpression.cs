namespace Aldator.Client.QuerySupport.Generation
{
    internal class NotExpression : QueryExpression
    {
        internal QueryExpression Operand { get; private set; }

        internal NotExpression(QueryExpression operand)
        {
            Operand = operand;
        }
        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.Not);
            Operand.GenerateExpression(queryRepresentation, indexCollection);
            return;
        }

        public override string ToString()
        {
            return "NOT " + Operand?.ToString();
        }
    }
}
