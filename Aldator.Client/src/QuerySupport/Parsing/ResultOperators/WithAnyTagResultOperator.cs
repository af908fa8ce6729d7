using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;

namespace Aldator.Client.QuerySupport.Parsing.ResultOperators
{
    internal class WithAnyTagResultOperator : SequenceTypePreservingResultOperatorBase
    {
        private Expression _tags;

        public WithAnyTagResultOperator(Expression tags)
        {
            Tags = tags;
        }

        public Expression Tags
        {
            get => _tags;
            private set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (!typeof(IEnumerable<string>).IsAssignableFrom(value.Type))
                    throw new ArgumentException(string.Format("The value expression returns '{0}', an expression returning 'IEnumerable<string>' was expected.", value.Type));
                _tags = value;
            }
        }

        public override ResultOperatorBase Clone(CloneContext cloneContext)
        {
            return new WithAnyTagResultOperator(Tags);
        }

        public override StreamedSequence ExecuteInMemory<T>(StreamedSequence input)
        {
            throw new NotSupportedException();
        }

        public override void TransformExpressions(Func<Expression, Expression> transformation)
        {
            Tags = transformation(Tags);
        }

        public override string ToString()
        {
            return "WithAnyTag(" + WithTagsResultOperator.FormatTags(Tags) + ")";
        }
    }
}
