/*
 * Turns a LINQ where-clause expression tree into a tree of QueryExpression nodes by walking it
 * with a visitor that keeps each node's translation in one field. Every recursive step goes
 * through GetQueryExpression, which saves that field, visits a child, reads what the child wrote
 * and restores the field, so nested visits cannot overwrite a parent's pending value. Logical
 * operators, comparisons, Not, int conversions, constants, member accesses, a few string and Guid
 * methods found through a static registry, span-based Contains over an in-memory collection, and
 * subqueries are translated. Most other node kinds end in NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;

using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Parsing;

using Aldator.Client.QuerySupport.Generation;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Parsing.Visitors
{
    /// <summary>
    /// Translates .NET expressions into <see cref="QueryExpression"/>  objects.
    /// </summary>
    internal class PredicateVisitor : ThrowingExpressionVisitor, IPartialEvaluationExceptionExpressionVisitor
    {
        /// <summary>
        /// Translates a LINQ where-clause (a <see cref="Expression"/> representing a boolean calculation over object properties) into
        /// an expression that can be evaluated in native code to compute, for an object, whether the predicate matches the object.
        /// </summary>
        public static QueryExpression TranslatePredicateExpression(QueryContext queryContext, Expression predicate)
        {
            // A fresh visitor per call keeps the result slot from being shared between
            // translations.
            var visitor = new PredicateVisitor(queryContext);

            return visitor.GetQueryExpression(predicate);
        }

        /// <summary>
        /// Supplies the IndexedPropertiesManager for member accesses, the where clause quoted in
        /// error messages and the context passed on to subquery translation.
        /// </summary>
        private QueryContext QueryContext { get; }

        /// <summary>
        /// Result slot for the node currently being visited; each Visit override writes it, and
        /// only GetQueryExpression reads it.
        /// </summary>
        private QueryExpression _queryExpression;

        private PredicateVisitor(QueryContext queryContext)
        {
            QueryContext = queryContext;
        }

        private QueryExpression GetQueryExpression(Expression linqExpression)
        {
            // Saving and restoring lets a parent translate several children in turn. For `a && b`,
            // VisitBinary gets A and then B through two nested calls, each leaving the slot as it
            // found it, then writes And(A, B) for its own caller to read.
            var savedExpression = _queryExpression;
            try
            {
                // Clearing first means a node whose visit writes nothing yields null rather than
                // the parent's stale value.
                _queryExpression = null;
                Visit(linqExpression);
                return _queryExpression;
            }
            finally
            {
                _queryExpression = savedExpression;
            }
        }

        /// <summary>
        /// Maps LINQ comparison node types to query operators; VisitBinary looks up only the four
        /// ordering types here, while Equal and NotEqual go through GetEqualsExpression.
        /// </summary>
        private static Dictionary<ExpressionType, ComparisonOperator> _linqToQEComparisonOperator =
            new Dictionary<ExpressionType, ComparisonOperator>()
            {
                { ExpressionType.GreaterThan,      ComparisonOperator.GreaterThan },
                { ExpressionType.GreaterThanOrEqual,ComparisonOperator.GreaterOrEqual },
                { ExpressionType.Equal,            ComparisonOperator.Equal },
                { ExpressionType.NotEqual,         ComparisonOperator.NotEqual },
                { ExpressionType.LessThanOrEqual,  ComparisonOperator.LessOrEqual },
                { ExpressionType.LessThan,         ComparisonOperator.LessThan },
            };

        private static ComparisonOperator GetComparisonOperator(ExpressionType linqExpressionType)
        {
            if (_linqToQEComparisonOperator.TryGetValue(linqExpressionType, out ComparisonOperator qeComparisonOperator))
                return qeComparisonOperator;
            // Node types missing from the table raise NotSupportedException naming the operator.
            throw new NotSupportedException($"Comparisons with the {linqExpressionType} operator are not supported");
        }

        protected override Expression VisitUnary(UnaryExpression expression)
        {
            switch (expression.NodeType)
            {
                case ExpressionType.Not:
                    // The operand is translated in its own nested call and then wrapped.
                    _queryExpression = new NotExpression(GetQueryExpression(expression.Operand));
                    break;

                // Only a conversion to int passes through, and it is dropped: the operand's
                // translation stands for the converted value. Any other conversion falls to
                // default and throws.
                case ExpressionType.Convert:
                    if (expression.Type == typeof(int))
                        _queryExpression = GetQueryExpression(expression.Operand);
                    else
                        goto default;
                    break;

                default:
                    throw new NotSupportedException($"Unary {expression.NodeType} operation not supported (near {expression.Operand}).");
            }

            return expression;
        }

        protected override Expression VisitBinary(BinaryExpression linqExpression)
        {
            // Both operands are translated before the operator is checked, so an error inside an
            // operand surfaces before the unsupported-operator error.
            var left  = GetQueryExpression(linqExpression.Left);
            var right = GetQueryExpression(linqExpression.Right);

            switch (linqExpression.NodeType)
            {
                case ExpressionType.AndAlso:
                    _queryExpression = new AndExpression(left, right);
                    break;

                case ExpressionType.OrElse:
                    _queryExpression = new OrExpression(left, right);
                    break;

                case ExpressionType.GreaterThan:
                case ExpressionType.GreaterThanOrEqual:
                case ExpressionType.LessThan:
                case ExpressionType.LessThanOrEqual:
                    // For a call such as `s.CompareTo("x") > 0`, the left side here is the
                    // CompareArgsHolder built by a compare handler, and the right is the literal
                    // 0.
                    _queryExpression = new CompareValuesExpression(left, right, GetComparisonOperator(linqExpression.NodeType));
                    break;

                case ExpressionType.Equal:
                    _queryExpression = GetEqualsExpression(left, right);
                    break;

                case ExpressionType.NotEqual:
                    _queryExpression = new NotExpression(GetEqualsExpression(left, right));
                    break;

                // The slot was cleared by the GetQueryExpression that dispatched this node and
                // restored by the operand calls, so these node types translate to null.
                case ExpressionType.IsTrue:
                case ExpressionType.IsFalse:
                    break;

                default:
                    throw new NotSupportedException($"Binary {linqExpression.NodeType} operations not supported.");
            }

            return linqExpression;
        }

        /// <summary>
        /// Reached when the partial evaluator replaced a subexpression that threw while being
        /// evaluated; the message quotes the whole where clause, the failing subexpression and the
        /// exception type, and keeps the exception as inner exception.
        /// </summary>
        public Expression VisitPartialEvaluationException(PartialEvaluationExceptionExpression partialEvaluationExceptionExpression)
        {
            throw new Exception($"Unable to translate expression {QueryContext.TranslatorResult.WhereClauseExpression}: {partialEvaluationExceptionExpression.EvaluatedExpression} throws {partialEvaluationExceptionExpression.Exception.GetType().Name}", partialEvaluationExceptionExpression.Exception);
        }

        /// <summary>
        /// Chooses by which sides are terminal values: two terminal values give a hashable compare
        /// when possible, else an Equal comparison; two non-terminal sides give an
        /// EqualsExpression; a mixed pair is rewritten below.
        /// </summary>
        private static QueryExpression GetEqualsExpression(QueryExpression left, QueryExpression right)
        {
            if (left.IsTerminalValue && right.IsTerminalValue)
            {
                if (HashableCompareValuesExpression.IsHashable(left, right))
                    return new HashableCompareValuesExpression(left, right);
                return new CompareValuesExpression(left, right, ComparisonOperator.Equal);
            }
            if (!left.IsTerminalValue && !right.IsTerminalValue)
                return new EqualsExpression(left, right);
            // Otherwise we have an indexed expression vs a constant. Transform it into an indexed expression on one side and a constant true on the other.
            var literalValueSide = left.IsTerminalValue ? left : right;
            var indexedSide      = left.IsTerminalValue ? right : left;
            // A bare indexed property is equated with the outcome of comparing the literal to
            // true.
            if (indexedSide is IndexedPropertyExpression)
                return new EqualsExpression(indexedSide, new CompareValuesExpression(literalValueSide, LiteralExpression.CreateLiteral(true), ComparisonOperator.Equal));
            // Any other non-terminal side is treated as a boolean, so the literal must hold a
            // BoolIndexValue, or these casts throw InvalidCastException. `expr == true` becomes
            // expr, and `expr == false` becomes Not(expr).
            if (((BoolIndexValue)((LiteralExpression)literalValueSide).Value).Value)
                return indexedSide;
            return new NotExpression(indexedSide);
        }

        protected override Expression VisitConstant(ConstantExpression constExpression)
        {
            // The literal keeps the constant's static type alongside its value.
            _queryExpression = new LiteralExpression(constExpression.Type, constExpression.Value);
            return constExpression;
        }

        protected override Expression VisitMember(MemberExpression memberExpression)
        {
            // Only the MemberInfo is used; the expression the member is read from is not visited,
            // so for `x.A.B` only B is mapped.
            _queryExpression = new IndexedPropertyExpression(QueryContext.IndexedPropertiesManager, memberExpression.Member);
            return memberExpression;
        }

        /// <summary>
        /// Filled once by the static constructor and looked up by the exact MethodInfo of each
        /// call.
        /// </summary>
        private static MethodCallExpressionHandlerRegistry<PredicateVisitor> _methodCallHandlers;

        protected override Expression VisitMethodCall(MethodCallExpression expression)
        {
            // Checked before the registry because it matches by name and signature, so a Contains
            // over any element type is accepted.
            if (IsMemoryExtensionsContains(expression))
            {
                _queryExpression = HandleMemoryExtensionsContains(expression);
                return expression;
            }

            _methodCallHandlers.TryGetValue(expression.Method, out Func<PredicateVisitor, MethodCallExpression, QueryExpression> handler);
            // Any method not registered is rejected with its name in the message.
            if (handler == null)
                throw new NotSupportedException($"Unsupported method {expression.Method.Name}");
            _queryExpression = handler(this, expression);
            return expression;
        }

        /// <summary>
        /// Matches a two-parameter System.MemoryExtensions.Contains whose first parameter is
        /// ReadOnlySpan&lt;T&gt;, comparing full names as strings.
        /// </summary>
        private static bool IsMemoryExtensionsContains(MethodCallExpression expression)
        {
            if (expression.Method.Name != "Contains")
                return false;
            var declaringType = expression.Method.DeclaringType;
            if (declaringType == null || declaringType.FullName != "System.MemoryExtensions")
                return false;

            var parameters = expression.Method.GetParameters();
            if (parameters.Length != 2)
                return false;
            if (!parameters[0].ParameterType.IsGenericType)
                return false;
            return parameters[0].ParameterType.GetGenericTypeDefinition().FullName == "System.ReadOnlySpan`1";
        }

        private QueryExpression HandleMemoryExtensionsContains(MethodCallExpression expression)
        {
            var collectionExpr = expression.Arguments[0];
            var valueExpr      = expression.Arguments[1];

            // If evaluating the span argument failed, it arrives wrapped in a
            // PartialEvaluationExceptionExpression; the evaluated expression is taken out, and a
            // single-argument op_Implicit, such as a conversion to a span, is stripped to reach
            // the source collection.
            var unwrappedCollection = collectionExpr;
            
            if (collectionExpr is PartialEvaluationExceptionExpression partialEval)
            {
                unwrappedCollection = partialEval.EvaluatedExpression;
                
                if (unwrappedCollection is MethodCallExpression mce && 
                    mce.Method.Name == "op_Implicit" && 
                    mce.Arguments.Count == 1)
                {
                    unwrappedCollection = mce.Arguments[0];
                }
            }

            if (unwrappedCollection is ConstantExpression constant)
            {
                return HandleCollectionContainsWithConstant(constant, valueExpr);
            }
            
            // Otherwise the collection expression is compiled as a parameterless lambda and
            // invoked to read its current value, for example a field of a captured closure. This
            // fails if the expression depends on the query's own parameter; any failure becomes
            // NotSupportedException, and the underlying exception is not kept.
            try
            {
                var lambda = Expression.Lambda(unwrappedCollection);
                var compiled = lambda.Compile();
                var staticValue = compiled.DynamicInvoke();
                
                // The constant takes the expression's declared type, not the runtime type of the
                // value.
                var constantFromClosure = Expression.Constant(staticValue, unwrappedCollection.Type);
                return HandleCollectionContainsWithConstant(constantFromClosure, valueExpr);
            }
            catch
            {
                throw new NotSupportedException(
                    "Unable to handle Contains operation: the collection must be a constant value from the query closure. " +
                    "Consider using .ToList() on the collection or restructuring the query.");
            }
        }

        private QueryExpression HandleCollectionContainsWithConstant(ConstantExpression collectionExpression, Expression valueExpression)
        {
            // A null value or one that is not IEnumerable is rejected.
            var collection = collectionExpression.Value as IEnumerable;
            if (collection == null)
                throw new NotSupportedException("Contains operation requires an enumerable collection.");

            // The value side is translated once and reused in every item comparison.
            var valueQueryExpression = GetQueryExpression(valueExpression);
            
            // Create equality checks for each item in the collection: value == item1 || value == item2 || ... || value == itemN
            QueryExpression result = null;
            
            // Builds a left-nested chain: items [1, 2, 3] give Or(Or(v == 1, v == 2), v == 3). An
            // empty collection leaves result null, so the literal false is returned.
            foreach (var item in collection)
            {
                // A null item has no runtime type, so its literal is typed as object.
                var itemLiteral = new LiteralExpression(item?.GetType() ?? typeof(object), item);
                var equalsExpr = GetEqualsExpression(valueQueryExpression, itemLiteral);
                
                if (result == null)
                    result = equalsExpr;
                else
                    result = new OrExpression(result, equalsExpr);
            }
            
            return result ?? LiteralExpression.CreateLiteral(false);
        }

        private QueryExpression HandleStringContainsMethod(MethodCallExpression expression)
        {
            // Receiver and argument are both translated, so either may be a property or a literal.
            var objectExpr = GetQueryExpression(expression.Object);
            var argExpr    = GetQueryExpression(expression.Arguments[0]);

            return new StringContainsExpression(objectExpr, argExpr);
        }

        private QueryExpression HandleStringCompareToMethod(MethodCallExpression expression)
        {
            var objectExpr = GetQueryExpression(expression.Object);
            var expArg     = expression.Arguments[0];
            var argExpr    = GetQueryExpression(expArg);

            // The holder carries only the two operands; the enclosing comparison against a
            // literal, handled in VisitBinary, supplies the operator.
            return new CompareArgsHolder(objectExpr, argExpr);
        }

        private QueryExpression HandleStaticStringCompareMethod(MethodCallExpression expression)
        {
            // The static form takes both operands from the arguments, as there is no receiver.
            var arg1Expr = GetQueryExpression(expression.Arguments[0]);
            var arg2Expr = GetQueryExpression(expression.Arguments[1]);

            return new CompareArgsHolder(arg1Expr, arg2Expr);
        }

        private QueryExpression HandleGuidCompareToMethod(MethodCallExpression expression)
        {
            // Same shape as the string CompareTo handler, for Guid receivers.
            var objectExpr = GetQueryExpression(expression.Object);
            var expArg     = expression.Arguments[0];
            var argExpr    = GetQueryExpression(expArg);

            return new CompareArgsHolder(objectExpr, argExpr);
        }

        protected override Expression VisitSubQuery(Remotion.Linq.Clauses.Expressions.SubQueryExpression expression)
        {
            // Nested query models are translated by ContainsSubQueryModelVisitor with the same
            // context.
            _queryExpression = ContainsSubQueryModelVisitor.GenerateQuery(QueryContext, expression.QueryModel);

            return expression;
        }

        protected override Exception CreateUnhandledItemException<T>(T unhandledItem, string visitMethod)
        {
            // Throws directly rather than returning the exception, so the base visitor never
            // receives it.
            throw new NotSupportedException($"{typeof(T).Name} is not currently not supported in {typeof(PredicateVisitor).Name}.");
        }

        static PredicateVisitor()
        {
            // Each sample lambda names the method to match: string.Contains(string),
            // string.CompareTo(string), the static string.Compare(string, string) and
            // Guid.CompareTo(Guid). Each is paired with a handler that forwards to the matching
            // Handle method on the visitor that found the call.
            _methodCallHandlers = new MethodCallExpressionHandlerRegistry<PredicateVisitor>();
            _methodCallHandlers.Add<string>((s) => s.Contains(null),  (pv, mce) => pv.HandleStringContainsMethod(mce));
            _methodCallHandlers.Add<string>((s) => s.CompareTo(null), (pv, mce) => pv.HandleStringCompareToMethod(mce));
            _methodCallHandlers.Add<string>((s) => string.Compare(null, null), (pv, mce) => pv.HandleStaticStringCompareMethod(mce));
            _methodCallHandlers.Add<Guid>((g) => g.CompareTo(default(Guid)), (pv, mce) => pv.HandleGuidCompareToMethod(mce));
        }
    }
}
