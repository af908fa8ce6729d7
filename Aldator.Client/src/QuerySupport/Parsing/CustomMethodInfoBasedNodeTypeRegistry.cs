/*
 * Builds a re-linq MethodInfoBasedNodeTypeRegistry that maps the supported methods of four custom
 * expression node types to those node types, so the parser can turn those calls into their own
 * nodes.
 */
using Remotion.Linq.Parsing.Structure.NodeTypeProviders;
using Aldator.Client.QuerySupport.Parsing.ExpressionNodes;

namespace Aldator.Client.QuerySupport.Parsing
{
    class CustomMethodInfoBasedNodeTypeRegistry
    {
        /// <summary>
        /// Nothing here scans an assembly. The registrations are the fixed list below, so a new
        /// custom node type only takes effect once it is added here by hand.
        /// </summary>
        public static MethodInfoBasedNodeTypeRegistry CreateFromAssembly()
        {
            var result = new MethodInfoBasedNodeTypeRegistry();

            result.Register(WithAnyTagExpressionNode.GetSupportedMethods(), typeof(WithAnyTagExpressionNode));
            result.Register(WithAllTagsExpressionNode.GetSupportedMethods(), typeof(WithAllTagsExpressionNode));
            result.Register(WithTagsExpressionNode.GetSupportedMethods(), typeof(WithTagsExpressionNode));
            result.Register(SelectKeysExpressionNode.GetSupportedMethods(), typeof(SelectKeysExpressionNode));

            return result;
        }

    }
}
