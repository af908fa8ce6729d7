namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Defines the color-based severity of an alert sent to the Aldator management UI.
    /// </summary>
    public enum UIAlertSeverity
    {
        /// <summary>
        /// The alert should be sent on an informational channel.
        /// </summary>
        Info,
        /// <summary>
        /// The alert should be sent on a warning channel.
        /// </summary>
        Warning,
        /// <summary>
        /// The alert should be sent on an error channel. API calls that raise this type of alert
        /// will be noted as failed due to application/module code.
        /// </summary>
        Error,
        /// <summary>
        /// No UI alert should be sent
        /// </summary>
        None
    }
}
