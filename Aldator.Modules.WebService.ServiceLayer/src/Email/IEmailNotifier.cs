/*
 * Sends email either to a recipient that the implementation chooses or to caller-given addresses,
 * and reports whether it is configured along with a list of configuration errors.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
namespace Aldator.Modules.WebService.ServiceLayer.Email;

public interface IEmailNotifier
{
    Task SendEmailToAldatorAsync(string subject, string emailBody);
    Task SendEmailToEndUserAsync(string subject, string emailBody, params string[] to);
    bool IsConfigured { get; }
    List<string> ConfigurationErrors { get; }
}
