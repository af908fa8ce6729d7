using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq.Clauses;

namespace Aldator.Client.QuerySupport.Parsing
{
    /// <summary>
    /// Provides a dictionary to assign values to result operator types.
    /// <remarks>We use this approach to allow for more complex configuration based on result operators
    /// rather than providing a switch statement that has to be manually updated when new operators are supported.
    /// </remarks>
    /// </summary>
    /// <typeparam name="V">The type of the object that provides handler methods for result operators.</typeparam>
    class ResultOperatorRegistry<V> : System.Collections.Generic.Dictionary<Type, System.Action<V, ResultOperatorBase, Remotion.Linq.QueryModel, int>>
    {
        private BindingFlags handlerMethodBindingFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Constructs a new result operator to handler registry.  The registry adds entries based on methods declared on the
        /// target object V provided via the type parameter.
        /// <para>
        /// Methods are expected to be instance methods matching the signature <code>void Handle*(ResultOperatorBase, QueryModel, int)</code>.
        /// </para>
        /// </summary>
        public ResultOperatorRegistry()
        {
            var handlers = typeof(V).GetMethods(handlerMethodBindingFlags)
                .Select(mi => new { mi = mi, parameters = mi.GetParameters() })
                .Where(c => c.mi.Name.StartsWith("Handle")
                    && c.parameters.Length == 3
                    && typeof(ResultOperatorBase).IsAssignableFrom(c.parameters[0].ParameterType)
                    && c.parameters[1].ParameterType == typeof(Remotion.Linq.QueryModel)
                    && c.parameters[2].ParameterType == typeof(int)
                    && c.mi.ReturnType == typeof(void))
                .Select(c => c.mi);

            foreach (var handler in handlers)
            {
                var resultOperator = Expression.Parameter(typeof(V));
                var param = Expression.Parameter(typeof(ResultOperatorBase));
                var resultOperatorType = handler.GetParameters()[0].ParameterType;

                var parseQueryModel = Expression.Parameter(typeof(Remotion.Linq.QueryModel));
                var i = Expression.Parameter(typeof(int));

                var lambda = Expression
                    .Lambda<Action<V, ResultOperatorBase, Remotion.Linq.QueryModel, int>>(
                        Expression.Call(resultOperator, handler, Expression.Convert(param, resultOperatorType), parseQueryModel, i),
                        resultOperator, param, parseQueryModel, i)
                    .Compile();


                Add(resultOperatorType, lambda);
            }
        }
    }
}
