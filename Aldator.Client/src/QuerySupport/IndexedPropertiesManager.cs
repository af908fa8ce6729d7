/*
 * Builds, for each entity type, a cached table of indexed-value slots and the compiled functions
 * that fill them from an instance. GetManager creates one IndexedPropertiesManager<T> per concrete
 * type under a lock-guarded cache, or hands out the shared Nop manager when the type yields no
 * entries. The typed constructor walks the hierarchy from the root down. Once indexing has begun,
 * it gives each type, and then each of that type's indexed properties, the next slot, records them
 * in PropertyDictionary and chains cumulative type signatures. GetIndexedProperties then runs
 * every converter into a PropertySpecCollection, leaving slot 0 for tags, and flags the hashed
 * slots.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

using Aldator.Client.QuerySupport.Compiler;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// Typed singleton class, one for each type with indexed properties.
    /// </summary>
    internal sealed class IndexedPropertiesManager<T> : IndexedPropertiesManager
    {
        /// <summary>
        /// Slot numbers picked for hashing by HashIndexCandidatesList, at most
        /// MAX_HASHED_PROPERTY_INDEXES of them, kept in the order that list returned them.
        /// </summary>
        private int[] hashedPropertiesIndexes;

        /// <summary>
        /// Converter i fills slot i + 1, so the list's order defines the slot numbering for every
        /// entity of type T.
        /// </summary>
        private List<Func<T, TypedIndexValue>> metadataConverters = new List<Func<T, TypedIndexValue>>();
        /// <summary>
        /// One signature per type that received a type slot, in hierarchy order; type converters
        /// read their entry by position when they run, not when they are built.
        /// </summary>
        private List<TypedIndexValue> typeSignatures = new List<TypedIndexValue>();

        /// <summary>
        /// Maps each slot to the Type or PropertyInfo it came from; used only to build
        /// human-readable slot descriptions.
        /// </summary>
        private Dictionary<int, MemberInfo> propertySpecDisplayInfo = new Dictionary<int, MemberInfo>(4);

        private IndexedPropertiesManager()
        {
            TypeSignature typeSignature = new TypeSignature();
            HashIndexCandidatesList hashIndexCandidatesList = new HashIndexCandidatesList();

            var paramX = Expression.Parameter(typeof(T), "e");
            var tParam = Expression.Parameter(typeof(TypedIndexValue), "iv");

            // The last type given a slot whose cumulative signature has not been stored yet; it is
            // stored once the next such type, or the end of the hierarchy, is reached.
            Type previousTypeWithIndexValue = null;
            bool seenIndexes = false;

            // Visits root first. For B : A the order is object, A, B, so base slots get lower
            // numbers than derived ones.
            foreach (var t in this.GetBaseTypes())
            {
                // Drops virtual properties already registered by name, so an override keeps its
                // base class's slot instead of getting a new one.
                var indexPropertyInfos = this.GetFilteredAndSortedIndexProperties(t).Where(pi => !this.IsInSomeBaseType(t, pi)).ToList();
                // Sticky: once any type in the chain has indexed properties or carries the
                // attribute itself, every more-derived type also gets a type slot. Example: object
                // and A have no indexes and B has Name. Then B gets slot 1, Name slot 2, and a
                // derived C gets slot 3.
                seenIndexes |= indexPropertyInfos.Count > 0 || t.IsDefined(typeof(SydavanIndexAttribute), false);

                if (seenIndexes)
                {
                    // Storing the previous type's signature here means it already includes that
                    // type's own properties, added on the previous pass. In the example, B's
                    // signature holds B and Name.
                    if (previousTypeWithIndexValue != null)
                    {
                        this.UpdateTypeSignature(previousTypeWithIndexValue, typeSignature);
                    }

                    // The type converter built here captures typeSignatures.Count, which is the
                    // position t's signature will occupy once it is stored later. In the example,
                    // B captures 0 and C captures 1.
                    this.metadataConverters.Add(this.CreateConverter(paramX, t));
                    // Indexes are offset by 1, slot 0 being reserved for the tagsObject property
                    int typeHashIndex = this.metadataConverters.Count - 1 + 1;
                    // Throws if t is already registered, because the Type-keyed Add in
                    // IndexedPropertyDictionary does not replace an existing entry.
                    this.PropertyDictionary.Add(t, typeHashIndex);

                    HashIndexPriority typeHashIndexPriority = hashIndexCandidatesList.Add(t, typeHashIndex);

                    // The accumulating signature grows with every slot, so a later type's snapshot
                    // contains all earlier types and properties.
                    typeSignature.Add(t, typeHashIndexPriority);

                    this.propertySpecDisplayInfo.Add(typeHashIndex, t);

                    previousTypeWithIndexValue = t;
                }

                // Properties that t redeclares with a new slot (a hiding member) but does not mark
                // as indexed lose their base entry by name. The base's converter and slot number
                // stay in place.
                foreach (var pi in this.GetIndexPropertiesInBaseClasses(t).Except(indexPropertyInfos))
                {
                    this.PropertyDictionary.Remove(pi.Name);
                }

                foreach (var pi in indexPropertyInfos)
                {
                    // Properties are processed in name order, so slot numbers are stable for a
                    // given hierarchy.
                    this.metadataConverters.Add(this.CreateConverter(paramX, pi));
                    // Indexes are offset by 1, slot 0 being reserved for the tagsObject property
                    var index = this.metadataConverters.Count - 1 + 1;
                    // Adding by name replaces an earlier entry with the same name, so a re-indexed
                    // hiding property takes over the lookup.
                    this.PropertyDictionary.Add(pi, index);
                    HashIndexPriority hashIndexPriority = hashIndexCandidatesList.Add(pi, index);

                    typeSignature.Add(pi, hashIndexPriority);

                    this.propertySpecDisplayInfo.Add(index, pi);
                }
            }

            // Stores the most-derived seen type's signature, which the loop never reaches because
            // no further type follows it.
            if (previousTypeWithIndexValue != null)
            {
                this.UpdateTypeSignature(previousTypeWithIndexValue, typeSignature);
            }

            // Chooses at most eight slots to hash; UpdateIsHashed then marks the matching
            // dictionary entries and numbers them by sorted slot position.
            this.hashedPropertiesIndexes = hashIndexCandidatesList.GetHashedIndexes(MAX_HASHED_PROPERTY_INDEXES);
            this.PropertyDictionary.UpdateIsHashed(this.hashedPropertiesIndexes);
        }

        /// <summary>
        /// Must run only after the constructor finishes, because type converters index into
        /// typeSignatures, which is only complete at that point.
        /// </summary>
        PropertySpecCollection GetIndexedProperties(T entity)
        {
            var blobCol = new PropertySpecCollection();

            for (int i = 0; i < this.metadataConverters.Count; i++)
            {
                blobCol[i + 1 /* reserve an extra slot for tagsObject property */] = metadataConverters[i](entity);
            }

            // Marks the same fixed slots on every entity; SetParameters later copies the flagged
            // slots into the eight-entry hashed slot array.
            for (int i = 0; i < this.hashedPropertiesIndexes.Length; i++)
            {
                blobCol.SetAttributes(this.hashedPropertiesIndexes[i], IndexValueAttributes.IsHashed);
            }

            return blobCol;
        }

        internal override PropertySpecCollection GetIndexedProperties(object obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }

            // Throws InvalidCastException when obj is not a T; GetManager keys managers by the
            // runtime type, so matching callers pass a T.
            return this.GetIndexedProperties((T)obj);
        }

        internal override string GetPropSpecDescription(int propSpecIndex)
        {
            // Slot 0 is the tags slot, described by PropertySpecCollection as "0<Tags>"; negative
            // slots make it throw ArgumentOutOfRangeException.
            if (propSpecIndex < 1)
            {
                return PropertySpecCollection.GetPropSpecDescription(propSpecIndex);
            }

            // Throws KeyNotFoundException for a slot above the highest one assigned.
            var m = this.propertySpecDisplayInfo[propSpecIndex];

            // Example: a property Price in slot 2 yields "2<Prop:Price>". Any non-property member,
            // such as a Type, yields "Type:".
            return propSpecIndex + "<" + (m.MemberType == MemberTypes.Property ? "Prop:" : "Type:") + m.Name + ">";
        }

        /// <summary>
        /// Output order follows hashedPropertiesIndexes, not sorted slot order.
        /// </summary>
        internal override string[] GetHashedProperties()
        {
            string[] hashedPropertyStrings = new string[hashedPropertiesIndexes.Length];

            for (int i = 0; i < hashedPropertiesIndexes.Length; i++)
            {
                hashedPropertyStrings[i] = GetPropSpecDescription(hashedPropertiesIndexes[i]);
            }

            return hashedPropertyStrings;
        }

        private Func<T, TypedIndexValue> CreateConverter(ParameterExpression entityParameter, Type type)
        {
            // The lambda ignores the entity and returns typeSignatures[n], with n fixed at
            // creation time. The list itself is embedded as a constant, so signatures added later
            // are visible.
            var propObj = Expression.Call(Expression.Constant(typeSignatures), typeof(List<TypedIndexValue>).GetProperty("Item").GetGetMethod(), Expression.Constant(typeSignatures.Count));
            return Expression.Lambda<Func<T, TypedIndexValue>>(propObj, entityParameter).Compile();
        }

        private void UpdateTypeSignature(Type type, TypeSignature typeSignature)
        {
            // Wraps a TypeSignature built from the accumulating signature, so later additions to
            // the accumulator are meant to stay out of this type's stored value.
            TypeSignatureIndexValue typeSignatureValue = new TypeSignatureIndexValue(new TypeSignature(typeSignature));
            // The type is already registered at this point, so this only attaches the signature. A
            // second call for the same type would throw InvalidOperationException from the
            // TypeSignature setter.
            this.PropertyDictionary.Add(type, this.PropertyDictionary[type].PropertySlot, typeSignatureValue);
            this.typeSignatures.Add(typeSignatureValue);
        }

        private Func<T, TypedIndexValue> CreateConverter(ParameterExpression entityParameter, PropertyInfo pi)
        {
            // note this method is also used when the type explicitly implements an interface
            Expression propObj = entityParameter;
            if (pi.DeclaringType.IsInterface)
            {
                // we generally want the declaring type to be the concrete type, but in the case of explicit interface implementation, that's not possible, so use explicit
                // method references to pull out the correct information
                propObj = Expression.Convert(propObj, pi.DeclaringType);
            }

            // Produces e.Prop, or ((IFoo)e).Prop for an explicit implementation, before wrapping
            // it in a TypedIndexValue constructor.
            propObj = Expression.Property(propObj, pi);

            // Next we need a type constructor we can use.
            var constructor = TypedIndexValue.GetSuitableConstructor(pi.PropertyType);
            if (constructor == null)
            {
                // with this property type we can't find an appropriate constructor, so walk interfaces and hope for the best
                // Example: IEnumerable<T> needs a SerializableValue, but looking for an appropriate constructor will fail, so use the next best thing
                foreach (var interfaceType in pi.PropertyType.GetInterfaces())
                {
                    // Takes the first interface with a usable constructor, in the order
                    // GetInterfaces returns them.
                    if ((constructor = TypedIndexValue.GetSuitableConstructor(interfaceType)) != null)
                    {
                        break;
                    }
                }
                if (constructor == null)
                {
                    throw new NotSupportedException(string.Format("Property \"{0}\" cannot be a SydavanIndex property because it returns a value of type \"{1}\" which is not currently supported as an indexed value.", pi.Name, pi.PropertyType.FullName));
                }
            }

            // Only the first constructor parameter is used; the generated code calls the
            // constructor with the property value as its single argument.
            var cstrParamType = constructor.GetParameters()[0].ParameterType;

            // Converts the value when its type differs from the parameter type, for example a
            // List<int> passed to a constructor taking one of its interfaces.
            if (cstrParamType != propObj.Type)
            {
                propObj = Expression.Convert(propObj, cstrParamType);
            }

            propObj = Expression.New(constructor, propObj);

            return Expression.Lambda<Func<T, TypedIndexValue>>(propObj, entityParameter).Compile();
        }

        /// <summary>
        /// Recurses through t's interfaces first, so annotated interface properties make their
        /// class implementations indexed even without the attribute on the class.
        /// </summary>
        private IEnumerable<PropertyInfo> GetFilteredAndSortedIndexProperties(Type t)
        {
            HashSet<PropertyInfo> parentIndexedProperties = new HashSet<PropertyInfo>();
            foreach (var interfaceType in t.GetInterfaces())
            {
                IEnumerable<PropertyInfo> iepi = this.GetFilteredAndSortedIndexProperties(interfaceType);
                foreach (var propertyInfo in iepi)
                {
                    parentIndexedProperties.Add(propertyInfo);
                }
            }

            HashSet<PropertyInfo> propsImplementingAnnotatedInterfaceProps = new HashSet<PropertyInfo>();
            // Interfaces only contribute their annotated properties; interface mapping applies to
            // classes alone.
            if (!t.IsInterface)
            {
                if (parentIndexedProperties.Count > 0)
                {
                    foreach (var pi in parentIndexedProperties)
                    {
                        var piType = pi.DeclaringType;
                        var mapping = t.GetInterfaceMap(piType);
                        // Finds the interface getter within the mapping so the matching
                        // implementing method can be read from TargetMethods at the same position.
                        var targetMethodInfoIndex = Array.FindIndex(mapping.InterfaceMethods, m => m == pi.GetGetMethod());
                        if (targetMethodInfoIndex >= 0)
                        {
                            var targetMethodInfo = mapping.TargetMethods[targetMethodInfoIndex];
                            // Only implementations declared on t itself count, because each type's
                            // pass gathers only its DeclaredOnly properties.
                            if (targetMethodInfo.DeclaringType == t)
                            {
                                // Non-public binding is needed to find explicitly implemented
                                // properties, whose getters are private.
                                var implementingProp = t.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public
                                    ).Where(prop => prop.GetGetMethod(true) == targetMethodInfo).FirstOrDefault();
                                if (implementingProp != null)
                                {
                                    propsImplementingAnnotatedInterfaceProps.Add(implementingProp);
                                }
                            }
                        }
                    }
                }
            }

            // Indexers and write-only properties are excluded even when annotated; name ordering
            // fixes slot order.
            return t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(
                pi => (pi.IsDefined(typeof(SydavanIndexAttribute), true) || propsImplementingAnnotatedInterfaceProps.Contains(pi)) && pi.CanRead && pi.GetIndexParameters().Length == 0).OrderBy(
                pi => pi.Name).ToList();
        }

        /// <summary>
        /// Returns properties declared on t that reuse the name of an already-registered indexed
        /// property but start a new definition rather than overriding it.
        /// </summary>
        private IEnumerable<PropertyInfo> GetIndexPropertiesInBaseClasses(Type t)
        {
            return t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Where(
                pi => this.PropertyDictionary.Contains(pi.Name) && this.IsHidingMember(pi) && pi.CanRead && pi.GetIndexParameters().Length == 0);
        }

        public bool IsHidingMember(PropertyInfo propInfo)
        {
            var baseType = propInfo.DeclaringType.BaseType;
            PropertyInfo basePropInfo = null;
            // Precondition: callers check Contains(name) first, so an entry exists here.
            var declaredProp = this.PropertyDictionary[propInfo.Name];
            if (propInfo != null)
            {
                basePropInfo = declaredProp.PropertyInfo;
            }

            if (basePropInfo == null)
            {
                return false;
            }

            // A property compared with its own registered entry is not hiding anything.
            if (basePropInfo.DeclaringType == propInfo.DeclaringType)
            {
                return false;
            }

            var baseDefinition = basePropInfo.GetGetMethod().GetBaseDefinition();

            var definition = propInfo.GetGetMethod().GetBaseDefinition();
            // Override chains share a base definition, so differing declaring types mean a
            // separate member declared with the same name.
            return baseDefinition.DeclaringType != definition.DeclaringType;
        }
        private IEnumerable<Type> GetBaseTypes()
        {
            // Pushing from T up to the root and then popping yields root-first order.
            Stack<Type> inheritenceHierarchy = new Stack<Type>(5);
            for (var currentType = typeof(T); currentType != null; currentType = currentType.BaseType)
            {
                inheritenceHierarchy.Push(currentType);
            }

            while (inheritenceHierarchy.Count > 0)
            {
                Type currentType = inheritenceHierarchy.Pop();
                yield return currentType;
            }
        }

        private bool IsInSomeBaseType(Type t, PropertyInfo pi)
        {
            if (PropertyDictionary.Contains(pi.Name))
            {
                var propertyAccessorMethodInfo = pi.GetGetMethod(true);
                // A virtual getter with an already-registered name is treated as an override of
                // that base property. A non-virtual one is treated as a new member and gets its
                // own slot.
                if (propertyAccessorMethodInfo.IsVirtual)
                {
                    return true;
                }
                return false;
            }
            return false;
        }
    }

    // this type is exclusively used when an indexed type is not encountered
    internal sealed class NopIndexedPropertiesManager : IndexedPropertiesManager
    {
        NopIndexedPropertiesManager() { }

        /// <summary>
        /// Returning null makes CreatePropertySpec build an empty collection only when tags are
        /// supplied.
        /// </summary>
        internal override PropertySpecCollection GetIndexedProperties(object obj)
        {
            return null;
        }

        /// <summary>
        /// Lets callers skip GetIndexedProperties entirely for types with no indexed members.
        /// </summary>
        internal override bool HasIndexedProperties { get { return false; } }

        /// <summary>
        /// One shared instance stands in for every type without indexed properties.
        /// </summary>
        public static NopIndexedPropertiesManager Instance = new NopIndexedPropertiesManager();
    }


    internal abstract class IndexedPropertiesManager
    {
        /// <summary>
        /// Cache of managers keyed by concrete type; every access is done under a lock on the
        /// dictionary itself.
        /// </summary>
        private static Dictionary<Type, IndexedPropertiesManager> _typeToPropertiesManager = new Dictionary<Type, IndexedPropertiesManager>();

        /// <summary>
        /// Caps how many slots are hashed; the eight-entry hashed slot array in
        /// PropertySpecCollection matches this size.
        /// </summary>
        internal const int MAX_HASHED_PROPERTY_INDEXES = 8;

        internal abstract PropertySpecCollection GetIndexedProperties(object obj);

        /// <summary>
        /// Lookup, or lazily create, a strongly-typed implentation of this class that is tailored to the specifically-requested type.
        /// </summary>
        /// <param name="type">The Type of the object for which we should attempt to retrieve indexed property information.</param>
        /// <returns>The IndexedPropertiesManager for the given type.  If the type has no indexed properties, returns a Nop implementation
        /// that doesn't bother to generate index value collections.</returns>
        internal static IndexedPropertiesManager GetManager(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            // Slots are built from one concrete class hierarchy, so an interface type has no
            // single layout to cache.
            if (type.IsInterface)
            {
                // can't store member metadata from multiple implementations of an interface, each instance has different member requests to satisfy
                throw new NotSupportedException("Linq query cannot return an interface type");
            }

            IndexedPropertiesManager retVal;

            lock (_typeToPropertiesManager)
            {
                if (_typeToPropertiesManager.TryGetValue(type, out retVal))
                {
                    return retVal;
                }
            }

            // Construction runs outside the lock, so two threads may build managers for the same
            // type at once; the second lock decides which one is kept.
            try
            {
                // The nonPublic flag is required because the typed constructor is private.
                retVal = (IndexedPropertiesManager)Activator.CreateInstance(typeof(IndexedPropertiesManager<>).MakeGenericType(type), true);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Make sure to preserve stack trace (http://stackoverflow.com/questions/6552322/preserve-stack-trace-with-rethrow-the-original-exception)
                typeof(Exception).GetField("_remoteStackTraceString", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(e.InnerException, e.InnerException.StackTrace + System.Environment.NewLine);
                // Writes the inner exception's current trace into a non-public runtime field
                // before rethrowing it, so the constructor's own error reaches the caller instead
                // of the reflection wrapper.
                throw e.InnerException;
            }

            // A type qualifies only if it produced at least one entry; the SydavanIndex attribute
            // on a type alone gives it a type slot and so counts.
            if (retVal.PropertyDictionary.Count == 0)
            {
                retVal = NopIndexedPropertiesManager.Instance;
            }

            lock (_typeToPropertiesManager)
            {
                // If another thread stored a manager first, that one is returned, so all callers
                // for a type share the same instance.
                if (_typeToPropertiesManager.TryGetValue(type, out var manager))
                {
                    return manager;
                }
                _typeToPropertiesManager.Add(type, retVal);

                return retVal;
            }
        }

        protected IndexedPropertyDictionary PropertyDictionary { get; private set; }

        protected IndexedPropertiesManager()
        {
            this.PropertyDictionary = new IndexedPropertyDictionary();
        }

        /// <summary>
        /// Returns null for names that are not registered, including properties removed as hidden.
        /// </summary>
        internal IIndexedPropertyInfo this[string propertyName]
        {
            get
            {
                return this.PropertyDictionary[propertyName];
            }
        }

        /// <summary>
        /// Returns null for types without a type slot, such as base types above the first indexed
        /// one.
        /// </summary>
        internal IIndexedPropertyInfo this[Type type]
        {
            get
            {
                return this.PropertyDictionary[type];
            }
        }

        /// <summary>
        /// Generic fallback label; the typed manager supplies descriptions based on member names.
        /// </summary>
        internal virtual string GetPropSpecDescription(int propSpecIndex)
        {
            return "prop_" + propSpecIndex;
        }

        internal virtual string[] GetHashedProperties()
        {
            return new string[] { };
        }

        internal int Count
        {
            get { return PropertyDictionary.Count; }
        }

        /// <summary>
        /// When false, indicates that this class will never populate the GetIndexedProperties return value (IndexValueCollection), and therefore
        /// consumers should elide calls to GetIndexedProperties in order to optimize performance.
        /// </summary>
        internal virtual bool HasIndexedProperties { get { return true; } }

        /// <summary>
        /// Returns the first registered type whose stored signature equals the given one, or null
        /// when none matches.
        /// </summary>
        internal Type GetTypeFor(TypeSignature typeSignature)
        {
            return PropertyDictionary.GetTypeFor(typeSignature);
        }
    }
}
