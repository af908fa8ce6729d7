namespace Aldator.Client
{
    /// <summary>
    /// The object is locked by another client.
    /// </summary>
    public class ObjectLockedException : AldatorException
    {
        public ObjectLockedException(string operation, string name)
            : base(FormatMessage(operation, "object locked", name))
        {
        }
    }
}
