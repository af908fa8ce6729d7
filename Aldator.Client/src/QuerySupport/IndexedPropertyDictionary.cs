using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport
{
    internal class IndexedPropertyDictionary
    {
        // Class name represents either a PropertyInfo or a Type (if the Type has no properties of its own, or has other indexed types of its own)
        // We use a single list in order to order these values as we will on the server during cascading.  Choosing the right order is critical because
        // the hash must be incrementally-additive.  An example list (assuming A and B have all properties, and everything else is in C), might be:
        // A
        // B
        // C Type
        // B Prop
        // A Prop
        // D Type
        // C Prop
        // This allows us to compare a B to a C, B to a B, A to a B, A to a C, A to a D, A to an A, B to a D, C to a D, etc, and know whether to
        // lookup a particular property index, and whether we should compare on that index's HashtableNumber for equality, or that index's PropertySlot
        // for incremental addition when constructing the hash.
        private Dictionary<object, IndexedPropertyInfo> _dictionary = new Dictionary<object, IndexedPropertyInfo>(IndexedPropertiesManager.MAX_HASHED_PROPERTY_INDEXES);

        public int Count
        {
            get { return _dictionary.Count; }
        }

        public void Add(PropertyInfo property, int index)
        {
            // This logic allows us to record the last-known type signature for a case where multiple overridden properties (some index properties, others not) are available in a hierarchy
            // which ultimately unwraps to the same PropertyInfo, whose DeclaringType matches the leaf-most overridden property.
            string name = property.Name;
            if (!_dictionary.TryGetValue(name, out var storedProperty))
            {
                _dictionary.Add(property.Name, new IndexedPropertyInfo(property, index));
            }
            else
            {
                IndexedPropertyInfo newProp = new IndexedPropertyInfo(property, index);
                _dictionary[name] = newProp;
            }
        }

        public void Add(Type type, int index)
        {
            var item = new IndexedPropertyInfo(type, index);
            _dictionary.Add(type, item);
        }

        public void Add(Type type, int index, TypeSignatureIndexValue signature)
        {
            // apply the type signature, creating the indexed property info if that's not yet happened.
            IndexedPropertyInfo storedType;
            if (!_dictionary.TryGetValue(type, out storedType))
            {
                Add(type, index);
                storedType = _dictionary[type];
            }
            storedType.TypeSignature = signature;
        }

        public void Remove(string propertyName)
        {
            _dictionary.Remove(propertyName);
        }

        public void CreateAlias(Type alias, Type existingType)
        {
            _dictionary[alias] = _dictionary[existingType];
        }

        public bool Contains(string propertyName)
        {
            return _dictionary.ContainsKey(propertyName);
        }

        internal IIndexedPropertyInfo this[string propertyName]
        {
            get
            {
                if (_dictionary.TryGetValue(propertyName, out var value))
                {
                    return value;
                }
                return null;
            }
        }

        internal IIndexedPropertyInfo this[Type type]
        {
            get
            {
                if (_dictionary.TryGetValue(type, out var value))
                {
                    return value;
                }
                return null;
            }
        }

        internal Type GetTypeFor(TypeSignature typeSignature)
        {
            var match = _dictionary.FirstOrDefault(kvp => typeSignature.Equals(kvp.Value.TypeSignature?.Value));
            return match.Key as Type;
        }

        internal void UpdateIsHashed(int[] hashedPropertiesIndexes)
        {
            // this dictionary is to speed up arbitrary access into a sorted list of hashtable indexes, based on their position in that list.
            // We would do this in this conversion to hashtable number anyway, but its a quick little optimization in a function that will
            // be used a lot more after JiT compilation.
            Dictionary<int, int> slotToHashtableNumber = new Dictionary<int, int>();

            // copy because we're going to sort, and we need the original order
            int[] hashedPropertiesCopy = (int[])hashedPropertiesIndexes.Clone();

            Array.Sort(hashedPropertiesCopy);

            for (int i = 0; i < hashedPropertiesCopy.Length; i++)
            {
                slotToHashtableNumber.Add(hashedPropertiesCopy[i], i);
            }

            foreach (IndexedPropertyInfo ipi in _dictionary.Values.Where(i => slotToHashtableNumber.ContainsKey(i.PropertySlot)))
            {
                ipi.IsHashed = true;
                ipi.HashtableNumber = slotToHashtableNumber[ipi.PropertySlot];
            }
        }

        private class IndexedPropertyInfo : IIndexedPropertyInfo
        {
            private PropertyInfo _propInfo;
            private Type _type;
            private TypeSignatureIndexValue _typeSignature;

            public int PropertySlot { get; private set; }

            public bool IsHashed { get; set; }

            public int HashtableNumber { get; set; }

            public IndexedPropertyInfo(PropertyInfo propInfo, int index)
            {
                this._propInfo = propInfo;
                this.PropertySlot = index;
            }

            public IndexedPropertyInfo(Type type, int index)
            {
                this._type = type;
                this.PropertySlot = index;
            }

            /// <summary>
            /// In the case of a Type, we return the type signature (as the type of the Type).  This is fine because it's unlikely that user classes match the signature exactly.
            /// Note that this is only used as the hashing type inside the hash, which is what we want, not for storage).
            /// </summary>
            public Type ReturnType
            {
                get { return _propInfo?.PropertyType ?? typeof(TypeSignature); }
            }

            public Type DeclaringType
            {
                get { return _propInfo?.DeclaringType ?? _type; }
            }

            public Type PropertyType
            {
                get { return _type; }
            }

            public PropertyInfo PropertyInfo
            {
                get { return _propInfo; }
            }

            public TypeSignatureIndexValue TypeSignature
            {
                get { return _typeSignature; }
                set
                {
                    if (_typeSignature == null)
                    {
                        _typeSignature = value;
                    }
                    else
                    {
                        throw new InvalidOperationException("Attempted to replace TypeSignature for existing Type");
                    }
                }
            }
        }
    }
}
