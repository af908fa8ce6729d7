using System;
using System.Text;
using System.Text.RegularExpressions;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal abstract class ByteCodeFormatterBase
    {
        protected int ptr;
        protected int indentLevel;

        protected abstract int this[int index]
        {
            get;
        }

        protected ByteCodeFormatterBase(IndexedPropertiesManager propertiesManager, QuerySpecCollection querySpec)
        {
            PropertiesManager = propertiesManager;
            QuerySpec = querySpec;
            Builder = new StringBuilder();
        }

        protected IndexedPropertiesManager PropertiesManager
        {
            get;
            private set;
        }

        protected QuerySpecCollection QuerySpec
        {
            get;
            private set;
        }

        protected StringBuilder Builder
        {
            get;
            private set;
        }

        protected void Indent()
        {
            Builder.Append(string.Empty.PadLeft(indentLevel * 4));
        }

        protected int GetByte()
        {
            return this[ptr++];
        }

        protected int GetShort()
        {
            var loword = this[ptr++];
            var hiword = this[ptr++];
            return loword | (hiword << 8);
        }

        protected string GetPropertyName(int slot)
        {
            return PropertiesManager == null ? slot.ToString() : PropertiesManager.GetPropSpecDescription(slot);
        }

        protected string GetQuerySpecValue(int slot)
        {
            return QuerySpec == null ? "QuerySpec# " + slot : slot + "<Value:" + GetString(QuerySpec[slot].ToString()) + ">";
        }

        private string GetString(object o)
        {
            if (o != null)
            {
                if (o is string s)
                {
                    return "\"" + Trim(Regex.Replace(s, "[\\r\\n\\f]", "~")) + "\"";
                }
                if (o is TypeSignature signature)
                {
                    var type = PropertiesManager?.GetTypeFor(signature);
                    if (type != null)
                        return "TypeSig(" + Trim(type.Name) + ")";
                    return GetString(signature.ToByteArray());
                }
                if (o is byte[] bytes)
                {
                    var n = Math.Min(bytes.Length, 16);
                    var sb = new StringBuilder();
                    for (var i = 0; i < n; i++)
                        sb.Append(bytes[i].ToString("x2"));
                    return Trim(sb.ToString());
                }
                return Trim(o.ToString());
            }
            return "null";
        }

        private string Trim(string s)
        {
            if (s.Length > 30)
                s = s.Substring(0, 27) + "...";
            return s;
        }
    }
}
