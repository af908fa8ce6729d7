using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq.Clauses;
using Remotion.Linq.Parsing.Structure.IntermediateModel;

namespace Aldator.Client.QuerySupport.Parsing.ExpressionNodes
{
    /// <summary>
    /// A <see cref="ResultOperatorExpressionNodeBase"/> handling the SelectKeys method call.
    /// </summary>
    internal class SelectKeysExpressionNode : ResultOperatorExpressionNodeBase
    {

        public static IEnumerable<MethodInfo> GetSupportedMethods()
        {
            return typeof(QueryableExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "SelectKeys")
                .Select(m => new { m, parameters = m.GetParameters() })
                .Where(c => c.parameters.Length == 2)
                .Select(c => c.m);
        }

        public SelectKeysExpressionNode(MethodCallExpressionParseInfo parseInfo, Expression cacheExpression)
           : base(parseInfo, null, null)
        {
            var cacheValue = ((ConstantExpression)cacheExpression).Value;
            KeyType = cacheValue.GetType().GetGenericArguments()[0];
        }

        public Type KeyType
        {
            get;
        }

        protected override ResultOperatorBase CreateResultOperator(ClauseGenerationContext clauseGenerationContext)
        {
            return new ResultOperators.SelectKeysResultOperator(KeyType);
        }

        public override Expression Resolve(ParameterExpression inputParameter, Expression expressionToBeResolved, ClauseGenerationContext clauseGenerationContext)
        {
            return Source.Resolve(inputParameter, expressionToBeResolved, clauseGenerationContext);
        }
    }
}
