using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Aldator.Client.QuerySupport
{
    /// <summary>
    /// Query operators run by the grid: key selection and tag filters.
    /// </summary>
    public static class QueryableExtensions
    {
        /// <summary>
        /// Runs the query and returns the keys of the matching objects instead of the objects.
        /// </summary>
        public static IEnumerable<TKey> SelectKeys<TKey, TValue>(this IQueryable<TValue> source, Cache<TKey, TValue> cache)
        {
            var method = ((MethodInfo)MethodBase.GetCurrentMethod()).MakeGenericMethod(typeof(TKey), typeof(TValue));
            return source.Provider.Execute<IEnumerable<TKey>>(Expression.Call(method, source.Expression, Expression.Constant(cache)));
        }

        /// <summary>
        /// Keeps objects having every tag of tagsSet and none of tagsNotSet.
        /// </summary>
        public static IQueryable<T> WithTags<T>(this IQueryable<T> source, IEnumerable<string> tagsSet, IEnumerable<string> tagsNotSet)
        {
            var method = ((MethodInfo)MethodBase.GetCurrentMethod()).MakeGenericMethod(typeof(T));
            return source.Provider.CreateQuery<T>(Expression.Call(method, source.Expression,
                Expression.Constant(tagsSet, typeof(IEnumerable<string>)), Expression.Constant(tagsNotSet, typeof(IEnumerable<string>))));
        }

        /// <summary>
        /// Keeps objects having at least one of the tags.
        /// </summary>
        public static IQueryable<T> WithAnyTag<T>(this IQueryable<T> source, IEnumerable<string> tags)
        {
            var method = ((MethodInfo)MethodBase.GetCurrentMethod()).MakeGenericMethod(typeof(T));
            return source.Provider.CreateQuery<T>(Expression.Call(method, source.Expression, Expression.Constant(tags, typeof(IEnumerable<string>))));
        }

        /// <summary>
        /// Keeps objects having all of the tags.
        /// </summary>
        public static IQueryable<T> WithAllTags<T>(this IQueryable<T> source, IEnumerable<string> tags)
        {
            var method = ((MethodInfo)MethodBase.GetCurrentMethod()).MakeGenericMethod(typeof(T));
            return source.Provider.CreateQuery<T>(Expression.Call(method, source.Expression, Expression.Constant(tags, typeof(IEnumerable<string>))));
        }
    }
}
