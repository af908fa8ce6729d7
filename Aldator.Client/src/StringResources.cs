namespace Aldator.Client
{
    static class StringResources
    {
        public const string ERR_LocalServiceUnavailable = "The local AldaTor service is unavailable.";
    }
}
