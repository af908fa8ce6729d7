using System;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class CompareArgsHolder : QueryExpression
    {
        public CompareArgsHolder(QueryExpression left, QueryExpression right)
        {
            this.Left = left;
            this.Right = right;
        }

        internal QueryExpression Left
        {
            get;
        }

        internal QueryExpression Right
        {
            get;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            throw new NotImplementedException();
        }
    }
}
