/*
 * Sends payloads to model instances and pulls their messages back over a grid cache connection.
 * Each public method obtains a Cache from CacheFactory with its own builder callback, makes one
 * server call, then maps or checks the returned ServerResult. Sending posts an event to the cache
 * named after the model. Fetching and acknowledging both invoke the server on one fixed cache
 * under a key joined from model name and instance id. DataSourceMessage decodes the fetched bytes
 * into a sequence of framed JSON records.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Aldator.Client;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.ServiceLayer;

namespace Aldator.Modules.WebService.Messaging.Api.Services
{
    public class MessagePosterService : IMessagePosterService
    {
        private static readonly JsonSerializer _serializer = new JsonSerializer();
        private const string _sourceMessagesCacheName = "__aldator_RESTConnector";
        private const string _sourceMessagesIGName = "__aldator_RESTConnector_IG";
        private const int _sourceMessagesIGId = 381594613;

        public async Task<SendingResult> SendAsync(string connectionString, string modelName,
            string instanceId, byte[] messages)
        {
            // The cache here is named after the model itself, unlike the fixed cache name used for
            // fetching and acknowledging.
            Cache<string, byte[]> cache = await CacheFactory<string, byte[]>.GetCacheAsync(connectionString, modelName,
                (GridConnection gridConnection, string cacheName) =>
                            new CacheBuilder<string, byte[]>(cacheName, gridConnection)
                                .SetClientCache("none", 0)
                                .Build());
            var moduleEventInfo = new MessageModuleEventInfo()
            {
                TargetId = instanceId,
                TargetModuleName = modelName
            };
            // The instance id is the event key, and the event info travels as a JSON string
            // alongside the raw payload bytes.
            var result = await cache.PostEventAsync(instanceId, moduleEventInfo.ToJsonString(), messages);

            if (result.Result == ServerResult.Posted)
            {
                return SendingResult.Success;
            }

            if (result.Result == ServerResult.NoSuchLoadedModule)
            {
                return SendingResult.NoSuchModuleOrInstance;
            }

            // Only Posted and NoSuchLoadedModule are mapped to a SendingResult; any other server
            // outcome throws instead of returning a failure value.
            throw new NotSupportedException("unexpected server response");
        }

        public async Task<IEnumerable<DataSourceMessage>> GetMessagesAsync(string connectionString, string modelName, string instanceId)
        {
            // No key encoder is set here, whereas the acknowledge path sets LegacyStringKeyEncoder
            // for the same cache name.
            Cache<string, byte[]> cache = await CacheFactory<string, byte[]>.GetCacheAsync(connectionString, _sourceMessagesCacheName,
                (gridConnection, cacheName) => new CacheBuilder<string, byte[]>(cacheName, gridConnection).Build());

            InvokeResponse result = await cache.SingleObjectServerInvokeAsync(CreateMsgRESTServiceModuleInstanceKey(modelName, instanceId),
                                                                              Array.Empty<byte>(),
                                                                              ServerInvokeOpCode.GetRestConnectorTwinMessages,
                                                                              "__aldator_svr_inv_IG");
            // Any outcome other than InvokeCompleted throws, so callers never see a partial
            // result.
            if (result.Result != ServerResult.InvokeCompleted)
            {
                throw new InvalidOperationException($"Message retrieval failed with response: {result.Result}");
            }
            if (result is null || result.ResultObject is null)
            {
                // A completed call with no result object yields an empty sequence rather than an
                // exception.
                return Enumerable.Empty<DataSourceMessage>();
            }

            return DataSourceMessage.DeserializeMessages(result.ResultObject);
        }

        public async Task<bool> AcknowledgeReceptionOfMessagesAsync(string connectionString, string modelName, string instanceId)
        {
            Cache<String, byte[]> cache = await CacheFactory<string, byte[]>.GetCacheAsync(connectionString, _sourceMessagesCacheName,
                (gridConnection, cacheName) => new CacheBuilder<string, byte[]>(cacheName, gridConnection)
                    .SetKeyEncoder(new Aldator.Client.KeyEncoding.LegacyStringKeyEncoder())
                    .Build());

            // The argument is the four bytes of the int 0 in the machine's byte order, as
            // BitConverter produces them.
            byte[] argument = BitConverter.GetBytes(0);
            InvokeResponse result = await cache.SingleObjectServerInvokeAsync(CreateMsgRESTServiceModuleInstanceKey(modelName, instanceId),
                                                                                           argument,
                                                                                           ServerInvokeOpCode.AcknowledgeReceivedTwinMessages,
                                                                                           "__aldator_svr_inv_IG");
            if (result.Result != ServerResult.InvokeCompleted)
            {
                throw new InvalidOperationException($"Message retrieval failed with response: {result.Result}");
            }
            // Failure always surfaces as an exception, so this method never returns false.
            return true;
        }

        /// <summary>
        /// For model "pump" and instance "7" the key is "pump__7".
        /// </summary>
        private static string CreateMsgRESTServiceModuleInstanceKey(string modelName, string instanceId) => modelName + "__" + instanceId;
    }

    /// <summary>
    /// A message record whose fields arrive as JSON inside a binary frame; Timestamp comes from the
    /// frame header, not from the JSON.
    /// </summary>
    [DataContract]
    public class DataSourceMessage
    {
        private static readonly byte MessageVersion = 1;
        private static readonly UInt16 MessageCode = 0xA5A5;
        /// <summary>
        /// Base for the header's seconds field, read as whole seconds since the Unix epoch in UTC.
        /// </summary>
        private static readonly DateTime Epoch = new(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);

        [DataMember(Name = "instanceId"), Required]
        public string InstanceId { get; set; }

        [DataMember(Name = "payload"), Required]
        public JObject Payload { get; set; }

        [DataMember(Name = "timestamp"), Required]
        public DateTime Timestamp { get; set; } = DateTime.MinValue;

        /// <summary>
        /// Each frame has a 12-byte header (version byte, reserved byte, UInt16 code, UInt32
        /// seconds, UInt32 payload size) followed by that many bytes of UTF-8 JSON, and frames
        /// repeat until the array ends.
        /// </summary>
        public static IEnumerable<DataSourceMessage> DeserializeMessages(byte[] serverResult)
        {
            if (!serverResult.Any())
            {
                return Enumerable.Empty<DataSourceMessage>();
            }

            int passedBytes = 0;
            var messages = new LinkedList<DataSourceMessage>();
            using (var memStream = new MemoryStream(serverResult))
            using (var reader = new BinaryReader(memStream))
            {
                // passedBytes mirrors the stream position, so the loop ends once every frame has
                // been consumed.
                while (passedBytes < memStream.Length)
                {
                    if (reader.ReadByte() != MessageVersion)
                    {
                        throw new ProtocolViolationException("Unexpected version in log message header.");
                    }

                    passedBytes += 1;
                    // skip reserved byte
                    _ = memStream.ReadByte();
                    passedBytes += 1;
                    // BinaryReader reads little-endian, but 0xA5A5 has two equal bytes, so byte
                    // order cannot change the match.
                    if (reader.ReadUInt16() != MessageCode)
                    {
                        throw new ProtocolViolationException("Unexpected code in log message header.");
                    }

                    passedBytes += 2;
                    uint seconds = reader.ReadUInt32();
                    passedBytes += 4;
                    uint payloadSize = reader.ReadUInt32();
                    passedBytes += 4;

                    // A zero-size payload leaves a header-only frame, which adds no message.
                    if (payloadSize > 0)
                    {
                        var messagePayload = new byte[payloadSize];
                        memStream.Read(messagePayload, 0, (int)payloadSize);
                        // With payloadSize 20 the frame spans 12 + 20 = 32 bytes, and passedBytes
                        // advances by exactly that.
                        passedBytes += (int)payloadSize;

                        // throwOnInvalidBytes is true, so malformed UTF-8 throws rather than being
                        // replaced silently.
                        var decoder = new UTF8Encoding(false, true);
                        var dataSourceMessage = JsonConvert.DeserializeObject<DataSourceMessage>(decoder.GetString(messagePayload));
                        // This overwrites any timestamp from the JSON; seconds 86400 gives
                        // 1970-01-02 00:00 UTC.
                        dataSourceMessage.Timestamp = Epoch.AddSeconds(seconds);

                        messages.AddLast(dataSourceMessage);
                    }
                }
            }

            // Messages are returned in the order their frames appear in the array.
            return messages;
        }
    }
}
