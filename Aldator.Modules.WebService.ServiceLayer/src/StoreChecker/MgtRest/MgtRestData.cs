/*
 * Data holders for results of the REST-based management API, with no behaviour of their own.
 * HostStatusRecord pairs a host ID with its HostStatus. HostCommandError is the only type here
 * opted into data-contract serialization, with lowercase wire names. AldatorHost groups one host's
 * configuration, status and statistics. AldatorStore holds store-wide figures. The DebuggerDisplay
 * attributes only change how instances show in a debugger.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;

// Contains data contract classes used to communicate with the REST-based management API.
namespace Aldator.Modules.WebService.ServiceLayer.StoreChecker.MgtRest
{
    /// <summary>
    /// Pairs the status of a host with its host ID.
    /// </summary>
    [DebuggerDisplay("{HostId}: {Status}")]
    public class HostStatusRecord
    {
        /// <summary>
        /// HostId is the key that Status is paired with, and the debugger shows both as "{HostId}:
        /// {Status}".
        /// </summary>
        public string HostId { get; set; }

        public bool IsLocal { get; set; }

        /// <summary>
        /// Status here is typed as HostStatus, while AldatorHost.Status is a plain string, so
        /// moving a value between the two needs a conversion.
        /// </summary>
        public HostStatus Status { get; set; }
    }

    /// <summary>
    /// Because of DataContract, only members marked DataMember are serialized, each under the Name
    /// given in its attribute rather than its property name.
    /// </summary>
    [DataContract]
    public class HostCommandError
    {
        /// <summary>
        /// Renaming this property leaves the wire name "code" unchanged. Changing the attribute's
        /// Name would break matching with payloads that use "code".
        /// </summary>
        [DataMember(Name = "code")]
        public string Code { get; set; }

        /// <summary>
        /// Should contain the decimal error code if the command fails.
        /// </summary>
        [DataMember(Name = "subcode")]
        public string SubCode { get; set; }

        /// <summary>
        /// This is read from and written to the "message" field, and its text is kept as the
        /// payload supplies it.
        /// </summary>
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// Contains data returned by a management REST API query to a host.
    /// </summary>
    [DebuggerDisplay("{HostId}: {Status}, {NumObjs} objects")]
    public class AldatorHost
    {
        // Configuration Data
        public string NetInterface       { get; set; }
        /// <summary>
        /// Configuration properties are plain auto-properties with no validation, so any port or
        /// address value is accepted as given.
        /// </summary>
        public string SubnetMask         { get; set; }
        public string MulticastIP        { get; set; }
        public bool   UseMulticast       { get; set; }
        public int    InterconnectPort   { get; set; }
        public int    ServerPort         { get; set; }
        public int    ManagementPort     { get; set; }
        public int    SslServerPort      { get; set; }
        public int    SslManagementPort  { get; set; }
        public string LicenseKey         { get; set; }
        public bool   AcceptSSL          { get; set; }
        public int    QueryIndexMode     { get; set; }
        public bool   UseAutoNPF         { get; set; }
        public string GatewayIP          { get; set; }
        public int    NetPerfFactor      { get; set; }
        public bool   AutoJoin           { get; set; }
        public int    StartupDelay       { get; set; }
        /// <summary>
        /// PeerIPs has no initializer, so it stays null until it is assigned.
        /// </summary>
        public List<string> PeerIPs      { get; set; }

        // Status
        public string LocalStoreName     { get; set; }
        public string HostId             { get; set; }
        public string Status             { get; set; }
        public bool   IsLocal            { get; set; }
        public bool   ApiEnabled         { get; set; }
        public int    MaxLicensedSUL     { get; set; }
        public int    MaxRemoteClients   { get; set; }
        /// <summary>
        /// MaintenanceDate and KeyDate are nullable, so a missing value can be held as null instead
        /// of 0.
        /// </summary>
        public long?  MaintenanceDate    { get; set; }
        public long?  KeyDate            { get; set; }
        public string LicensedVer        { get; set; }
        public string LicensedGeos       { get; set; }
        public bool   LicensedHServer    { get; set; }
        public int    MaxLicensedHostCount { get; set; }
        public int    MaxReplicas        { get; set; }
        public int    GridComputingEnabled { get; set; }
        public int    MaxStoreMemoryMB   { get; set; }
        public int    LocalSULsConsumed  { get; set; }

        /// <summary>
        /// NetworkInterfaces, like PeerIPs, is null until assigned.
        /// </summary>
        public List<string> NetworkInterfaces { get; set; }

        // Stats
        public long   NumObjs       { get; set; }
        /// <summary>
        /// Host statistics use long, but AldatorStore uses int for the same-named counters
        /// (NumObjs, ObjMem and the rates). Copying a host value into a store field therefore needs
        /// a narrowing cast.
        /// </summary>
        public long   ObjMem        { get; set; }
        public long   CreateRate    { get; set; }
        public long   ReadRate      { get; set; }
        public long   UpdateRate    { get; set; }
        public long   DeleteRate    { get; set; }
        public long   NumTimedObjs  { get; set; }
        public long   NumUntimedObjs { get; set; }
        public long   MaxTimeout    { get; set; }
        public string ServerVer     { get; set; }
        public long   MaxMemory     { get; set; }
        public long   MaxServerCache{ get; set; }
        public int    CompatVer     { get; set; }
        public bool   MgtPackEnabled { get; set; }
        public int    MaxEventTries { get; set; }
        public long   LruThreshold  { get; set; }
        public int    ReplThreshold { get; set; }
        public long   MaxClientCacheKB { get; set; }
        public string EventHandlerIP { get; set; }
        public long   KeyPairTime   { get; set; }
        public int    NumSULsInUse  { get; set; }
    }

    /// <summary>
    /// Contains data returned by a management REST API query to the store.
    /// </summary>
    public class AldatorStore
    {
        /// <summary>
        /// Store status is typed as StoreStatus, unlike the string status on AldatorHost.
        /// </summary>
        public StoreStatus Status       { get; set; }
        public int         NumHosts     { get; set; }
        public int         NumObjs      { get; set; }
        public int         ObjMem       { get; set; }
        public int         ReadRate     { get; set; }
        public int         UpdateRate   { get; set; }
        public int         CreateRate   { get; set; }
        public int         DeleteRate   { get; set; }
        public int         NumTimedObjs { get; set; }
        public int         NumUntimedObjs { get; set; }
        public int         MaxTimeout   { get; set; }
        public int         PostRate     { get; set; }
        public int         SmiRate      { get; set; }
        /// <summary>
        /// GeosLocalName is a plain string with no initializer, so it is null until set.
        /// </summary>
        public string      GeosLocalName { get; set; }
    }
}
