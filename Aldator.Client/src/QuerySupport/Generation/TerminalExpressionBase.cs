using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal abstract class TerminalExpressionBase : QueryExpression
    {
        protected internal abstract BlobValueTypeCode TypeCode
        {
            get;
        }

        protected internal override bool IsTerminalValue { get; } = true;
    }
}
