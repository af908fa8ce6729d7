using System;
using System.Linq.Expressions;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;

namespace Aldator.Client.QuerySupport.Parsing.ResultOperators
{
	/// <summary>
	/// Represents the invoke operation in .NET code.
	/// </summary>
	internal class InvokeFilterResultOperator : SequenceTypePreservingResultOperatorBase
	{
		private Expression _timeout;
		private Expression _invokeParam;
		private Expression _predicate;

		public InvokeFilterResultOperator(Expression timeout, Expression invokeParam, Expression predicate)
		{
			this._timeout = timeout;
			this._invokeParam = invokeParam;
			this._predicate = predicate;
		}

		public Expression Timeout
		{
            get => _timeout;
            private set
			{
				if (value == null)
					throw new ArgumentNullException(nameof(value));
				if (value.NodeType != ExpressionType.Constant)
					throw new ArgumentException(string.Format("Expected a ConstantExpression, got a {0} expression.", value.NodeType));
				if (!typeof(TimeSpan).IsAssignableFrom(value.Type))
					throw new ArgumentException(string.Format("The value expression returns '{0}', an expression returning 'TimeSpan' was expected.", value.Type));
				_timeout = value;
			}
		}

		public Expression InvokeParam
		{
			get => _invokeParam;
            private set => _invokeParam = value ?? throw new ArgumentNullException("value");
        }

        internal Expression Predicate
        {
            get => _predicate;
            private set => _predicate = value ?? throw new ArgumentNullException("value");
        }

		public override ResultOperatorBase Clone(CloneContext cloneContext)
		{
			return new InvokeFilterResultOperator(Timeout, InvokeParam, Predicate);
		}

		public override StreamedSequence ExecuteInMemory<T>(StreamedSequence input)
		{
			throw new NotImplementedException();
		}

        public override void TransformExpressions(Func<Expression, Expression> transformation)
        {
            Timeout = transformation(Timeout);
            InvokeParam = transformation(InvokeParam);
            Predicate = transformation(Predicate);
        }

        public override string ToString()
        {
            return "InvokeFilter(" + ((ConstantExpression)Timeout).Value?.ToString() + "," + InvokeParam?.ToString() + "," + Predicate?.ToString() + ")";
        }
    }
}
