/*
 * Logging contract with info and warning levels that take message templates with arguments, plus
 * error and critical levels that also carry an exception.
 */
namespace Aldator.Modules.WebService.Api.Services
{
    public interface IServiceEventLogger
    {
        void Info(string message, params object[] args);

        void Warning(string message, params object[] args);

        void Error(Exception ex, string message, params object[] args);

        void Critical(Exception ex, string message, params object[] args);
    }
}
