using System;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    internal partial struct ComparableGuidValue
    {
        /// <summary>
        /// Holds the 16 bytes of Guid.ToByteArray.
        /// </summary>
        public ComparableGuidValue(Guid value)
        {
            this = new ComparableGuidValue(value.ToByteArray());
        }

        public static explicit operator Guid(ComparableGuidValue value) => new Guid(value.GetBytes());
    }
}
