/*
 * Query node with the same five-byte layout as the all-tags node but using the HasAnyTag opcode.
 * It writes the property slot, then the slot returned when the tag value is added to the shared
 * value collection. The formatter reads these back as PropIndex and TagsIndex.
 */
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class HasAnyTagsExpression : QueryExpression
    {
        public int PropertySlot { get; private set; }

        public TypedIndexValue TypedIndexValue { get; private set; }

        public HasAnyTagsExpression(int propertySlot, TypedIndexValue indexValue)
        {
            this.PropertySlot = propertySlot;
            this.TypedIndexValue = indexValue;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.HasAnyTag);
            queryRepresentation.Emit(PropertySlot);
            queryRepresentation.Emit(indexCollection.Add(TypedIndexValue));
        }
    }
}
