/*
 * Tags an interface, at most once, with one BlobValueTypeCode fixed at construction and exposed
 * read-only through TypeCode.
 */
using System;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [AttributeUsageAttribute(AttributeTargets.Interface, Inherited = true, AllowMultiple = false)]
    internal sealed class IndexValueTypeCodeAttribute : Attribute
    {
        private BlobValueTypeCode _typeCode;

        public IndexValueTypeCodeAttribute(BlobValueTypeCode typeCode)
        {
            _typeCode = typeCode;
        }

        public BlobValueTypeCode TypeCode { get { return _typeCode; } }
    }
}
