namespace Aldator.Client
{
    using System;

    /// <summary>
    /// An operation on the AldaTor store did not complete in time.
    /// </summary>
    public class TimeoutException : AldatorException
    {
        public TimeoutException(string message)
            : base(message)
        {
        }

        public TimeoutException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
