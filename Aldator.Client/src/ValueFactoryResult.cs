using System.Collections.Generic;

namespace Aldator.Client
{
    /// <summary>
    /// Value returned by a value factory for ReadOrAdd and load-object handlers, with the policy and
    /// tags to add it with. A null value means the object does not exist.
    /// </summary>
    /// <typeparam name="TValue">Type of the value.</typeparam>
    public class ValueFactoryResult<TValue>
    {
        /// <summary>
        /// Creates a result that adds the value with the cache's default policy and no tags.
        /// </summary>
        public ValueFactoryResult(TValue valueToAdd)
            : this(valueToAdd, null, null)
        {
        }

        /// <summary>
        /// Creates a result that adds the value with the given policy (null for the cache default) and tags.
        /// </summary>
        public ValueFactoryResult(TValue valueToAdd, CreatePolicy createPolicy, IEnumerable<string> tags)
        {
            ValueToAdd = valueToAdd;
            CreatePolicy = createPolicy;
            Tags = tags;
        }

        public TValue ValueToAdd { get; }
        public CreatePolicy CreatePolicy { get; }
        public IEnumerable<string> Tags { get; }
    }
}
