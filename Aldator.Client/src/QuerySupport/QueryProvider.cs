/*
 * Serves as both the IQueryable and its IQueryProvider. Each instance holds a cache and an
 * expression tree, and applying a LINQ operator creates a new instance over the extended
 * expression. Enumeration and Execute hand the expression to QueryExecutor. GetQuerySpec,
 * GetQueryText and the Invoke overloads translate it only to get the filter's query spec or text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport
{
    // Query provider for IQueryables created by QueryableCache
    internal class QueryProvider<TKey, TValue, TResult>
        : IQueryProvider, IOrderedQueryable<TResult>, IAldatorQueryProvider
    {
        /// <summary>
        /// Root query: the expression is a constant node holding this provider, which every LINQ
        /// operator applied later wraps; derived queries come from the private constructor.
        /// </summary>
        public QueryProvider(Cache<TKey, TValue> cache)
        {
            Expression = Expression.Constant(this);

            Cache = cache;
        }

        private QueryProvider(Cache<TKey, TValue> cache, Expression expression)
        {
            Cache = cache;
            Expression = expression;
        }

        private Cache<TKey, TValue> Cache { get; }

        public Expression Expression { get; }
        public Type ElementType => typeof(TResult);
        public IQueryProvider Provider => this;

        Type IAldatorQueryProvider.KeyType => typeof(TKey);
        Type IAldatorQueryProvider.ValueType => typeof(TValue);

        public IQueryable CreateQuery(Expression expression)
        {
            try
            {
                // The element type is read from the expression at runtime and the closed provider
                // type is built by reflection. NonPublic binding is needed because the (cache,
                // expression) constructor is private.
                Type elementType = TypeHelper.GetElementType(expression.Type);
                return (IQueryable) Activator.CreateInstance(
                    typeof(QueryProvider<,,>).MakeGenericType(typeof(TKey), typeof(TValue), elementType),
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null,
                    new object[] { Cache, expression }, null);
            }
            catch (TargetInvocationException tie)
            {
                // Activator wraps constructor exceptions in TargetInvocationException; the inner
                // one is rethrown so callers see the original exception type.
                throw tie.InnerException;
            }
        }

        public IQueryable<TNewResult> CreateQuery<TNewResult>(Expression expression)
        {
            return new QueryProvider<TKey, TValue, TNewResult>(Cache, expression);
        }

        public IEnumerator<TResult> GetEnumerator()
        {
            // Each enumeration runs the whole query again through QueryExecutor.
            return Execute<IEnumerable<TResult>>(Expression).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public object Execute(Expression expression)
        {
            // Passing object as T makes the final cast accept any result.
            return Execute<object>(expression);
        }

        public T Execute<T>(Expression expression)
        {
            return QueryExecutor<TKey, TValue>.Execute<T>(Cache, expression);
        }

        QuerySpecCollection IAldatorQueryProvider.GetQuerySpec()
        {
            return QueryExecutor<TKey, TValue>.GetQuerySpec(Cache, Expression);
        }

        string IAldatorQueryProvider.GetQueryText()
        {
            return QueryExecutor<TKey, TValue>.GetQueryText(Cache, Expression);
        }

        public Task<T> ExecuteAsync<T>(Expression expression, CancellationToken cancellationToken = default)
        {
            return QueryExecutor<TKey, TValue>.ExecuteAsync<T>(Cache, expression, cancellationToken);
        }

        public InvokeResponse Invoke(string operationId, byte[] param, TimeSpan? invokeTimeout)
        {
            // Only the filter's query spec travels with the invocation; projection and result
            // operators in the expression play no part. The overloads below differ only in
            // invocation grid and in being sync or async.
            var querySpec = QueryExecutor<TKey, TValue>.GetQuerySpec(Cache, Expression);

            return Cache.Invoke(operationId, param, querySpec, invokeTimeout);
        }

        public Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, TimeSpan? invokeTimeout)
        {
            var querySpec = QueryExecutor<TKey, TValue>.GetQuerySpec(Cache, Expression);

            return Cache.InvokeAsync(operationId, param, querySpec, invokeTimeout);
        }

        public InvokeResponse Invoke(string operationId, byte[] param, string invocationGrid, TimeSpan? invokeTimeout)
        {
            var querySpec = QueryExecutor<TKey, TValue>.GetQuerySpec(Cache, Expression);

            return Cache.Invoke(operationId, param, invocationGrid, querySpec, invokeTimeout);
        }

        public Task<InvokeResponse> InvokeAsync(string operationId, byte[] param, string invocationGrid, TimeSpan? invokeTimeout)
        {
            var querySpec = QueryExecutor<TKey, TValue>.GetQuerySpec(Cache, Expression);

            return Cache.InvokeAsync(operationId, param, invocationGrid, querySpec, invokeTimeout);
        }
    }
}
