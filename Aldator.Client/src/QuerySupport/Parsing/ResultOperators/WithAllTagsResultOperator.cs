using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;

namespace Aldator.Client.QuerySupport.Parsing.ResultOperators
{
    internal class WithAllTagsResultOperator : SequenceTypePreservingResultOperatorBase
    {
        private Expression _tags;

        public WithAllTagsResultOperator(Expression tags)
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
            return new WithAllTagsResultOperator(Tags);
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
            return "WithAllTags(" + WithTagsResultOperator.FormatTags(Tags) + ")";
        }
    }

    internal class WithTagsResultOperator : SequenceTypePreservingResultOperatorBase
    {
        private Expression _tagsSet;
        private Expression _tagsNotSet;

        public WithTagsResultOperator(Expression tagsSet, Expression tagsNotSet)
        {
            TagsSet = tagsSet;
            TagsNotSet = tagsNotSet;
        }

        public Expression TagsSet
        {
            get => _tagsSet;
            private set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (!typeof(IEnumerable<string>).IsAssignableFrom(value.Type))
                    throw new ArgumentException(string.Format("The value expression returns '{0}', an expression returning 'IEnumerable<string>' was expected.", value.Type));
                _tagsSet = value;
            }
        }

        public Expression TagsNotSet
        {
            get => _tagsNotSet;
            private set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                if (!typeof(IEnumerable<string>).IsAssignableFrom(value.Type))
                    throw new ArgumentException(string.Format("The value expression returns '{0}', an expression returning 'IEnumerable<string>' was expected.", value.Type));
                _tagsNotSet = value;
            }
        }

        public override ResultOperatorBase Clone(CloneContext cloneContext)
        {
            return new WithTagsResultOperator(TagsSet, TagsNotSet);
        }

        public override StreamedSequence ExecuteInMemory<T>(StreamedSequence input)
        {
            throw new NotSupportedException();
        }

        public override void TransformExpressions(Func<Expression, Expression> transformation)
        {
            TagsSet = transformation(TagsSet);
            TagsNotSet = transformation(TagsNotSet);
        }
        public override string ToString()
        {
            return "WithTags(" + FormatTags(TagsSet) + "," + FormatTags(TagsNotSet) + ")";
        }

        internal static string FormatTags(Expression tags)
        {
            if (tags is ConstantExpression constantExpression)
            {
                if (constantExpression.Value is IEnumerable<string> strings)
                {
                    return strings.Aggregate(new System.Text.StringBuilder(), (sb, s) => (sb.Length > 0 ? sb.Append(", ") : sb).Append('\"').Append(s).Append('\"')).ToString();
                }
            }
            return tags.ToString();
        }
    }
}
