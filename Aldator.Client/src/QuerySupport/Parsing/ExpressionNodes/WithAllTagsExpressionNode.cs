using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq.Clauses;
using Remotion.Linq.Parsing.Structure.IntermediateModel;

namespace Aldator.Client.QuerySupport.Parsing.ExpressionNodes
{
    /// <summary>
    /// A <see cref="ResultOperatorExpressionNodeBase"/> handling the WithAllTags method call.
    /// </summary>
    internal class WithAllTagsExpressionNode : ResultOperatorExpressionNodeBase
    {

        public static IEnumerable<MethodInfo> GetSupportedMethods()
        {
            return typeof(QueryableExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "WithAllTags")
                .Select(m => new { m, parameters = m.GetParameters() })
                .Where(c => c.parameters.Length == 2)
                .Select(c => c.m);
        }

        public WithAllTagsExpressionNode(MethodCallExpressionParseInfo parseInfo, Expression tags)
           : base(parseInfo, null, null)
        {
            this.Tags = tags;
        }

        public Expression Tags
        {
            get;
        }
        protected override ResultOperatorBase CreateResultOperator(ClauseGenerationContext clauseGenerationContext)
        {
            return new ResultOperators.WithAllTagsResultOperator(Tags);
        }

        public override Expression Resolve(ParameterExpression inputParameter, Expression expressionToBeResolved, ClauseGenerationContext clauseGenerationContext)
        {
            return Source.Resolve(inputParameter, expressionToBeResolved, clauseGenerationContext);
        }

    }
}
