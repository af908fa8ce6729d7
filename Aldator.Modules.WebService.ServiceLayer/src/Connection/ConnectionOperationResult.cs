using System.Collections.Generic;
using System.Net;

namespace Aldator.Modules.WebService.ServiceLayer.Connection
{
    /// <summary>
    /// Data class for storing operation result information.
    /// </summary>
    public class ConnectionOperationResult
    {
        /// <summary>
        /// HTTP result code for the operation.
        /// </summary>
        public HttpStatusCode Result { get; set; }
        /// <summary>
        /// List of operations that were successful, such as a list of modified properties.
        /// </summary>
        public List<string> Successes { get; set; }
        /// <summary>
        /// List of errors that occured during the operation.
        /// </summary>
        public List<OperationError> Errors { get; set; }
    }

    /// <summary>
    /// Data class that holds information about an operation error.
    /// </summary>
    public class OperationError
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string Message { get; set; }
    }

}
