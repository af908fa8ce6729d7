using System;
using System.Reflection;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// An indexed property or type and its slot in the property spec.
    /// </summary>
    internal interface IIndexedPropertyInfo
    {
        int PropertySlot { get; }

        bool IsHashed { get; }

        int HashtableNumber { get; }

        Type ReturnType { get; }

        PropertyInfo PropertyInfo { get; }

        TypeSignatureIndexValue TypeSignature { get; }
    }
}
