/*
 * Carries what ReduceApiProcessor.Evaluate returns for one object. The ProcessingResult decides
 * whether that object is updated, left as is or removed. The accumulator is later merged by Reduce
 * with the accumulators of the other objects.
 */
namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Represents the results of an "eval" function on a logical data object. This is primarily combined with the
    /// result of a "reduce" function to produce the final result of an API call.
    /// </summary>
    /// <typeparam name="TAccumulator">The type of the accumulator that is paired with the logical data object
    /// </typeparam>
    public class EvalResult<TAccumulator>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="EvalResult{TAccumulator}"/> class.
        /// </summary>
        /// <param name="processingResult">The <see cref="ProcessingResult"/>.</param>
        /// <param name="result">The result.</param>
        public EvalResult(ProcessingResult processingResult, TAccumulator result)
        {
            // Both values are stored as given, with no checks. ProcessingResult can still be
            // replaced in an object initializer afterwards because its setter is init.
            ProcessingResult = processingResult;
            // Result has no setter, so this constructor is the only place it is assigned. Passing
            // null means no accumulator is combined or sent back to the caller.
            Result = result;
        }

        /// <summary>
        /// The processing result required by Aldator. The action of this result must be fulfilled
        /// after the operation is complete.
        /// </summary>
        /// <value>The processing result.</value>
        public ProcessingResult ProcessingResult { get; init; }

        /// <summary>
        /// An accumulator that will be combined with the accumulators of all cached objects to produce
        /// the final output of an operation. This value may be null to indicate that no accumulator should
        /// be combined or sent back to the API caller.
        /// </summary>
        /// <value>The result.</value>
        public TAccumulator Result { get; }
    }
}
