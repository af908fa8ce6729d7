/*
 * Read-only pair of a processing outcome and result bytes; the constructor stores the array
 * reference as given, without copying it.
 */
using System.Buffers;

namespace Aldator.Modules.Abstractions
{
    public readonly struct InvokeResult 
    {
        public InvokeResult(ProcessingResult processingResult, byte[] resultBytes)
        {
            this.ProcessingResult = processingResult;
            ResultBytes = resultBytes;
        }

        public ProcessingResult ProcessingResult { get; init; }
        /// <summary>
        /// In default(InvokeResult) this is null and ProcessingResult is DoUpdate.
        /// </summary>
        public byte[] ResultBytes { get; init; }
    }
}
