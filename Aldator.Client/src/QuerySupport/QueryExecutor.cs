/*
 * Turns a LINQ expression over a cache into a re-linq QueryModel plus a TranslatorResult, and runs
 * it against the cache's store. Each public call re-parses and re-translates the expression
 * through TranslateQuery. Execute and ExecuteAsync then build an InternalQueryExecutor, closed
 * over the query's filtered and projected types, and hand it to the QueryModel, which calls back
 * into its collection, scalar or single method. That executor sends the filter's query spec to the
 * store and returns keys, a count, or the read values after projection and in-memory result
 * operators. GetQuerySpec and GetQueryText stop after translation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

using Aldator.Client.QuerySupport.Async;
using Aldator.Client.QuerySupport.Parsing;
using Aldator.Client.QuerySupport.Parsing.Visitors;

using Remotion.Linq;

namespace Aldator.Client.QuerySupport
{
    internal static class QueryExecutor<TKey, TValue>
    {
        /// <summary>
        /// T is chosen by the caller, for example IEnumerable&lt;TResult&gt; when a provider is
        /// enumerated or object for untyped execution; the cast of the re-linq result value must
        /// match it.
        /// </summary>
        public static T Execute<T>(Cache<TKey, TValue> cache, Expression expression)
        {
            var (queryModel, executor) = GetExecutableQuery(cache, expression);

            return (T) queryModel.Execute(executor).Value;
        }

        public static QuerySpecCollection GetQuerySpec(Cache<TKey, TValue> cache, Expression expression)
        {
            var (_, _, tResult) = TranslateQuery(cache, expression);

            // Only the filter part of the translation is used; projection and result operators do
            // not reach the spec.
            return tResult.FilterExpression.GetQuerySpecCollection();
        }

        public static string GetQueryText(Cache<TKey, TValue> cache, Expression expression)
        {
            var (_, _, tResult) = TranslateQuery(cache, expression);

            // A translation with no filter expression yields this fixed text rather than a
            // rendered filter.
            if (tResult.FilterExpression == null)
            {
                return "<empty filter expression>";
            }
            else
            {
                return tResult.FilterExpression.ToString(tResult.FilteredElementType);
            }
        }

        /// <summary>
        /// A new parser is created per call, and the QueryContext binds this cache for the visitor.
        /// All three results are returned because running a query needs the model, and building the
        /// executor needs the context and the translation.
        /// </summary>
        private static (QueryModel, QueryContext, TranslatorResult) TranslateQuery(Cache<TKey, TValue> cache, Expression expression)
        {
            var queryParser = QueryParserInitializer.CreateQueryParser();
            var queryModel = queryParser.GetParsedQuery(expression);

            var queryContext = new QueryContext<TKey, TValue>(cache);
            var tResult = QueryModelVisitor.TranslateQuery(queryModel, queryContext);
            return (queryModel, queryContext, tResult);
        }

        private static (QueryModel, IQueryExecutor) GetExecutableQuery(Cache<TKey, TValue> cache, Expression expression)
        {
            Debug.Assert(typeof(TValue).IsClass);

            var (queryModel, queryContext, tResult) = TranslateQuery(cache, expression);

            // In debug builds only, checks that translation produced a shape InternalQueryExecutor
            // handles: a keys query, a count query, or a filtered enumerable.
            Debug.Assert(
                tResult.IsKeys ||
                tResult.IsCount ||
                tResult.EnumerableType != TranslatorResult.FilteredEnumerableType.NotApplicable);

            // The from-clause item type becomes TFiltered and the selector's type becomes
            // TProjected. For a Where followed by a Select of a string member, filtered is the
            // cached value type and projected is string.
            var filteredType = queryModel.MainFromClause.ItemType;
            var projectedType = queryModel.SelectClause.Selector.Type;

            // The two element types are known only at runtime, so the nested executor is closed by
            // reflection with all four type arguments, outer two first. MakeGenericType throws if
            // the filtered type breaks the TFiltered : TValue constraint. The remaining three
            // arguments go to the executor's constructor.
            var executor = (IQueryExecutor) Activator.CreateInstance(
                typeof(QueryExecutor<,>.InternalQueryExecutor<,>).MakeGenericType(typeof(TKey), typeof(TValue), filteredType, projectedType),
                cache, queryContext, tResult);

            return (queryModel, executor);
        }

        /// <summary>
        /// Mirrors GetExecutableQuery; the same executor class implements both interfaces, so only
        /// the cast differs.
        /// </summary>
        private static (QueryModel, IAsyncQueryExecutor) GetAsyncExecutableQuery(Cache<TKey, TValue> cache, Expression expression)
        {
            Debug.Assert(typeof(TValue).IsClass);

            var (queryModel, queryContext, tResult) = TranslateQuery(cache, expression);

            Debug.Assert(
                tResult.IsKeys ||
                tResult.IsCount ||
                tResult.EnumerableType != TranslatorResult.FilteredEnumerableType.NotApplicable);

            var filteredType = queryModel.MainFromClause.ItemType;
            var projectedType = queryModel.SelectClause.Selector.Type;

            var executor = (IAsyncQueryExecutor) Activator.CreateInstance(
                typeof(QueryExecutor<,>.InternalQueryExecutor<,>).MakeGenericType(typeof(TKey), typeof(TValue), filteredType, projectedType),
                cache, queryContext, tResult);

            return (queryModel, executor);
        }

        public static async Task<T> ExecuteAsync<T>(Cache<TKey, TValue> cache, Expression expression, CancellationToken cancellationToken = default)
        {
            var (queryModel, executor) = GetAsyncExecutableQuery(cache, expression);

            var result = await queryModel.ExecuteAsync(executor, cancellationToken);
            return (T) result.Value;
        }

        /// <summary>
        /// re-linq picks the Execute method from the query's final operator: collection for
        /// sequences, scalar for aggregates such as Count, single for First- or Single-style
        /// operators.
        /// </summary>
        private class InternalQueryExecutor<TFiltered, TProjected>
            : IQueryExecutor, IAsyncQueryExecutor
            where TFiltered : TValue
        {
            public InternalQueryExecutor(
                Cache<TKey, TValue> cache,
                QueryContext queryContext, TranslatorResult translatorResult)
            {

                Cache = cache;
                QueryContext = queryContext;
                TranslatorResult = translatorResult;
            }

            public Cache<TKey, TValue> Cache { get; }

            public QueryContext QueryContext { get; }

            public TranslatorResult TranslatorResult { get; }

            public IEnumerable<T> ExecuteCollection<T>(QueryModel queryModel)
            {
                // A keys query skips value reads and projection entirely; the cast assumes T is
                // TKey.
                if (TranslatorResult.IsKeys)
                {
                    return (IEnumerable<T>) GetKeysForFilteredValues(queryModel);
                }

                return GetProjectedValuesAndApplyResultOps<IEnumerable<T>>(queryModel);
            }

            public async Task<IEnumerable<T>> ExecuteCollectionAsync<T>(QueryModel queryModel, CancellationToken cancellationToken = default)
            {
                if (TranslatorResult.IsKeys)
                {
                    return (IEnumerable<T>) await GetKeysForFilteredValuesAsync(queryModel, cancellationToken).ConfigureAwait(false);
                }

                return await GetProjectedValuesAndApplyResultOpsAsync<IEnumerable<T>>(queryModel, false, cancellationToken).ConfigureAwait(false);
            }

            public T ExecuteScalar<T>(QueryModel queryModel)
            {
                // The store does the counting without reading any values. Its long result is boxed
                // to object because a long cannot be cast to a generic T directly. LongCount
                // receives it as is, while any other T gets it narrowed to int.
                if (TranslatorResult.IsCount)
                {
                    long filteredValuesCount = GetFilteredValuesCount(queryModel);

                    if (typeof(T) == typeof(long))
                    {
                        return (T) (object) filteredValuesCount;
                    }

                    return (T) (object) (int) filteredValuesCount;
                }

                return GetProjectedValuesAndApplyResultOps<T>(queryModel);
            }

            public async Task<T> ExecuteScalarAsync<T>(QueryModel queryModel, CancellationToken cancellationToken = default)
            {
                if (TranslatorResult.IsCount)
                {
                    long filteredValuesCount = await GetFilteredValuesCountAsync(queryModel, cancellationToken).ConfigureAwait(false);

                    if (typeof(T) == typeof(long))
                    {
                        return (T) (object) filteredValuesCount;
                    }

                    return (T) (object) (int) filteredValuesCount;
                }

                return await GetProjectedValuesAndApplyResultOpsAsync<T>(queryModel, false, cancellationToken);
            }

            /// <summary>
            /// returnDefaultWhenEmpty is set for the OrDefault forms, so an empty result gives
            /// default(T) instead of reaching the result operator.
            /// </summary>
            public T ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty)
            {
                return GetProjectedValuesAndApplyResultOps<T>(queryModel, returnDefaultWhenEmpty);
            }

            public Task<T> ExecuteSingleAsync<T>(QueryModel queryModel, bool returnDefaultWhenEmpty, CancellationToken cancellationToken = default)
            {
                return GetProjectedValuesAndApplyResultOpsAsync<T>(queryModel, returnDefaultWhenEmpty, cancellationToken);
            }

            /// <summary>
            /// Values are read, projected, and then any result operators are applied in memory. The
            /// emptiness probe uses its own enumerator over a lazy sequence, so a later enumeration
            /// starts the store query again.
            /// </summary>
            private T GetProjectedValuesAndApplyResultOps<T>(QueryModel queryModel, bool returnDefaultWhenEmpty = false)
            {
                var filteredValues = GetFilteredValues(queryModel);

                var projectedValues = ApplyProjection(filteredValues);

                if (returnDefaultWhenEmpty && !projectedValues.GetEnumerator().MoveNext())
                {
                    return default(T);
                }

                // With no result operators the projected sequence itself is the answer, which
                // suits a T of IEnumerable<TProjected>.
                if (queryModel.ResultOperators?.Count == 0)
                {
                    return (T) projectedValues;
                }

                var sequenceInfo = queryModel.SelectClause.GetOutputDataInfo();
                // The output info keeps the selector's item expression but takes the runtime type
                // of projectedValues, so the in-memory operators see the sequence type actually
                // produced.
                sequenceInfo = new Remotion.Linq.Clauses.StreamedData.StreamedSequenceInfo(projectedValues.GetType(), sequenceInfo.ItemExpression);
                Remotion.Linq.Clauses.StreamedData.IStreamedData streamedData =
                    new Remotion.Linq.Clauses.StreamedData.StreamedSequence(projectedValues, sequenceInfo);

                // Each operator, such as Take, First or Sum, runs on the previous operator's
                // output in query order; none of them is sent to the store.
                foreach (var resultOperator in queryModel.ResultOperators)
                {
                    streamedData = resultOperator.ExecuteInMemory(streamedData);
                }

                return (T) streamedData.Value;
            }

            /// <summary>
            /// Same steps as the synchronous version, with values gathered through
            /// GetFilteredValuesAsync.
            /// </summary>
            private async Task<T> GetProjectedValuesAndApplyResultOpsAsync<T>(QueryModel queryModel, bool returnDefaultWhenEmpty = false, CancellationToken cancellationToken = default)
            {
                var filteredValues = await GetFilteredValuesAsync(queryModel, cancellationToken);

                var projectedValues = ApplyProjection(filteredValues);

                if (returnDefaultWhenEmpty && !projectedValues.GetEnumerator().MoveNext())
                {
                    return default(T);
                }

                if (queryModel.ResultOperators?.Count == 0)
                {
                    return (T) projectedValues;
                }

                var sequenceInfo = queryModel.SelectClause.GetOutputDataInfo();
                sequenceInfo = new Remotion.Linq.Clauses.StreamedData.StreamedSequenceInfo(projectedValues.GetType(), sequenceInfo.ItemExpression);
                Remotion.Linq.Clauses.StreamedData.IStreamedData streamedData =
                    new Remotion.Linq.Clauses.StreamedData.StreamedSequence(projectedValues, sequenceInfo);

                foreach (var resultOperator in queryModel.ResultOperators)
                {
                    streamedData = resultOperator.ExecuteInMemory(streamedData);
                }

                return (T) streamedData.Value;
            }

            /// <summary>
            /// The post-query transform is compiled on every call. Without one, the filtered
            /// sequence is cast straight through, which succeeds only when it already is an
            /// IEnumerable&lt;TProjected&gt;, as when TProjected equals TFiltered.
            /// </summary>
            private IEnumerable<TProjected> ApplyProjection(IEnumerable<TFiltered> filtered)
            {
                Func<IEnumerable<TFiltered>, IEnumerable<TProjected>> compiledProjection;

                if (TranslatorResult.PostQueryTransformsExpression != null)
                {
                    compiledProjection = ((Expression<Func<IEnumerable<TFiltered>, IEnumerable<TProjected>>>) TranslatorResult.PostQueryTransformsExpression).Compile();
                }
                else
                {
                    compiledProjection = s => (IEnumerable<TProjected>) s;
                }

                return compiledProjection(filtered);
            }

            private long GetFilteredValuesCount(QueryModel queryModel)
            {
                // Without a filter expression the spec is null and is passed to the store as null.
                var querySpec = TranslatorResult.FilterExpression?.GetQuerySpecCollection();

                return Cache.Store.Count(Cache.Id, querySpec);
            }

            private Task<long> GetFilteredValuesCountAsync(QueryModel queryModel, CancellationToken cancellationToken = default(CancellationToken))
            {
                var querySpec = TranslatorResult.FilterExpression?.GetQuerySpecCollection();

                return Cache.Store.CountAsync(Cache.Id, querySpec);
            }

            /// <summary>
            /// Lazy iterator: the store is queried only when enumeration starts, and each returned
            /// key is then read one at a time as a query read. Keys whose read reports NotFound are
            /// skipped, so fewer values can come back than keys.
            /// </summary>
            private IEnumerable<TFiltered> GetFilteredValues(QueryModel queryModel)
            {
                var querySpec = TranslatorResult.FilterExpression?.GetQuerySpecCollection();
                var objectKeyCollection = Cache.Store.Query(Cache.Id, querySpec);

                foreach (var objectKey in objectKeyCollection)
                {
                    var response = Cache.ReadInternal(objectKey, default, Net.ReadFlags.None, LockToken.Empty, Trace.AccessOperation.QueryRead, default(TKey), default);

                    if (response.Result != ServerResult.NotFound)
                    {
                        yield return (TFiltered) response.Value;
                    }
                }
            }

            private async Task<IEnumerable<TFiltered>> GetFilteredValuesAsync(QueryModel queryModel, CancellationToken cancellationToken = default(CancellationToken))
            {
                var querySpec = TranslatorResult.FilterExpression?.GetQuerySpecCollection();

                var objectKeyCollection = await Cache.Store.QueryAsync(Cache.Id, querySpec).ConfigureAwait(false);
                // Each key is read through ReadInternalAsync with the caller's token, and NotFound
                // reads are dropped. ToBlockingEnumerable turns the result back into a plain
                // sequence that blocks the enumerating thread while each read completes.
                return objectKeyCollection.ToAsyncEnumerableV2(
                        (objectKey, ct) => Cache.ReadInternalAsync(objectKey, default, Net.ReadFlags.None, LockToken.Empty, Trace.AccessOperation.QueryRead, default(TKey), ct),
                        cancellationToken)
                    .Where(cr => cr.Result != ServerResult.NotFound)
                    .Select(cr => (TFiltered) cr.Value)
                    .ToBlockingEnumerable();
            }

            /// <summary>
            /// Returns keys without reading any values. String-encoded keys are resolved to their
            /// string through the store and dropped when that lookup gives null; other keys are
            /// decoded from their managed key bytes.
            /// </summary>
            private IEnumerable<TKey> GetKeysForFilteredValues(QueryModel queryModel)
            {
                var querySpec = TranslatorResult.FilterExpression?.GetQuerySpecCollection();
                var objectKeyCollection = Cache.Store.Query(Cache.Id, querySpec);

                // special case for string keys
                var keyEncoder = Cache.KeyEncoder;
                if (keyEncoder.IsStringEncoder)
                {
                    return objectKeyCollection
                        .Select((objKey, ct) => (TKey) (object) keyEncoder.GetKeystring(objKey, Cache.Store))
                        .Where(stringKey => stringKey != null);
                }

                return objectKeyCollection.Select(ssk => keyEncoder.FromBytes(ssk.ManagedKeyBytes));
            }

            private async Task<IEnumerable<TKey>> GetKeysForFilteredValuesAsync(QueryModel queryModel, CancellationToken cancellationToken = default(CancellationToken))
            {
                var querySpec = TranslatorResult.FilterExpression?.GetQuerySpecCollection();
                var objectKeyCollection = await Cache.Store.QueryAsync(Cache.Id, querySpec).ConfigureAwait(false);

                // special case for string keys
                if (Cache.KeyEncoder.IsStringEncoder)
                {
                    // Same string-key handling as the synchronous version, with lookups made
                    // asynchronously and the sequence blocking per key when enumerated.
                    return objectKeyCollection.ToAsyncEnumerableV2(
                            (objKey, ct) => Cache.KeyEncoder.GetKeystringAsync(objKey, Cache.Store),
                            cancellationToken)
                        .Where(k => k != null)
                        .Select(k => (TKey) (object) k)
                        .ToBlockingEnumerable();
                }

                return objectKeyCollection.Select(ssk => Cache.KeyEncoder.FromBytes(ssk.ManagedKeyBytes));
            }
        }
    }
}
