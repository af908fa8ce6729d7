/*
 * Carries three expressions for an invoke step in a query: a constant TimeSpan timeout, an
 * invocation parameter and an evaluation method. Its own code applies no transformation. Every
 * assignment goes through the validating private setters, including the constructor and
 * TransformExpressions, so the timeout is always a non-null TimeSpan constant. ExecuteInMemory
 * throws NotSupportedException, so the operator cannot be evaluated over an in-memory sequence.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;

namespace Aldator.Client.QuerySupport.Parsing.ResultOperators
{
    /// <summary>
    /// An operator used to indicate that results should be pass to client-side code executed in the user-domain.
    /// <p>
    /// This operator does
    /// not perform any transformation of its own, and simply acts as a marker for the custom visitors that are executed
    /// for the remotion query visitor. The actual Transformation is done in the client runtime environment.
    /// </summary>
    internal class InvokeActionResultOperator : SequenceTypePreservingResultOperatorBase
    {
        private Expression _timeout;
        private Expression _invokeParam;
        private Expression _evalMethod;
        
        /// <summary>
        /// Assigns through the property setters so that construction applies the same null and type
        /// checks as TransformExpressions.
        /// </summary>
        internal InvokeActionResultOperator(
            Expression timeout, Expression param, Expression evalMethod)
        {
            Timeout = timeout;
            InvokeParam = param;
            EvalMethod = evalMethod;
        }

        public Expression Timeout
        {
            get { return _timeout; }
            private set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                if (value.NodeType != ExpressionType.Constant)
                {
                    throw new ArgumentException(String.Format("Expected a ConstantExpression, got a {0} expression.", value.NodeType));
                }
                // Because TimeSpan is a struct, only an expression whose type is TimeSpan itself
                // passes this check.
                if (!typeof(TimeSpan).IsAssignableFrom(value.Type))
                {
                    throw new ArgumentException(String.Format(
                        "The value expression returns '{0}', an expression returning 'TimeSpan' was expected.", value.Type));
                }
                _timeout = value;
            }
        }

        public Expression InvokeParam
        {
            get { return _invokeParam; }
            private set
            {
                _invokeParam = value ??
                               throw new ArgumentNullException("value");
            }
        }

        public Expression EvalMethod
        {
            get { return _evalMethod; }
            private set
            {
                _evalMethod = value ??
                              throw new ArgumentNullException("value");
            }
        }

        public override ResultOperatorBase Clone(CloneContext cloneContext)
        {
            // Passes the current expression instances, so the clone and the original refer to the
            // same expression objects.
            return new InvokeActionResultOperator(Timeout, InvokeParam, EvalMethod);
        }

        public override StreamedSequence ExecuteInMemory<T>(StreamedSequence input)
        {
            throw new NotSupportedException();
        }

        public override void TransformExpressions(Func<Expression, Expression> transformation)
        {
            // Each transformed expression goes back through its setter. A transformation that
            // returns null or a non-constant timeout therefore throws instead of storing an
            // invalid value.
            Timeout = transformation(Timeout);
            InvokeParam = transformation(InvokeParam);
            EvalMethod = transformation(EvalMethod);
        }

        public override string ToString()
        {
            // The cast cannot fail, because the Timeout setter only accepts constant expressions.
            return $"Invoke({((ConstantExpression) Timeout).Value}," +
                   $"{InvokeParam}," +
                   $"{EvalMethod})";
        }
    }
}
