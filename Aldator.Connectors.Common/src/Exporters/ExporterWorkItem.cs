using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common.Exporters
{
    /// <summary>
    /// Represents a telemetry work item holding tags (name/value pairs) for metrics exporting.
    /// </summary>
    public class ExporterWorkItem
    {
        object _deserializedJsonObject;

        /// <summary>
        /// List of names and values being queued for an associated device for metrics exporting.
        /// </summary>
        public List<Tuple<string, string>> Values { get; private set; } = new List<Tuple<string, string>>();

        /// <summary>
        /// Creates a telemetry work item. The provided deserialized JSON object should be in the data transformation output format.
        /// </summary>
        public ExporterWorkItem(object deserializedJsonObj)
        {
            _deserializedJsonObject = deserializedJsonObj;
            init();
        }

        void init()
        {
            CreateValues();
            GetTimestamp();
        }

        void CreateValues()
        {
            try
            {
                List<Tuple<string, string>> tags = new List<Tuple<string, string>>();
                foreach (dynamic jObj in ((dynamic)_deserializedJsonObject).data[0].values)
                {
                    string group = (string)jObj.group;
                    int value = (int)jObj.value;
                    Tuple<string, string> tag = Tuple.Create(group, value.ToString());
                    tags.Add(tag);
                }
                Values = tags;
            }
            catch (Exception)
            {               
                throw;
            }
        }

        void GetTimestamp()
        {
            try
            {
                Timestamp = (uint)((dynamic)_deserializedJsonObject).data[0].timestamp;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the telemetry timestamp.
        /// </summary>
        public uint Timestamp { get; private set; }
    }
}
