/*
 * Base for nullable struct index values: always nullable, and null exactly when the wrapped value
 * is absent.
 */
namespace Aldator.Client.QuerySupport.TypeSystem
{
    internal abstract class NullableIndexValue<T> : TypedIndexValue<T?>
    where T : struct
    {
        public NullableIndexValue(T? value) : base(value)
        {
        }

        public override bool IsNullable => true;

        public override bool IsNull => !Value.HasValue;
    }
}
