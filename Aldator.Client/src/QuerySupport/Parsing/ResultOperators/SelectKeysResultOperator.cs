using System;
using System.Reflection;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Parsing.ResultOperators
{
    /// <summary>
    /// An operator used to extract the collection of object keys returned by a CollectionQuery. This operator does
    /// not perform any transformation of its own, and simply acts as a marker for the custom visitors that are executed
    /// for the remotion query visitor.
    /// </summary>
    internal class SelectKeysResultOperator : SequenceFromSequenceResultOperatorBase
    {
        public SelectKeysResultOperator(Type keyType)
        {
            KeyType = keyType;
        }

        public Type KeyType { get; }

        public override ResultOperatorBase Clone(CloneContext cloneContext)
        {
            return new SelectKeysResultOperator(KeyType);
        }

        public override StreamedSequence ExecuteInMemory<T>(StreamedSequence input)
        {
            throw new System.NotSupportedException();
        }

        public override void TransformExpressions(Func<System.Linq.Expressions.Expression, System.Linq.Expressions.Expression> transformation)
        {
        }

        public override string ToString()
        {
            return $"SelectKeys({KeyType.FriendlyName(true, true, true, true)})";
        }

        public override IStreamedDataInfo GetOutputDataInfo(IStreamedDataInfo inputInfo)
        {
            if (inputInfo == null)
                throw new ArgumentNullException(nameof(inputInfo));
            var streamedSequenceInfo = (StreamedSequenceInfo) inputInfo;
            var valueType = streamedSequenceInfo.ResultItemType;

            // At this point we transform the StreamedSequenceInfo into a sequence of the key type.
            var keyTransformationMethod = GetType()
                .GetMethod("GetKey", BindingFlags.NonPublic | BindingFlags.Static)
                .MakeGenericMethod(KeyType, valueType);
            var resultSelectorExpression = System.Linq.Expressions.Expression.Call(keyTransformationMethod, streamedSequenceInfo.ItemExpression);
            return new StreamedSequenceInfo(typeof(System.Collections.Generic.IEnumerable<>).MakeGenericType(KeyType), resultSelectorExpression);
        }

        private static TKey GetKey<TKey, TValue>(TValue value)
        {
            // This method should throw if the TValue is not a key or indexed value. Don't worry about it,
            // it's never used during runtime with the Collection query provider.
            return default(TKey);
        }
    }
}
