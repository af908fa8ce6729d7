using System;

namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// A query over a cache, with the key and value types of the cache and the query spec it sends.
    /// </summary>
    internal interface IAldatorQueryProvider
    {
        Type KeyType { get; }

        Type ValueType { get; }

        QuerySpecCollection GetQuerySpec();

        string GetQueryText();
    }
}
