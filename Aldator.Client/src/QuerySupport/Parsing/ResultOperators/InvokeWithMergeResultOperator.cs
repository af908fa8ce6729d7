using System;
using System.Linq.Expressions;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;

namespace Aldator.Client.QuerySupport.Parsing.ResultOperators
{
	/// <summary>
	/// Defines a result operator created from a sequence of input arguments passed and the method to compute
	/// </summary>
	internal class InvokeWithMergeResultOperator : SequenceFromSequenceResultOperatorBase
	{
		private Expression _timeout;
		private Expression _invokeParam;
		private Expression _evalMethod;

		internal InvokeWithMergeResultOperator(Expression timeout, Expression param, Expression evalMethod)
		{
			Timeout = timeout;
			InvokeParam = param;
			EvalMethod = evalMethod;
		}

		public Expression Timeout
		{
			get => _timeout;
            private set
			{
				if (value == null)
					throw new ArgumentNullException(nameof(value));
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

		public Expression EvalMethod
		{
			get => _evalMethod;
            private set
			{
				if (value == null)
					throw new ArgumentNullException(nameof(value));
				if (!typeof(TimeSpan).IsAssignableFrom(value.Type))
					throw new ArgumentException(string.Format("The value expression returns '{0}', an expression returning a delegate type was expected.", value.Type));
				_evalMethod = value;
			}
		}

		public override ResultOperatorBase Clone(CloneContext cloneContext)
		{
			return new InvokeWithMergeResultOperator(Timeout, InvokeParam, EvalMethod);
		}

        public override StreamedSequence ExecuteInMemory<T>(StreamedSequence input)
		{
			throw new NotImplementedException();
		}
        public override IStreamedDataInfo GetOutputDataInfo(IStreamedDataInfo inputInfo)
        {
            throw new NotImplementedException();
        }

        public override void TransformExpressions(Func<Expression, Expression> transformation)
		{
			Timeout = transformation(Timeout);
			InvokeParam = transformation(InvokeParam);
			EvalMethod = transformation(EvalMethod);
        }

        public override string ToString()
        {
            return "Invoke(" + ((ConstantExpression)Timeout).Value?.ToString() + "," + InvokeParam?.ToString() + "," + EvalMethod?.ToString() + ")";
        }
    }
}
