namespace Aldator.Client
{
    /// <summary>
    /// The store's license does not allow the operation.
    /// </summary>
    public class NotLicensedException : AldatorException
    {
        public NotLicensedException()
            : base("The AldaTor store is not licensed for this operation.")
        {
        }
    }
}
