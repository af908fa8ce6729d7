/*
 * Builds a re-linq QueryParser whose node type provider is the default one plus the custom
 * registry. Custom query methods are parsed as their own node types, while standard LINQ
 * operators, transformers and processing keep their defaults.
 */
using Remotion.Linq.Parsing.ExpressionVisitors.Transformation;
using Remotion.Linq.Parsing.Structure;
using Remotion.Linq.Parsing.Structure.NodeTypeProviders;

namespace Aldator.Client.QuerySupport.Parsing
{
    static class QueryParserInitializer
    {
        public static QueryParser CreateQueryParser()
        {
            var nodeTypeProvider = ExpressionTreeParser.CreateDefaultNodeTypeProvider();
            
            // The default provider is a composite, so appending the custom registry to its inner
            // providers adds the custom methods without replacing the standard operator handling.
            nodeTypeProvider.InnerProviders.Add(CustomMethodInfoBasedNodeTypeRegistry.CreateFromAssembly());

            var transformerRegistry = ExpressionTransformerRegistry.CreateDefault();

            var processor = ExpressionTreeParser.CreateDefaultProcessor(transformerRegistry);

            var expressionTreeParser = new ExpressionTreeParser(nodeTypeProvider, processor);

            return new QueryParser(expressionTreeParser);
        }
    }
}
