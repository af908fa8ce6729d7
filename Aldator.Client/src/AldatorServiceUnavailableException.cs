namespace Aldator.Client
{
    using System;

    /// <summary>
    /// The AldaTor service cannot be reached.
    /// </summary>
    public class AldatorServiceUnavailableException : AldatorException
    {
        public AldatorServiceUnavailableException(string message)
            : base(message)
        {
        }

        public AldatorServiceUnavailableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public AldatorServiceUnavailableException(Exception innerException)
            : base("The AldaTor service is unavailable.", innerException)
        {
        }
    }
}
