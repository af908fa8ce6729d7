/*
 * Abstract alert sink; implementations send a titled alert with a string severity, a message and
 * an optional, nullable property map.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    public abstract class AlertProvider
    {
        public abstract Task SendAlertAsync(string title, string severity, string message, Dictionary <string, string>? optionalInstanceProperties);
    }
}
