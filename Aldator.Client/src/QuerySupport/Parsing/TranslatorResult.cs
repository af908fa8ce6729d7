using System;
using System.Linq.Expressions;
using Aldator.Client.QuerySupport.Generation;

namespace Aldator.Client.QuerySupport.Parsing
{
    internal class TranslatorResult
    {
        public Expression WhereClauseExpression { get; set; }
        public QueryExpression FilterExpression { get; private set; }
        public Type FilteredElementType { get; set; }
        public Expression PostQueryTransformsExpression { get; set; }
        public ParameterExpression PostQueryTransformsParameter { get; set; }

        public bool IsCount { get; internal set; }
        public bool IsKeys { get; internal set; }

        /// <summary>
        /// Kind of sequence the filtered values form; NotApplicable for key and count queries.
        /// </summary>
        public FilteredEnumerableType EnumerableType { get; set; }

        public enum FilteredEnumerableType
        {
            Values,
            NotApplicable
        }

        public TimeSpan InvokeTimeout { get; set; }
        public object InvokeParam { get; set; }
        public Delegate InvokeEvalMethod { get; set; }
        public Delegate MergeMethod { get; set; }
        public Type InvokeParamType { get; set; } = typeof(object);
        /// <summary>
        /// The filter method to use for the query.
        /// </summary>
        public Delegate InvokeFilterEvalMethod { get; set; }

        /// <summary>
        /// Adds a new query expression term to the filter expression.
        /// </summary>
        /// <param name="queryExpression">The expression to add.</param>
        public void AddQueryExpressionTerm(QueryExpression queryExpression)
        {
            if (FilterExpression == null)
            {
                FilterExpression = queryExpression;
            }
            else
            {
                FilterExpression = new AndExpression(FilterExpression, queryExpression);
            }
        }
    }
}
