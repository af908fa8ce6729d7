/*
 * A dictionary that maps a called method's MethodInfo to a handler, which turns a
 * MethodCallExpression into a QueryExpression using a value of type V. The keys are written as
 * sample lambdas such as x => x.SomeMethod(...) instead of reflection lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Aldator.Client.QuerySupport.Generation;

namespace Aldator.Client.QuerySupport.Parsing
{
    class MethodCallExpressionHandlerRegistry<V> : Dictionary<MethodInfo, Func<V, MethodCallExpression, QueryExpression>>
    {
        public void Add<HostType>(Expression<Func<HostType, bool>> expr, Func<V, MethodCallExpression, QueryExpression> handler)
        {
            Add(GetMethodInfo<HostType, bool>(expr), handler);
        }
        public void Add<HostType>(Expression<Func<HostType, int>> expr, Func<V, MethodCallExpression, QueryExpression> handler)
        {
            Add(GetMethodInfo<HostType, int>(expr), handler);
        }
        /// <summary>
        /// Returns null when the lambda body is not a direct method call, such as a property
        /// access. Dictionary.Add then throws ArgumentNullException, and it throws
        /// ArgumentException if the same method is registered twice.
        /// </summary>
        private static MethodInfo GetMethodInfo<HostType, TReturn>(Expression<Func<HostType, TReturn>> e)
        {
            if (e.Body is MethodCallExpression body)
            {
                return body.Method;
            }
            return null;
        }
    }
}
