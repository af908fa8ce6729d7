namespace Aldator.Client
{
    /// <summary>
    /// Operation id and payload passed to a single-object invoke handler.
    /// </summary>
    public class SingleObjectInvokeArgs
    {
        internal SingleObjectInvokeArgs(string operationId, byte[] bytes)
        {
            OperationId = operationId;
            Bytes = bytes;
        }

        /// <summary>
        /// Name of the operation the caller invoked.
        /// </summary>
        public string OperationId { get; }

        /// <summary>
        /// Application-defined payload sent by the caller.
        /// </summary>
        public byte[] Bytes { get; }
    }
}
