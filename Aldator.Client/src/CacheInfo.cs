/*
 * Holds statistics for one cache: identifier, name, entry count, size bounds, current size and
 * query count. The setters are internal, and ToString falls back to the Id when Name is null.
 */
using System;

namespace Aldator.Client
{
    public class CacheInfo
    {
        public UInt32 Id { get; internal set; }
        public string Name { get; internal set; }
        public Int64 Count { get; internal set; }
        public Int64 MinSize { get; internal set; }
        public Int64 MaxSize { get; internal set; }
        public Int64 Size { get; internal set; }
        public Int64 QueryCount { get; internal set; }

        public override string ToString()
        {
            if (Name != null) {
                return string.Format("Name: '{0}', Id: {1}", Name, Id);
            }
            return string.Format("Unknown Name, Id: {0}", Id);
        }
    }
}
