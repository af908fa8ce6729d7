/*
 * Turns a synchronous sequence into an async stream by awaiting an async selector on each item in
 * turn, so two selectors never run at the same time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Remotion.Linq.Clauses.ExpressionVisitors;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;
using Remotion.Linq.Parsing;
using Remotion.Linq.Utilities;
using Remotion.Linq;
using Aldator.Client.QuerySupport;
using Aldator.Client.QuerySupport.Parsing;

namespace Aldator.Client.QuerySupport.Async
{
    static class AsyncEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> ToAsyncEnumerableV2<TSource, TResult>(
            this IEnumerable<TSource> source, Func<TSource, CancellationToken,
            Task<TResult>> asyncSelector, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            foreach (var item in source)
            {
                // Cancellation is checked before each item and ends the stream quietly instead of
                // throwing; the same token is also handed to the selector, which may throw on it.
                if (cancellationToken.IsCancellationRequested)
                    yield break;

                TResult result = await asyncSelector(item, cancellationToken);

                yield return result;
            }
        }
    }
}
