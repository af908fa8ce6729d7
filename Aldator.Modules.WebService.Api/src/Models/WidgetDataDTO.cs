/*
 * Base for widget payloads, giving each one a required name and chartType in the serialized data
 * contract.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.Api.Models
{
	[DataContract]
    public abstract class WidgetDataDTO
	{
		[Required]
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[Required]
		[DataMember(Name = "chartType")]
		public string ChartType { get; set; }
	}
}
