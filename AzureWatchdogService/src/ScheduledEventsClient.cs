/*
 * Connects to the Azure instance metadata service, reads the VM's scheduled maintenance events and
 * posts approvals that let them start early. ConnectAsync first tries the configured or default
 * address by fetching the VM name, then falls back to a DHCP-discovered address, retrying every 30
 * seconds for about ten minutes. Each client holds one HttpClient carrying the Metadata header and
 * two URIs built from the chosen address. Events are returned either as the raw document or as a
 * MaintenanceEventDictionary keyed by EventId. Approvals are serialized and posted to the same
 * scheduled events URI.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AzureWatchdogService.MetadataEndpointDiscovery;
using Serilog;
using Newtonsoft.Json;

namespace AzureWatchdogService
{
    /// <summary>
    /// ScheduledEventsClient - GET and PUT operations for Azure Scheduled Events service
    /// 
    /// https://docs.microsoft.com/en-us/rest/api/compute/virtualmachines/virtualmachinescheduledevents
    /// </summary>
    public class ScheduledEventsClient
    {
        private readonly HttpClient _httpClient;
        private readonly Uri _scheduledEventsEndpoint;
        private readonly Uri _instanceNameEndpoint;

        /// <summary>
        /// ConnectAsync - obtain endpoint information and connect client
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public static async Task<(ScheduledEventsClient client, string azureResourceName)> ConnectAsync(CancellationToken cancellationToken)
        {
            // The deadline is checked only after a full pass and its 30-second delay, so at least
            // one pass always runs and the last pass may start just before the ten minutes are up.
            int retryMinutes = 10;
            var timesUpAt = DateTime.UtcNow.AddMinutes(retryMinutes);
            do
            {
                // try default address first
                try
                {
                    // On the default address, reading the VM name serves as the connectivity test,
                    // and the name is returned to the caller.
                    var scheduledEventsClient = new ScheduledEventsClient(_defaultMetadataAddress);
                    string resourceName = await scheduledEventsClient.GetAzureResourceNameAsync();
                    return (scheduledEventsClient, resourceName);
                }
                catch (Exception ex)
                {
                    Log.Information("Error accessing Azure metadata service at default address of {DefaultMetadataAddress}. Trying DHCP endpoint discovery.", _defaultMetadataAddress);
                    Log.Debug(ex, "Exception details");
                }

                // discover the address instead
                IPAddress metadataServiceAddress = IPAddress.None;
                try
                {
                    // A null result is turned into an exception so that the catch below logs it
                    // and the loop retries.
                    metadataServiceAddress = MetadataServiceDiscovery.GetDhcpAddress();
                    if (metadataServiceAddress == null)
                    {
                        throw new IOException("Azure metadata service not found.");
                    }
                    var scheduledEventsClient = new ScheduledEventsClient(metadataServiceAddress.ToString());
                    // On the DHCP path, a successful events read serves as the connectivity test
                    // instead, and the resource name is returned as null, so callers must accept a
                    // null name.
                    await scheduledEventsClient.GetScheduledEventsAsync();
                    return (scheduledEventsClient, null);
                }
                catch
                {
                    Log.Information("Unable to discover Azure metadata service via DHCP.");
                }

                // A cancelled token makes this delay throw, which ends ConnectAsync with a
                // cancellation exception rather than the IOException below.
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            } while (DateTime.UtcNow <= timesUpAt);

            throw new IOException($"Unable to connect to Azure metadata service after {retryMinutes} minutes.");
        }

        // instance methods and properties 

        /// <summary>
        /// ScheduledEventsClient - construct an API instance at the specified address
        /// </summary>
        /// <param name="metadataServiceAddress">Address of Azure metadata service</param>
        public ScheduledEventsClient(string metadataServiceAddress)
        {
            _httpClient = new HttpClient();
            // The metadata service rejects requests without this header; setting it once as a
            // default covers every request made through this HttpClient.
            _httpClient.DefaultRequestHeaders.Add("Metadata", "true");

            // Both URIs use plain http with the given address as host and no port; each path
            // carries its own api-version query.
            _scheduledEventsEndpoint = new System.Uri(
                     $"http://{metadataServiceAddress}" +
                     _scheduledEventsEndpointPath);
            _instanceNameEndpoint = new System.Uri(
                     $"http://{metadataServiceAddress}" +
                      _instanceNameEndpointPath);
        }

        public Task<string> GetAzureResourceNameAsync()
        {
            // The format=text query makes the service return the bare name instead of JSON.
            return _httpClient.GetStringAsync(_instanceNameEndpoint);
        }

        public ScheduledEventsDocument GetScheduledEvents()
        {
            // WebClient does not share the HttpClient's default headers, so the Metadata header is
            // added here again.
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Metadata", "true");
                string json = client.DownloadString(_scheduledEventsEndpoint);
                Log.Verbose("GetScheduledEvents downloaded JSON:\r\n{JsonBody}", json);
                return JsonConvert.DeserializeObject<ScheduledEventsDocument>(json);
            }
        }

        /// <summary>
        /// The dictionary constructor adds every event by EventId, so a repeated EventId makes
        /// KeyedCollection throw, and a document with null Events fails inside the foreach.
        /// </summary>
        public async Task<MaintenanceEventDictionary> GetScheduledEventsAsync(CancellationToken ct = default(CancellationToken))
        {
            string json = await _httpClient.GetStringAsync(_scheduledEventsEndpoint);
            Log.Verbose("GetScheduledEventsAsync downloaded JSON:\r\n{JsonBody}", json);
            return new MaintenanceEventDictionary(JsonConvert.DeserializeObject<ScheduledEventsDocument>(json));
        }

        public void ExpediteScheduledEvents(ScheduledEventsApproval approval)
        {
            // An empty or null request list sends nothing, so no request reaches the service.
            if (approval.StartRequests == null || approval.StartRequests.Count == 0)
            {
                Log.Verbose("Approval document is empty.");
                return;
            }

            string payload = JsonConvert.SerializeObject(approval);
            Log.Verbose("Posting approval JSON: {JsonBody}", payload);
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("Metadata", "true");
                client.Headers.Add("Content-Type", "application/json");
                // UploadString with no method argument sends a POST.
                client.UploadString(_scheduledEventsEndpoint, payload);
            }
        }

        public async Task ExpediteScheduledEventsAsync(ScheduledEventsApproval approval, CancellationToken ct = default(CancellationToken))
        {
            if (approval.StartRequests == null || approval.StartRequests.Count == 0)
            {
                Log.Verbose("Approval document is empty.");
                return;
            }

            string payload = JsonConvert.SerializeObject(approval);
            Log.Verbose("Posting approval JSON: {JsonBody}", payload);
            var response = await _httpClient.PostAsync(_scheduledEventsEndpoint, new StringContent(payload, Encoding.UTF8, "application/json"), ct);
            // A non-success status is raised here as an HttpRequestException, so the caller sees a
            // failed approval.
            response.EnsureSuccessStatusCode();
        }

        // end of instance methods

        static private readonly string _defaultMetadataAddress = ConfigurationManager.AppSettings["metadataServiceAddress"] ?? "169.254.169.254";

        static private readonly string _scheduledEventsEndpointPath =
                   "/metadata/scheduledevents?api-version=2019-08-01";

        static private readonly string _instanceNameEndpointPath =
                   "/metadata/instance/compute/name?api-version=2020-12-01&format=text";
    }

    /// <summary>
    /// ScheduledEventsDocument - POCO to hold the JSON payload for Scheduled Events data
    /// </summary>
    [DataContract]
    public class ScheduledEventsDocument
    {
        [DataMember]
        public string DocumentIncarnation { get; set; }

        [DataMember]
        public List<ScheduledEvent> Events { get; set; }
    }

    /// <summary>
    /// ScheduledEvent - POCO to hold the JSON payload for a scheduled event and allow deserialization.
    /// </summary>
    [DataContract]
    public class ScheduledEvent
    {
        [DataMember]
        public string EventId { get; set; }

        [DataMember]
        public string EventStatus { get; set; }

        [DataMember]
        public string EventType { get; set; }

        [DataMember]
        public string ResourceType { get; set; }

        [DataMember]
        public List<string> Resources { get; set; }

        /// <summary>
        /// Nullable, so an event whose JSON has no start time or a null start time still
        /// deserializes.
        /// </summary>
        [DataMember]
        public DateTime? NotBefore { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string EventSource { get; set; }
    }
}
