using System.Collections.Generic;
using System.Threading.Tasks;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Abstract class that represents an alert provider. An alert provider can be used to send alerts
    /// to monitoring systems.
    /// </summary>
    public abstract class AlertProvider
    {
        /// <summary>The method defined by a subclass to implement sending alert to a provider.</summary>
        /// <param name="title">The title of the object that generated the alert.</param>
        /// <param name="severity">The alert severity.</param>
        /// <param name="message">The alert message.</param>
        /// <param name="optionalInstanceProperties">Optional keys and values that will be accessible from the custom instance properties
        /// of the generated alert. Providers that do not natively support these properties will send them as JSON in the message body.</param>
        public abstract Task SendAlertAsync(string title, string severity, string message, Dictionary<string, string> optionalInstanceProperties);
    }
}
