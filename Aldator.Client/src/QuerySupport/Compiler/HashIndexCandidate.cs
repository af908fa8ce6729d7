/*
 * Records, for one reflected member, its slot index, its hash priority and the type it belongs to,
 * so that HashIndexCandidatesList can rank members for hash indexing.
 */
using System;
using System.Reflection;

namespace Aldator.Client.QuerySupport.Compiler
{
    // A member's slot index and hash priority, considered for hash indexing.
    internal struct HashIndexCandidate : IEquatable<HashIndexCandidate>
    {
        private HashIndexPriority _priority;
        private int _slotIndex;
        private Type _declaringType;

        /// <summary>
        /// Property members record their declaring type. Any other member is cast to Type, so it
        /// must itself be a Type or the cast throws InvalidCastException.
        /// </summary>
        public HashIndexCandidate(MemberInfo memberInfo, int slotIndex)
        {
            _slotIndex = slotIndex;
            _priority = GetPriority(memberInfo);
            if (memberInfo.MemberType == MemberTypes.Property)
            {
                _declaringType = memberInfo.DeclaringType;
            }
            else
            {
                _declaringType = (Type) memberInfo;
            }
        }

        private static HashIndexPriority GetPriority(MemberInfo memberInfo)
        {
            HashIndexPriority defaultPriority;
            if (memberInfo.MemberType == MemberTypes.Property)
            {
                // Properties are not hashed by default.
                defaultPriority = HashIndexPriority.None;
            }
            else
            {
                defaultPriority = HashIndexPriority.Normal;
            }

            // Only an attribute declared directly on the member counts (inherit is false), and
            // only the first one is read. A null HashPriority keeps the default: None for
            // properties, Normal otherwise.
            object[] attributes = memberInfo.GetCustomAttributes(typeof(SydavanIndexAttribute), false);
            if (attributes.Length == 0)
            {
                return defaultPriority;
            }

            SydavanIndexAttribute sydavanHashIndex = (SydavanIndexAttribute) attributes[0];
            if (sydavanHashIndex.HashPriority.HasValue)
            {
                return sydavanHashIndex.HashPriority.Value;
            }

            return defaultPriority;
        }

        public HashIndexPriority HashPriority => _priority;

        public int SlotIndex => _slotIndex;

        public Type Type => _declaringType;

        /// <summary>
        /// Equality looks only at the slot index and ignores priority and type.
        /// </summary>
        public bool Equals(HashIndexCandidate other) =>
            other.SlotIndex == _slotIndex;
    }
}
