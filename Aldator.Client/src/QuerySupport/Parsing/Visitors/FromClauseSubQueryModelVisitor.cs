/*
 * Walks a sub-query that forms the main FROM source of a query and records its tag and type
 * filters on the shared QueryContext. Nested sub-queries in the FROM clause are visited
 * recursively with this same visitor, so their filters are added to the same TranslatorResult.
 * Result operators are dispatched by their runtime type through a static registry. An operator
 * type with no handler throws. This is stricter than QueryModelVisitor, which skips unknown
 * operators, and unlike it this visitor leaves the translated operators in the model.
 */
using System;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ResultOperators;
using Aldator.Client.QuerySupport.Generation;
using Aldator.Client.QuerySupport.Parsing.ResultOperators;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Parsing.Visitors
{
    internal class FromClauseSubQueryModelVisitor : QueryModelVisitorBase
    {
        public FromClauseSubQueryModelVisitor(QueryContext queryContext)
        {
            QueryContext = queryContext;
        }

        public QueryContext QueryContext { get; }

        private static ResultOperatorRegistry<FromClauseSubQueryModelVisitor> _resultOperatorRegistry = new ResultOperatorRegistry<FromClauseSubQueryModelVisitor>();

        public override void VisitMainFromClause(MainFromClause fromClause, QueryModel queryModel)
        {
            base.VisitMainFromClause(fromClause, queryModel);
            // Recursion happens only when the source is a SubQueryExpression with a query model. A
            // constant source, such as a queryable root or a collection, ends the descent.
            if (fromClause.FromExpression.NodeType != ExpressionType.Constant &&
                (fromClause.FromExpression as SubQueryExpression)?.QueryModel is {} subQueryModel)
            {
                // The nested model's result operators are handled here, while the outer FROM
                // clause is being visited, so they are recorded before the outer model's own
                // result operators.
                this.VisitQueryModel(subQueryModel);
            }
        }

        public override void VisitResultOperator(ResultOperatorBase resultOperator, QueryModel queryModel,
            int index)
        {
            base.VisitResultOperator(resultOperator, queryModel, index);
            if (!_resultOperatorRegistry.TryGetValue(resultOperator.GetType(), out var handler))
            {
                // Any result operator that cannot become a tag filter or a type filter is rejected
                // rather than silently dropped.
                throw new NotSupportedException($"Unsupported operator: {resultOperator}");
            }

            handler(this, resultOperator, queryModel, index);
        }

        private void HandleWithAnyTagsResultOperator(WithAnyTagResultOperator op, QueryModel queryModel, int index)
        {
            QueryExpression queryExpression = new HasAnyTagsExpression(
                QueryContext.TagsPropertySlot, QueryContext.GetTagsBitmap(op.Tags)
            );
            QueryContext.TranslatorResult.AddQueryExpressionTerm(queryExpression);
        }

        private void HandleWithAllTagsResultOperator(WithAllTagsResultOperator op, QueryModel queryModel, int index)
        {
            QueryExpression queryExpression = new HasAllTagsExpression(
                QueryContext.TagsPropertySlot, QueryContext.GetTagsBitmap(op.Tags)
            );
            QueryContext.TranslatorResult.AddQueryExpressionTerm(queryExpression);
        }

        private void HandleWithTagsResultOperator(WithTagsResultOperator op, QueryModel queryModel, int index)
        {
            // Set and not-set tags go into a single call, which returns a pair; its two bitmaps
            // are passed to HasTagsExpression in the same order.
            var positiveAndNegativeBitmaps = QueryContext.GetTagsBitmap(op.TagsSet, op.TagsNotSet);
            QueryExpression queryExpression = new HasTagsExpression(
                QueryContext.TagsPropertySlot, positiveAndNegativeBitmaps.Item1, positiveAndNegativeBitmaps.Item2
            );
            QueryContext.TranslatorResult.AddQueryExpressionTerm(queryExpression);
        }

        private void HandleOfTypeResultOperator(OfTypeResultOperator op, QueryModel queryModel, int index)
        {
            // When OfType names the element type the query already filters on, it narrows nothing,
            // so no extra type signature filter is added.
            if (op.SearchedItemType == QueryContext.TranslatorResult.FilteredElementType)
            {
                return;
            }
            // The indexed-properties manager is updated for the new type before the type signature
            // filter is added.
            QueryContext.UpdateIndexedPropertiesManager(op.SearchedItemType);
            QueryContext.AddTypeSignatureFilter(op.SearchedItemType);
        }

    }
}
