using System;

namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// Marks a property (or type) as indexed, so LINQ queries on it run on the server.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class | AttributeTargets.Interface, Inherited = true, AllowMultiple = false)]
    public sealed class SydavanIndexAttribute : Attribute
    {
        /// <summary>
        /// Indexes the property with the given hash priority.
        /// </summary>
        public SydavanIndexAttribute(HashIndexPriority hashPriority)
        {
            HashPriority = hashPriority;
        }

        public HashIndexPriority? HashPriority { get; }
    }
}
