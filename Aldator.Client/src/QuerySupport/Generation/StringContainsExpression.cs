/*
 * Generates the query representation of a string Contains test between a host string and a
 * searched-for string, where each side is an indexed property or a literal. It emits the
 * StringContains opcode, then a case-sensitive operator with a comparand layout telling which
 * operand is a property slot and which a query spec. The two operands follow in host-first order.
 */
using System;
using static System.Linq.Expressions.Expression;

using Aldator.Client.QuerySupport.Parsing;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class StringContainsExpression : QueryExpression
    {
        QueryExpression SearchedForString { get; }

        QueryExpression HostString { get; }

        public StringContainsExpression(QueryExpression hostString, QueryExpression searchedForString)
        {
            this.HostString = hostString;
            this.SearchedForString = searchedForString;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.StringContains);

            // For x.Name.Contains("abc") the host is an indexed property and the searched string a
            // literal, so the first case emits the property slot, then the value returned by
            // indexCollection.Add for "abc".
            switch (HostString, SearchedForString)
            {
                case (IndexedPropertyExpression host, LiteralExpression indexable):
                        queryRepresentation.Emit(ComparisonOperator.CaseSensitive, Comparands.PropertySpecWithQuerySpec);
                        queryRepresentation.Emit(host.PropertySlot);
                        queryRepresentation.Emit(indexCollection.Add(indexable.Value));
                        break;

                case (LiteralExpression host, IndexedPropertyExpression indexable):
                        queryRepresentation.Emit(ComparisonOperator.CaseSensitive, Comparands.QuerySpecWithPropertySpec);
                        queryRepresentation.Emit(indexCollection.Add(host.Value));
                        queryRepresentation.Emit(indexable.PropertySlot);
                        break;

                case (IndexedPropertyExpression host, IndexedPropertyExpression indexable):
                        queryRepresentation.Emit(ComparisonOperator.CaseSensitive, Comparands.PropertySpecWithPropertySpec);
                        queryRepresentation.Emit(host.PropertySlot);
                        queryRepresentation.Emit(indexable.PropertySlot);
                        break;

                // Two literals, or any other expression kind on either side, are not handled and
                // throw with both type names.
                default:
                        throw new NotImplementedException("StringContains: hostString " + HostString.GetType().Name +
                            "; SearchedForString: " + SearchedForString.GetType().Name);
            }
        }
    }
}
