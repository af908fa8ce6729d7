using System;
using System.Collections.Generic;

using System.Diagnostics.CodeAnalysis;


namespace Aldator.Client.QuerySupport.TypeSystem
{
    internal abstract class TypedIndexValue<T> : TypedIndexValue
    {
        /// <summary>
        /// Strongly typed value
        /// </summary>
        /// 
        /// <value>The value.</value>
        public T Value { get; }

        /// <summary>
        /// Creates a new instance.
        /// Callable from subclasses.
        /// </summary>
        /// <param name="value"></param>
        public TypedIndexValue(T value) { Value = value; }

        /// <summary>
        /// Formats value for human consumption
        /// </summary>
        /// <returns>String formatted value</returns>
        public override string ToString() { return string.Format("{0}::{1}", TypeCode, IsNull ? "<null>" : Value.ToString()); }

        /// <summary>
        /// Checks two values for equality, provided that both objects are of same type.
        /// </summary>
        /// 
        /// <param name="obj">Object to test</param>
        /// 
        /// <returns>If test compares instances successful</returns>
        public override bool Equals(Object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (obj.GetType() != this.GetType())
            {
                return false;
            }

            TypedIndexValue<T> other = (TypedIndexValue<T>)obj;
            return Object.Equals(Value, other.Value);
        }

        /// <summary>
        /// Computes the hash code.
        /// </summary>
        /// <returns>The hash code.</returns>
        public override int GetHashCode()
        {
            return TypeCode.GetHashCode() ^ (Value != null ? Value.GetHashCode() : 0);
        }

        public override int CompareTo(Object obj)
        {
            if (obj == null)
            {
                return 1;
            }
            if (Object.Equals(this, obj))
            {
                return 0;
            }
            if (obj.GetType() != GetType())
            {
                throw new ArgumentException(string.Format("Type of argument supplied to CompareTo ({0}) must match type being compared ({1})", obj.GetType().Name, GetType().Name));
            }
            return Comparer.Compare(Value, ((TypedIndexValue<T>) obj).Value);
        }

        private protected virtual IComparer<T> Comparer { get { return System.Collections.Generic.Comparer<T>.Default; } }
    }
}
