namespace Aldator.Client
{
    /// <summary>
    /// An event handler could not complete its work.
    /// </summary>
    public class EventHandlerException : AldatorException
    {
        public EventHandlerException(string message)
            : base(message)
        {
        }
    }
}
