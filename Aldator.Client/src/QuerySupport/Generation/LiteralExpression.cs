/*
 * Query operand holding a constant. It keeps the encoded index value used by comparisons and,
 * beside it, the raw value and its declared type, so ConvertToType can rebuild the literal as
 * another type.
 */
using System;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal sealed class LiteralExpression : TerminalExpressionBase
    {
        private TypedIndexValue _typedIndexValue;
        private Type _literalType;
        private object _literalValue;

        /// <summary>
        /// The type comes from T at compile time, not from the value, so a null still carries a
        /// type.
        /// </summary>
        internal static LiteralExpression CreateLiteral<T>(T value)
            => new LiteralExpression(typeof(T), value);

        internal LiteralExpression(Type literalType, object literalValue)
        {
            _typedIndexValue = TypedIndexValue.Create(literalType, literalValue);
            _literalType = literalType;
            _literalValue = literalValue;
        }
        internal LiteralExpression(TypeSignatureIndexValue typedIndexValue)
        {
            _typedIndexValue = typedIndexValue;
            _literalType = typeof(TypeSignature);
            _literalValue = typedIndexValue.Value;
        }

        public TypedIndexValue Value => _typedIndexValue;

        protected internal override BlobValueTypeCode TypeCode => Value.TypeCode;

        /// <summary>
        /// A constant cannot be a predicate on its own; comparison nodes read Value instead.
        /// </summary>
        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            throw new System.NotSupportedException();
        }

        public override string ToString()
        {
            return "[" + Value.ToString() + "]";
        }

        /// <summary>
        /// Builds a new literal from the raw value and leaves the original unchanged.
        /// </summary>
        internal static LiteralExpression ConvertToType(Type newType, LiteralExpression exprToConvert)
        {
            var val = Convert.ChangeType(exprToConvert._literalValue, newType);

            return new LiteralExpression(newType, val);
        }
    }
}
