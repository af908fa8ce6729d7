namespace Aldator.Client
{
    using System;
    using Aldator.Client.Net;

    /// <summary>
    /// An operation on the AldaTor store failed.
    /// </summary>
    public class AldatorException : Exception
    {
        /// <summary>
        /// Creates an exception for an operation that failed with an error code.
        /// </summary>
        /// <param name="operation">The operation that failed.</param>
        /// <param name="errorCode">The error code returned.</param>
        /// <param name="key">The key (or other name) the operation worked on.</param>
        public AldatorException(string operation, int errorCode, string key)
            : base(FormatMessage(operation, ((ErrorCode)errorCode).ToString(), key))
        {
        }

        protected AldatorException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }

        private protected static string FormatMessage(string operation, string reason, string key)
        {
            return string.IsNullOrEmpty(key)
                ? $"The {operation} operation failed: {reason}."
                : $"The {operation} operation on '{key}' failed: {reason}.";
        }

        /// <summary>
        /// Returns the exception that matches an error code.
        /// </summary>
        internal static AldatorException GetException(string operation, int errorCode, string key)
        {
            switch ((ErrorCode)errorCode)
            {
                case ErrorCode.ObjectNotFound:
                    return new ObjectNotFoundException(operation, key);
                case ErrorCode.ObjectLocked:
                    return new ObjectLockedException(operation, key);
                case ErrorCode.NotReady:
                    return new NotReadyException(FormatMessage(operation, "the store is not ready", key));
                case ErrorCode.CantConnect:
                    return new AldatorServiceUnavailableException(FormatMessage(operation, "the store cannot be reached", key));
                case ErrorCode.NotLicensed:
                    return new NotLicensedException();
                case ErrorCode.WrongClient:
                    return new WrongClientException();
                case ErrorCode.Timeout:
                    return new TimeoutException(FormatMessage(operation, "timed out", key));
                default:
                    return new AldatorException(operation, errorCode, key);
            }
        }
    }
}
