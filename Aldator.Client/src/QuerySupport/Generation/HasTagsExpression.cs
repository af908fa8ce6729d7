/*
 * Query node for a masked tag test, written as the HasTags opcode, the property slot, then the
 * slots of the mask value and the tag value, seven bytes in all. The mask has to be added and
 * emitted before the tags because the formatter labels the first value slot MaskIndex and the
 * second TagsIndex.
 */
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class HasTagsExpression : QueryExpression
    {
        public int PropertySlot { get; private set; }
        public TypedIndexValue MaskBitsValue { get; private set; }
        public TypedIndexValue TagBitsValue { get; private set; }

        public HasTagsExpression(int propertySlot, TypedIndexValue maskBitsValue, TypedIndexValue tagBitsValue)
        {
            this.PropertySlot = propertySlot;
            this.MaskBitsValue = maskBitsValue;
            this.TagBitsValue = tagBitsValue;
        }

        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            queryRepresentation.Emit(OpCode.HasTags);
            queryRepresentation.Emit(PropertySlot);
            queryRepresentation.Emit(indexCollection.Add(MaskBitsValue));
            queryRepresentation.Emit(indexCollection.Add(TagBitsValue));
        }
    }
}
