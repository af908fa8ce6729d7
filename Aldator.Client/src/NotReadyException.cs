namespace Aldator.Client
{
    /// <summary>
    /// The store is not ready yet, for example while hosts join; the operation may be retried.
    /// </summary>
    public class NotReadyException : AldatorException
    {
        public NotReadyException(string message)
            : base(message)
        {
        }

        public NotReadyException(string operation, string message)
            : base($"The {operation} operation failed: {message}")
        {
        }
    }
}
