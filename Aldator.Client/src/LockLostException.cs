namespace Aldator.Client
{
    /// <summary>
    /// The lock held on the object was lost.
    /// </summary>
    public class LockLostException : AldatorException
    {
        public LockLostException(string operation, string name)
            : base(FormatMessage(operation, "lock lost", name))
        {
        }
    }
}
