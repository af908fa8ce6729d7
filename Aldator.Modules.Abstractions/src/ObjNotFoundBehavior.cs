namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// Defines the behavior of API calls when an object is not found on the grid.
    /// </summary>
    public enum ObjNotFoundBehavior
    {
        /// <summary>
        /// Do not create an object if one is not found. This is the default.
        /// </summary>
        DoNotCreate,

        /// <summary>
        /// Create the object using the <see cref="ApiProcessor.CreateObject(string, string)"/> method if an object is not found.
        /// The <see cref="ApiProcessor"/> must define the <see cref="ApiProcessor.CreateObject(string, string)"/> method
        /// to support this feature.
        /// </summary>
        Create
    }
}
