/*
 * Turns a re-linq QueryModel into the TranslatorResult held by the QueryContext. Where predicates
 * and tag operators become query expression terms, and a FROM sub-query is delegated to
 * FromClauseSubQueryModelVisitor with the same context. Count, LongCount, key selection and OfType
 * set flags or type filters on the result. Orderings and the select projection are not sent as
 * terms. They are chained into one lambda over IEnumerable of the source element type, which runs
 * on the returned elements. Additional FROM clauses and joins throw. Result operators with no
 * registered handler are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ExpressionVisitors;
using Remotion.Linq.Clauses.ResultOperators;
using Aldator.Client.QuerySupport.Generation;
using Aldator.Client.QuerySupport.Parsing.ResultOperators;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Parsing.Visitors
{
    /// <summary>
    /// QueryModelVisitor - Translates the AST (as represented by the QueryModel type) into Aldator's internal repr.
    /// </summary>
    internal class QueryModelVisitor : QueryModelVisitorBase
    {
        /// <summary>
        /// The visitor only mutates queryContext, so the returned value is the context's own
        /// TranslatorResult instance.
        /// </summary>
        public static TranslatorResult TranslateQuery(QueryModel queryModel,  QueryContext queryContext)
        {
            new QueryModelVisitor(queryContext).VisitQueryModel(queryModel);
            return queryContext.TranslatorResult;
        }

        private QueryContext QueryContext { get; }
        private QueryModelVisitor(QueryContext queryContext)
        {
            QueryContext = queryContext;
        }

        private static ResultOperatorRegistry<QueryModelVisitor> _resultOperatorRegistry =
            new ResultOperatorRegistry<QueryModelVisitor>();

        public override void VisitMainFromClause(MainFromClause fromClause, QueryModel queryModel)
        {
            base.VisitMainFromClause(fromClause, queryModel);
            if (fromClause.FromExpression.NodeType != ExpressionType.Constant &&
                (fromClause.FromExpression as SubQueryExpression)?.QueryModel is {} subQueryModel)
            {
                // A fresh sub-query visitor shares this QueryContext, so the tag and type filters
                // it records end up in the same TranslatorResult.
                new FromClauseSubQueryModelVisitor(QueryContext).VisitQueryModel(subQueryModel);
            }
        }

        public override void VisitAdditionalFromClause(AdditionalFromClause fromClause, QueryModel queryModel, int index)
        {
            throw new NotSupportedException("Only a single FROM clause is supported");
        }

        public override void VisitJoinClause(JoinClause joinClause, QueryModel queryModel, int index)
        {
            throw new NotSupportedException("JOIN clauses are not supported");
        }

        public override void VisitWhereClause(WhereClause whereClause, QueryModel queryModel, int index)
        {
            base.VisitWhereClause(whereClause, queryModel, index);
            // Each where clause overwrites WhereClauseExpression, while every predicate is added
            // as a separate term. With two where clauses, both terms are kept but only the last
            // raw predicate is stored.
            QueryContext.TranslatorResult.WhereClauseExpression = whereClause.Predicate;
            var predicateExpression = PredicateVisitor.TranslatePredicateExpression(QueryContext, whereClause.Predicate);
            QueryContext.TranslatorResult.AddQueryExpressionTerm(predicateExpression);
        }

        public override void VisitOrdering(Ordering ordering, QueryModel queryModel, OrderByClause orderByClause, int index)
        {
            base.VisitOrdering(ordering, queryModel, orderByClause, index);
            // Perform a sort based on the functional equivalents of OrderBy/OrderByDescending

            var sourceElementType = queryModel.MainFromClause.ItemType;
            var targetElementType = ordering.Expression.Type;
            // The new parameter stands in for the main FROM item, so an ordering such as p.Age can
            // be rebuilt as the lambda p => p.Age.
            var newLambdaParameter = Expression.Parameter(queryModel.MainFromClause.ItemType, queryModel.MainFromClause.ItemName);
            var querySourceMapping = new QuerySourceMapping();
            querySourceMapping.AddMapping(queryModel.MainFromClause, newLambdaParameter);

            // Passing true makes the replacement throw if the expression refers to any query
            // source other than the main FROM clause.
            var replacedOrderingExpression = ReferenceReplacingExpressionVisitor.ReplaceClauseReferences(ordering.Expression, querySourceMapping, true);
            // Index 0 starts a sort and later indexes refine it. For "orderby p.A, p.B
            // descending", index 0 picks OrderBy for A and index 1 picks ThenByDescending for B.
            var methodInfo = index > 0
                ? (ordering.OrderingDirection == OrderingDirection.Asc ? ThenBy_1 : ThenByDescending_1).MakeGenericMethod(sourceElementType, targetElementType)
                : ordering.OrderingDirection == OrderingDirection.Asc ? OrderBy_1.MakeGenericMethod(sourceElementType, targetElementType) : OrderByDescending_1.MakeGenericMethod(sourceElementType, targetElementType);
            ApplyMethodAsPostQueryTransform(methodInfo, sourceElementType, Expression.Lambda(replacedOrderingExpression, newLambdaParameter));
        }

        public override void VisitSelectClause(SelectClause selectClause, QueryModel queryModel)
        {
            base.VisitSelectClause(selectClause, queryModel);
            // Change the target element type to the selected element type
            var sourceElementType = queryModel.MainFromClause.ItemType;
            var targetElementType = selectClause.Selector.Type;
            var newLambdaParameter = Expression.Parameter(queryModel.MainFromClause.ItemType, queryModel.MainFromClause.ItemName);
            var querySourceMapping = new QuerySourceMapping();
            querySourceMapping.AddMapping(queryModel.MainFromClause, newLambdaParameter);

            var replacedSelectClauseExpression = ReferenceReplacingExpressionVisitor.ReplaceClauseReferences(selectClause.Selector, querySourceMapping, true);

            // In re-linq, VisitQueryModel visits body clauses before the select clause, so the
            // Select call wraps any ordering calls already chained.
            ApplyMethodAsPostQueryTransform(Select_1.MakeGenericMethod(sourceElementType, targetElementType), sourceElementType, Expression.Lambda(replacedSelectClauseExpression, newLambdaParameter));
        }


        public override void VisitResultOperator(ResultOperatorBase resultOperator, QueryModel queryModel, int index)
        {
            base.VisitResultOperator(resultOperator, queryModel, index);
            if (!_resultOperatorRegistry.TryGetValue(resultOperator.GetType(), out var handler))
            {
                // Unregistered operators are left as they are instead of throwing.
                return;
            }

            handler(this, resultOperator, queryModel, index);
        }

        private void HandleWithAnyTagsResultOperator(WithAnyTagResultOperator op, QueryModel queryModel, int index)
        {
            QueryExpression queryExpression = new HasAnyTagsExpression(
                QueryContext.TagsPropertySlot, QueryContext.GetTagsBitmap(op.Tags)
            );
            QueryContext.TranslatorResult.AddQueryExpressionTerm(queryExpression);
            // Removes the operator once it has been turned into a query term, so it no longer
            // appears in the model's result operators.
            queryModel.ResultOperators.Remove(op);
        }

        private void HandleWithAllTagsResultOperator(WithAllTagsResultOperator op, QueryModel queryModel, int index)
        {
            QueryExpression queryExpression = new HasAllTagsExpression(
                QueryContext.TagsPropertySlot, QueryContext.GetTagsBitmap(op.Tags)
            );
            QueryContext.TranslatorResult.AddQueryExpressionTerm(queryExpression);
            queryModel.ResultOperators.Remove(op);
        }

        private void HandleWithTagsResultOperator(WithTagsResultOperator op, QueryModel queryModel, int index)
        {
            var positiveAndNegativeBitmaps = QueryContext.GetTagsBitmap(op.TagsSet, op.TagsNotSet);
            QueryExpression queryExpression = new HasTagsExpression(
                QueryContext.TagsPropertySlot, positiveAndNegativeBitmaps.Item1, positiveAndNegativeBitmaps.Item2
            );
            QueryContext.TranslatorResult.AddQueryExpressionTerm(queryExpression);
            queryModel.ResultOperators.Remove(op);
        }

        private void HandleCountResultOperator(CountResultOperator op, QueryModel queryModel, int index)
        {
            // Only a Count in first position marks the query as a count. In Take(5).Count(), Count
            // has index 1 and IsCount stays unset.
            if (index > 0)
            {
                return;
            }
            QueryContext.TranslatorResult.IsCount = true;
        }

        private void HandleLongCountResultOperator(LongCountResultOperator op, QueryModel queryModel, int index)
        {
            if (index > 0)
            {
                return;
            }
            QueryContext.TranslatorResult.IsCount = true;
        }

        private void HandleKeysResultOperator(SelectKeysResultOperator op, QueryModel queryModel, int index)
        {
            // Set regardless of position among the result operators.
            QueryContext.TranslatorResult.IsKeys = true;
        }

        private void HandleOfTypeResultOperator(OfTypeResultOperator op, QueryModel queryModel, int index)
        {
            // Unlike the sub-query visitor, this adds the type filter even when the type equals
            // the filtered element type.
            QueryContext.UpdateIndexedPropertiesManager(op.SearchedItemType);
            QueryContext.AddTypeSignatureFilter(op.SearchedItemType);
        }

        // Static queries for MethodInfo

        private static readonly MethodInfo OrderBy_1 =
            GetMethod((IEnumerable<int> e) => e.OrderBy(i => i));

        /// <summary>
        /// Each MethodInfo comes from a sample lambda over int. GetMethod strips it to its generic
        /// definition so MakeGenericMethod can later close it over the real types.
        /// </summary>
        private static readonly MethodInfo OrderByDescending_1 =
            GetMethod((IEnumerable<int> e) => e.OrderByDescending(i => i));

        /// <summary>
        /// The outermost call in the body is ThenBy, so that is the method captured, not the inner
        /// OrderBy.
        /// </summary>
        private static readonly MethodInfo ThenBy_1 =
            GetMethod((IEnumerable<int> e) => e.OrderBy(i => i).ThenBy(i => i));

        private static readonly MethodInfo ThenByDescending_1 =
            GetMethod((IEnumerable<int> e) => e.OrderBy(i => i).ThenByDescending(i => i));

        private static readonly MethodInfo Select_1 =
            GetMethod((IEnumerable<int> e) => e.Select(i => i));

        private static MethodInfo GetMethod<T>(Expression<Func<IEnumerable<T>, IEnumerable<T>>> func)
        {
            // Takes the outermost method call of the lambda body and returns its open generic
            // definition.
            return ((MethodCallExpression) func.Body).Method.GetGenericMethodDefinition();
        }

        /// <summary>
        /// Builds or extends one lambda over a stored IEnumerable parameter. Each call wraps the
        /// previous body in the new method call, so the methods run in the order they were applied.
        /// </summary>
        private void ApplyMethodAsPostQueryTransform(MethodInfo method, Type sourceElementType, Expression bodyClauseExpression)
        {
            if (QueryContext.TranslatorResult.PostQueryTransformsExpression == null)
            {
                // The first transform creates the lambda's only parameter; it is stored so that
                // later calls reuse it.
                var parameterExpression =
                    Expression.Parameter(typeof(IEnumerable<>).MakeGenericType(sourceElementType), "sourceEnumerable");
                var lambdaExpression = Expression.Lambda(Expression.Call(method, parameterExpression, bodyClauseExpression), parameterExpression);
                QueryContext.TranslatorResult.PostQueryTransformsExpression = lambdaExpression;
                QueryContext.TranslatorResult.PostQueryTransformsParameter = parameterExpression;
            }
            else
            {
                var currentExpression = QueryContext.TranslatorResult.PostQueryTransformsExpression;
                // The lambda's delegate type is Func<IEnumerable<S>, R>, so generic argument 1 is
                // R, the type the previous chain returns.
                var previousTargetType = currentExpression.Type.GetGenericArguments()[1];

                var newSourceType = method.GetParameters()[0].ParameterType;
                var methodSource = ((LambdaExpression)currentExpression).Body;
                if (newSourceType != previousTargetType)
                {
                    // For example, OrderBy returns IOrderedEnumerable<S> while Select takes
                    // IEnumerable<S>, so a conversion is inserted. ThenBy after OrderBy needs
                    // none.
                    methodSource = Expression.Convert(methodSource, newSourceType);
                }
                // Reuses the stored parameter so the rebuilt body keeps referring to the same
                // parameter.
                var lambdaExpression = Expression.Lambda(Expression.Call(method, methodSource, bodyClauseExpression), QueryContext.TranslatorResult.PostQueryTransformsParameter);
                QueryContext.TranslatorResult.PostQueryTransformsExpression = lambdaExpression;
            }
        }
    }
}
