using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Modules.WebService.Api.Models
{
    [DataContract]
    public class TimeSeriesWidgetDataDTO : WidgetDataDTO
    {
        [Required]
        [DataMember(Name = "data")]
        public PanelData Data { get; set; }
    }

    /// <summary>
    /// Keyed collection on name so that series can easily be updated.
    /// </summary>
    public class PanelData : System.Collections.ObjectModel.KeyedCollection<string, TimeSeries>
    {
        protected override string GetKeyForItem(TimeSeries item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            return item.Name;
        }
    }

    [DataContract]
    public class TimeSeries
    {
        /// <summary>
        /// Name property required for keyed collection
        /// </summary>
        [Required]
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Colection of data items, key value pairs where the key is an alias for a particular group type,
        /// 'KPI', 'Target', 'Limit', etc
        /// </summary>
        [Required]
        [DataMember(Name = "data")]
        public Dictionary<string, decimal> Data { get; set; }
    }
}
