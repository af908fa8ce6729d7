/*
 * Reads host status and issues host commands through a management REST API on the loopback
 * address, at a port fixed in the constructor. Reads stream JSON through Newtonsoft's
 * JsonSerializer into the record types below. The local host's status comes from scanning the full
 * host list rather than from its own endpoint. Commands are posted as plain text, and the response
 * body is parsed into an error record. A single HttpClient serves every call and is released in
 * Dispose, so the client must not be used after disposal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace AzureWatchdogService.AldatorMgtRest
{
    class AldatorMgtRestClient : IDisposable
    {
        /// <summary>
        /// Created once per instance and reused for every request; this instance owns it, and
        /// Dispose releases it.
        /// </summary>
        private HttpClient _httpClient;

        private string _hostListUrl;
        private string _localHostDetailsUrl;
        private ushort _mgtRestPort;

        public AldatorMgtRestClient(ushort mgtRestPort)
        {
            _httpClient = new HttpClient();
            _mgtRestPort = mgtRestPort;
            _hostListUrl = $"http://127.0.0.1:{mgtRestPort}/api/v1/hosts";
            _localHostDetailsUrl = $"http://127.0.0.1:{mgtRestPort}/api/v1/hosts/127.0.0.1";
        }

        public void Dispose()
        {
            _httpClient.Dispose();
        }

        public async Task<IList<HostStatusRecord>> GetHostListAsync(CancellationToken ct)
        {
            // GetStreamAsync throws HttpRequestException on a non-success status, so a failed read
            // surfaces as an exception rather than an empty list.
            using (Stream s = await _httpClient.GetStreamAsync(_hostListUrl))
            using (var sr = new StreamReader(s))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                var serializer = new JsonSerializer();
                // The body must be a JSON array; Newtonsoft matches property names to
                // HostStatusRecord case-insensitively when no exact match exists.
                return serializer.Deserialize<List<HostStatusRecord>>(reader);
            }
        }

        public async Task<HostStatusRecord> GetLocalHostStatusAsync(CancellationToken ct)
        {
            IList<HostStatusRecord> hosts = await GetHostListAsync(ct);

            // The first record flagged IsLocal wins if several are flagged; with none, including
            // an empty list, the loop falls through to the KeyNotFoundException.
            foreach (HostStatusRecord hsr in hosts)
            {
                if (hsr.IsLocal)
                {
                    return hsr;
                }
            }

            throw new KeyNotFoundException("Unable to find local host.");
        }

        public async Task<HostCommandError> IssueHostCommand(string command, CancellationToken ct)
        {
            // Lowercasing lets "Join" or "CLEAR" pass the check; a null command fails here before
            // any request is sent.
            command = command.ToLower();

            // Only these five commands are accepted, and anything else is rejected before any
            // network traffic.
            if (command != "join" && command != "leave" && command != "restart" && command != "test" && command != "clear")
            {
                throw new InvalidOperationException("Invalid host command (" + command + ").");
            }

            string url;
            // Test and clear target the store-wide command endpoint; join, leave and restart
            // target the local host's own command endpoint.
            if (command == "test" || command == "clear")
            {
                url = $"http://127.0.0.1:{_mgtRestPort}/api/v1/store/commands";
            }
            else
            {
                url = $"http://127.0.0.1:{_mgtRestPort}/api/v1/hosts/127.0.0.1/commands";
            }

            // The body is the lowercased command as plain text, and the token is passed, so
            // cancellation aborts this POST.
            HttpResponseMessage response = await _httpClient.PostAsync(url, new StringContent(command), ct);

            string content = await response.Content.ReadAsStringAsync();

            // The body of any response, whatever its status code, is parsed as a HostCommandError;
            // a null result means no error record.
            return content != null ? JsonConvert.DeserializeObject<HostCommandError>(content) : null;
        }

        public async Task<AldatorHost> GetLocalHostDetails(CancellationToken ct)
        {
            // Same streaming read as the host list, but into a single object for the local host
            // only.
            using (Stream s = await _httpClient.GetStreamAsync(_localHostDetailsUrl))
            using (var sr = new StreamReader(s))
            using (JsonReader reader = new JsonTextReader(sr))
            {
                var serializer = new JsonSerializer();
                return serializer.Deserialize<AldatorHost>(reader);
            }
        }

    }

    /// <summary>
    /// Represents a host's status information.
    /// </summary>
    [DebuggerDisplay("{HostId}: {Status}")]
    public class HostStatusRecord
    {
        public string HostId { get; set; }
        public bool IsLocal { get; set; }
        public HostStatus Status { get; set; }
    }

    /// <summary>
    /// Errors that can be returned by the management REST API.
    /// </summary>
    [DataContract]
    public class HostCommandError
    {
        /// <summary>
        /// Newtonsoft honours DataContract and DataMember, so these names map the lowercase JSON
        /// keys and unmarked members are ignored.
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        [DataMember(Name = "subcode")]
        public string SubCode { get; set; }

        [DataMember(Name = "message")]
        public string Message { get; set; }
    }


    /// <summary>
    /// Filled from the local host details endpoint; Status is a plain string here, while
    /// HostStatusRecord uses the HostStatus enum.
    /// </summary>
    [DebuggerDisplay("{HostId}: {Status}, {NumObjs} objects")]
    public class AldatorHost
    {
        public string NetInterface { get; set; }
        public string SubnetMask { get; set; }
        public string MulticastIP { get; set; }
        public bool UseMulticast { get; set; }
        public int InterconnectPort { get; set; }
        public int ServerPort { get; set; }
        public int ManagementPort { get; set; }
        public int SslServerPort { get; set; }
        public int SslManagementPort { get; set; }
        public string LicenseKey { get; set; }
        public bool AcceptSSL { get; set; }
        public int QueryIndexMode { get; set; }
        public bool UseAutoNPF { get; set; }
        public string GatewayIP { get; set; }
        public int NetPerfFactor { get; set; }
        public bool AutoJoin { get; set; }
        public int StartupDelay { get; set; }
        public List<string> PeerIPs { get; set; }
        public string LocalStoreName { get; set; }
        public string HostId { get; set; }
        public string Status { get; set; }
        public bool IsLocal { get; set; }
        public bool ApiEnabled { get; set; }
        public int MaxLicensedSUL { get; set; }
        public int MaxRemoteClients { get; set; }
        /// <summary>
        /// Nullable so that a JSON null or a missing value for either date deserializes without
        /// error.
        /// </summary>
        public long? MaintenanceDate { get; set; }
        public long? KeyDate { get; set; }
        public string LicensedVer { get; set; }
        public string LicensedGeos { get; set; }
        public bool LicensedHServer { get; set; }
        public int MaxLicensedHostCount { get; set; }
        public int MaxReplicas { get; set; }
        public int GridComputingEnabled { get; set; }
        public int MaxStoreMemoryMB { get; set; }
        public int LocalSULsConsumed { get; set; }
        public List<string> NetworkInterfaces { get; set; }
        public long NumObjs { get; set; }
        public long ObjMem { get; set; }
        public long CreateRate { get; set; }
        public long ReadRate { get; set; }
        public long UpdateRate { get; set; }
        public long DeleteRate { get; set; }
        public long NumTimedObjs { get; set; }
        public long NumUntimedObjs { get; set; }
        public long MaxTimeout { get; set; }
        public string ServerVer { get; set; }
        public long MaxMemory { get; set; }
        public long MaxServerCache { get; set; }
        public int CompatVer { get; set; }
        public bool MgtPackEnabled { get; set; }
        public int MaxEventTries { get; set; }
        public long LruThreshold { get; set; }
        public int ReplThreshold { get; set; }
        public long MaxClientCacheKB { get; set; }
        public string EventHandlerIP { get; set; }
        public long KeyPairTime { get; set; }
        public int NumSULsInUse { get; set; }
    }

    public class AldatorStore
    {
        public StoreStatus Status { get; set; }
        public int NumHosts { get; set; }
        public int NumObjs { get; set; }
        public int ObjMem { get; set; }
        public int ReadRate { get; set; }
        public int UpdateRate { get; set; }
        public int CreateRate { get; set; }
        public int DeleteRate { get; set; }
        public int NumTimedObjs { get; set; }
        public int NumUntimedObjs { get; set; }
        public int MaxTimeout { get; set; }
        public int PostRate { get; set; }
        public int SmiRate { get; set; }
        public string GeosLocalName { get; set; }
    }
}
