using System;
using System.Collections;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ExpressionVisitors;
using Remotion.Linq.Clauses.ResultOperators;
using Aldator.Client.QuerySupport.Generation;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Parsing.Visitors
{
    /// <summary>
    /// SubQueryModelVisitor is similar to QueryModelVisitor, except it's specialized to create SQL
    /// expressions used in sub-queries (i.e. queries that filter the primary query based on clauses such that
    /// all queried objects must reference a particular set of objects.
    /// <p>
    /// Currently, we support only .Contains subqueries, since these are used in our key index implementation.
    /// </summary>
    internal class ContainsSubQueryModelVisitor : QueryModelVisitorBase
    {
        private QueryExpression _queryExpression = null;
        private ConstantExpression _fromExpression = null;

        internal static QueryExpression GenerateQuery(QueryContext queryContext, QueryModel queryModel)
        {
            var visitor = new ContainsSubQueryModelVisitor(queryContext);
            visitor.VisitQueryModel(queryModel);
            return visitor.GetQueryExpression();
        }

        private QueryContext QueryContext { get; }
        private ContainsSubQueryModelVisitor(QueryContext queryContext)
        {
            QueryContext = queryContext;
        }

        private QueryExpression GetQueryExpression()
        {
            return _queryExpression;
        }

        public override void VisitMainFromClause(MainFromClause fromClause, QueryModel queryModel)
        {
            base.VisitMainFromClause(fromClause, queryModel);
            // Handle the FROM expression, which is a constant (e.g. some collection like an array or list)
            Expression fromExpression = fromClause.FromExpression;
            if (fromExpression.NodeType != ExpressionType.Constant)
            {
                throw new NotSupportedException($"The subquery expression {fromExpression} is not supported: only constant subexpressions are supported/");
            }
            _fromExpression = fromExpression as ConstantExpression;
            object constantValue = _fromExpression.Value;
            if (constantValue is IAldatorQueryProvider)
            {
                throw new NotSupportedException($"The subquery expression {constantValue} is too complex. Recursive query evaluations are not supported.");
            }
        }

        private static ResultOperatorRegistry<ContainsSubQueryModelVisitor> _resultOperatorRegistry = new ResultOperatorRegistry<ContainsSubQueryModelVisitor>();

        public override void VisitResultOperator(ResultOperatorBase resultOperator, QueryModel queryModel,
            int index)
        {
            base.VisitResultOperator(resultOperator, queryModel, index);
            if (!_resultOperatorRegistry.TryGetValue(resultOperator.GetType(), out var handler))
            {
                throw new NotSupportedException($"Unsupported method: {resultOperator}.");
            }

            handler(this, resultOperator, queryModel, index);
        }

        private void HandleContainsResultOperator(ContainsResultOperator op, QueryModel queryModel, int index)
        {
            var predicateExpression = PredicateVisitor.TranslatePredicateExpression(QueryContext, op.Item);
            var indexedPropertyExpressionIsHashable = (predicateExpression as IndexedPropertyExpression)?.IsHashable ?? false;
            Type constantType = TypeHelper.GetElementType(_fromExpression.Type) ??
                                throw new NotSupportedException($"The argument of type {_fromExpression.Type.Name} used in the {op} method call is not supported.");
            var containedValuesEnumerable = _fromExpression .Value as IEnumerable;
            QueryExpression chainedExpression = null;

            foreach (var item in containedValuesEnumerable)
            {
                var literalExpression = new LiteralExpression(constantType, item);
                QueryExpression queryExpression;
                if (indexedPropertyExpressionIsHashable)
                {
                    queryExpression = new HashableCompareValuesExpression(predicateExpression, literalExpression);
                }
                else
                {
                    queryExpression = new CompareValuesExpression(predicateExpression, literalExpression,
                        ComparisonOperator.Equal);
                }

                if (chainedExpression == null)
                {
                    chainedExpression = queryExpression;
                }
                else
                {
                    chainedExpression = new OrExpression(chainedExpression, queryExpression);
                }
            }

            if (chainedExpression == null)
            {
                // This case happens whenever the array or container is empty. In this case, we simply
                // ensure that this operator always returns false. Since this is an operator intended to match
                // primary keys, it should be sufficient to simply check that the primary key is not not equal to itself.
                chainedExpression = new CompareValuesExpression(predicateExpression, predicateExpression,
                    ComparisonOperator.NotEqual);
            }

            _queryExpression = chainedExpression;
        }
    }
}
