namespace Aldator.Modules.WebService.Messaging.Api.Services
{
    /// <summary>
    /// Outcome of posting messages to a module instance.
    /// </summary>
    public enum SendingResult
    {
        Success,
        NoSuchModuleOrInstance
    }
}
