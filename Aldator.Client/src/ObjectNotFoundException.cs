namespace Aldator.Client
{
    /// <summary>
    /// The object is not in the store.
    /// </summary>
    public class ObjectNotFoundException : AldatorException
    {
        public ObjectNotFoundException()
            : base("The object was not found in the store.")
        {
        }

        public ObjectNotFoundException(string operation, string name)
            : base(FormatMessage(operation, "object not found", name))
        {
        }
    }
}
