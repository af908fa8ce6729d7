namespace Aldator.Client
{
    /// <summary>
    /// The server answered an event connection as belonging to another client.
    /// </summary>
    public class WrongClientException : AldatorException
    {
        public WrongClientException()
            : base("The event connection belongs to another client.")
        {
        }
    }
}
