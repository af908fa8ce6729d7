/*
 * Holds one name/argument pair for the connection given by ConnectionId; the name is required, the
 * argument may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace Aldator.Modules.WebService.DataLayer.EfClasses
{
    public partial class ConnectionParameter
    {
        public int ConnectionParameterId { get; set; }
        public int ConnectionId { get; set; }
        [Required]
        public string ParameterName { get; set; }
        public string Argument { get; set; }
    }
}
