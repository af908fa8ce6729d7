using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace AzureWatchdogService
{
    /// <summary>
    /// MaintenanceEventDictionary - Dictionary with ScheduledEvent EventId as the key
    /// </summary>
    public class MaintenanceEventDictionary : KeyedCollection<string, ScheduledEvent>
    {
        /// <summary>
        /// Initialize dictionary from ScheduledEventsDocument
        /// </summary>
        /// <param name="scheduledEventsDocument"></param>
        public MaintenanceEventDictionary(ScheduledEventsDocument scheduledEventsDocument)
        {
            foreach (ScheduledEvent ev in scheduledEventsDocument.Events)
            {
                this.Add(ev);
            }
        }

        /// <summary>
        /// GetKeyForItem - indexer function
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        protected override string GetKeyForItem(ScheduledEvent item)
        {
            return item.EventId;
        }
    }
}
