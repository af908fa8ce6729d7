namespace Aldator.Client
{
    /// <summary>
    /// Disposition of cached object evaluated by ObjectHandler.SaveToServer
    /// </summary>
#pragma warning disable CS1591 // no need to document intentionally undocumented types
    public enum ObjectDisposition
    {
        Save, Remove
    }
#pragma warning restore
}
