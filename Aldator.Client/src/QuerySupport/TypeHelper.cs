using System;
using System.Collections.Generic;
using System.Linq;

namespace Aldator.Client.QuerySupport
{
    internal static class TypeHelper
    {
        /// <summary>
        /// Element type of the IEnumerable&lt;T&gt; the type is or implements; null if none.
        /// </summary>
        public static Type GetElementType(Type seqType)
        {
            var enumerable = seqType.IsGenericType && seqType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? seqType
                : seqType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0];
        }

        /// <summary>
        /// Readable C#-like type name, e.g. "System.Collections.Generic.List&lt;System.String&gt;".
        /// </summary>
        public static string FriendlyName(this Type type, bool withNamespace, bool withGenericArguments, bool withDeclaringType, bool withArrayElement)
        {
            if (withArrayElement && type.IsArray)
            {
                return type.GetElementType().FriendlyName(withNamespace, withGenericArguments, withDeclaringType, true) + "[" + new string(',', type.GetArrayRank() - 1) + "]";
            }

            var name = type.Name.Split('`')[0];
            if (withDeclaringType && type.IsNested)
            {
                name = type.DeclaringType.FriendlyName(withNamespace, false, true, false) + "." + name;
            }
            else if (withNamespace && type.Namespace != null)
            {
                name = type.Namespace + "." + name;
            }

            if (withGenericArguments && type.IsGenericType)
            {
                name += "<" + string.Join(", ", type.GetGenericArguments().Select(a => a.FriendlyName(withNamespace, true, withDeclaringType, withArrayElement))) + ">";
            }
            return name;
        }
    }
}
