/*
 * Query node naming one indexed property, resolved through an IndexedPropertiesManager either by
 * member name or by the indexed type. Facts about the property, such as its slot, value type,
 * hashing and hashtable number, are read from the resolved info object each time they are asked
 * for. It mostly serves as an operand of comparison nodes; on its own it can only stand for a
 * boolean property.
 */
using System;
using System.Reflection;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal class IndexedPropertyExpression : TerminalExpressionBase
    {
        private IIndexedPropertyInfo _internalPropInfo;

        internal IndexedPropertyExpression(IndexedPropertiesManager propertiesManager, MemberInfo reflectionPropertyInfo)
        {
            if (reflectionPropertyInfo == null)
            {
                throw new System.ArgumentNullException(nameof(reflectionPropertyInfo));
            }

            if (propertiesManager == null)
            {
                throw new System.ArgumentNullException(nameof(propertiesManager));
            }

            // Only the member's name is passed to the manager, and a missing entry throws
            // NotSupportedException instead of leaving a null info.
            _internalPropInfo = propertiesManager[reflectionPropertyInfo.Name] ?? throw new System.NotSupportedException($"The member '{reflectionPropertyInfo.Name}' on type '{reflectionPropertyInfo.DeclaringType.FullName}' has not been annotated with SydavanIndexAttribute and is not in the property index");
        }

        internal IndexedPropertyExpression(IndexedPropertiesManager propertiesManager, Type indexedType)
        {
            if (propertiesManager == null)
            {
                throw new System.ArgumentNullException(nameof(propertiesManager));
            }

            if (indexedType is null)
            {
                throw new System.ArgumentNullException(nameof(indexedType));
            }

            _internalPropInfo = propertiesManager[indexedType] ?? throw new System.NotSupportedException($"The type '{indexedType.FullName}' has not been annotated with SydavanIndexAttribute");
        }

        protected internal Type PropertyType => _internalPropInfo.ReturnType;

        /// <summary>
        /// Derived from the property's return type; comparison nodes match it against the other
        /// operand's code.
        /// </summary>
        protected internal override BlobValueTypeCode TypeCode => TypedIndexValue.GetTypeCode(PropertyType);

        /// <summary>
        /// A bare boolean property is expanded to Compare Equal against the literal true, so a
        /// filter on x.IsActive means IsActive == true; any other property type throws.
        /// </summary>
        internal override void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection)
        {
            if (PropertyType == typeof(bool))
            {
                queryRepresentation.Emit(OpCode.Compare);
                queryRepresentation.Emit(ComparisonOperator.Equal, Comparands.PropertySpecWithQuerySpec);
                queryRepresentation.Emit(PropertySlot);
                queryRepresentation.Emit(indexCollection.Add(TypedIndexValue.Create(typeof(bool), true)));
                return;
            }
            throw new System.NotSupportedException();
        }

        public bool IsHashable => _internalPropInfo.IsHashed;

        public int HashtableNumber => _internalPropInfo.HashtableNumber;

        public int PropertySlot => _internalPropInfo.PropertySlot;

        /// <summary>
        /// Prints e.g. [Prop#4 - Item.Name] when reflection info exists, otherwise just [Prop#4].
        /// </summary>
        public override string ToString()
        {
            string name = "";

            if (_internalPropInfo?.PropertyInfo != null)
            {
                name = " - " + _internalPropInfo.PropertyInfo.DeclaringType.Name + "." + _internalPropInfo.PropertyInfo.Name;
            }

            return "[Prop#" + PropertySlot.ToString() + name + "]";
        }
    }
}
