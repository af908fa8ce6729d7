/*
 * Immutable value returned from a module invocation. It pairs the object's disposition with
 * optional reply bytes for the API caller.
 */
namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// The result of invoking a module method, which will cause a side effect on a logical data object
    /// and produce a result.
    /// </summary>
    public readonly struct InvokeResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InvokeResult"/> struct.
        /// </summary>
        /// <param name="processingResult">The processing result.</param>
        /// <param name="resultBytes">The result bytes.</param>
        public InvokeResult(ProcessingResult processingResult, byte[]? resultBytes)
        {
            // default(InvokeResult) skips this constructor and leaves ProcessingResult at 0, which
            // is DoUpdate.
            ProcessingResult = processingResult;
            // The array reference is kept, not copied, so changing the array later changes what
            // the caller receives. Null sends nothing back.
            ResultBytes = resultBytes;
        }

        /// <summary>
        /// The processing result required by Aldator. The action of this result must be fulfilled
        /// after the operation is complete.
        /// </summary>
        /// <value>The processing result.</value>
        public ProcessingResult ProcessingResult { get; init; }

        /// <summary>
        /// An optional result to return to the API caller as a result of the invocation. If null, nothing
        /// is returned to the API caller.
        /// </summary>
        /// <value>The result bytes.</value>
        public byte[]? ResultBytes { get; init; }
    }
}
