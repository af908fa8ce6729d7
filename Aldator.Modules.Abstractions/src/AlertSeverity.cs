namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Defines alert severity levels.
    /// </summary>
    public enum AlertSeverity
    {
        /// <summary>
        /// Unassigned values default to Info (zero), not None.
        /// </summary>
        Info,
        Warning,
        Error,
        None
    }
}
