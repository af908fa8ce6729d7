using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq.Clauses;
using Remotion.Linq.Parsing.Structure.IntermediateModel;

namespace Aldator.Client.QuerySupport.Parsing.ExpressionNodes
{
    /// <summary>
    /// A <see cref="ResultOperatorExpressionNodeBase"/> handling the WithTags method call.
    /// </summary>
    internal class WithTagsExpressionNode: ResultOperatorExpressionNodeBase
    {

        public static IEnumerable<MethodInfo> GetSupportedMethods()
        {
            return typeof(QueryableExtensions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "WithTags")
                .Select(m => new { m, parameters = m.GetParameters() })
                .Where(c => c.parameters.Length == 3)
                .Select(c => c.m);
        }

        public WithTagsExpressionNode(MethodCallExpressionParseInfo parseInfo, ConstantExpression tagsSet, ConstantExpression tagsNotSet)
           : base(parseInfo, null, null)
        {
            this.TagsSet = tagsSet;
            this.TagsNotSet = tagsNotSet;
        }

        public Expression TagsSet
        {
            get;
        }
        public Expression TagsNotSet
        {
            get;
        }
        protected override ResultOperatorBase CreateResultOperator(ClauseGenerationContext clauseGenerationContext)
        {
            return new ResultOperators.WithTagsResultOperator(TagsSet, TagsNotSet);
        }

        public override Expression Resolve(ParameterExpression inputParameter, Expression expressionToBeResolved, ClauseGenerationContext clauseGenerationContext)
        {
            return Source.Resolve(inputParameter, expressionToBeResolved, clauseGenerationContext);
        }

    }
}
