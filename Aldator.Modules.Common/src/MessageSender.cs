/*
 * Delivers messages and verb calls to modules on the grid through per-target caches that are
 * created on first use and kept for the sender's lifetime. Caches keyed by name live in _caches
 * and caches keyed by app ID live in _appIdCaches. All of them are built on the single
 * GridConnection given to the constructor, with no client-side cache. Each send method validates
 * its arguments, builds a JSON event description plus a packed message list, and posts them as one
 * event keyed by the object ID; most paths hand this to SendDTMessageAsync, which turns the server
 * result into a return or an exception. SendDTVerbAsync instead performs a single-object invoke
 * and returns the status decoded from the reply, and SendToMessagingRESTServiceAsync stores a
 * wrapped JSON message as a cache object.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Aldator.Client;
using Aldator.Client.KeyEncoding;
using Aldator.Modules.Abstractions;


namespace Aldator.Modules.Common
{
    /// <summary>
    /// Provides a class for sending messages to digital twin or message modules.
    /// </summary>
    public class MessageSender
    {
        /// <summary>
        /// Every cache created later is built on this connection, so a null connection fails here
        /// rather than on the first send.
        /// </summary>
        public MessageSender(GridConnection conn)
        {
            if (conn == null)
            {
                throw new ArgumentNullException("conn", "GridConnection cannot be null.");
            }
            _conn = conn;
        }


        /// <summary>
        /// Sends the argument messages to the message module identified by
        /// the module name and target object ID.  The message module must
        /// exist.
        /// </summary>
        /// <returns>Nothing.</returns>
        /// <exception cref="AldatorModuleException">
        /// Thrown if the underlying method call fails in the message handler
        /// code.
        /// </exception>
        public async Task SendToMessageModuleAsync(string moduleName,
            string objectId, IList<byte[]> messages, TimeSpan? timeout = null)
        {
            // All three arguments are checked before the cache lookup, so an invalid call never
            // adds an entry to _caches.
            if (string.IsNullOrEmpty(moduleName))
            {
                throw new ArgumentException("Module name cannot be null or empty.", "moduleName");
            }
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("Object ID cannot be null or empty.", "objectId");
            }
            if (messages == null || messages.Count == 0)
            {
                throw new ArgumentException("Messages cannot be null or empty.", "messages");
            }

            // The cache is named after the module, created once per module name, and then shared
            // with the other name-keyed methods; the "none" setting with size 0 requests no
            // client-side cache.
            Cache<string, byte[]> cache = _caches.GetOrAdd(moduleName,
                key =>
                {
                    return new CacheBuilder<string, byte[]>(key, _conn).
                     SetClientCache("none", 0).Build();
                });

            // Create MessageEventInfo for event and msgs for payload.
            MessageModuleEventInfo eventInfo =
                new MessageModuleEventInfo() { TargetId = objectId, TargetModuleName = moduleName };
            // The event description travels as JSON text beside the binary payload, and
            // MessageList.Pack combines all messages into one byte array so the whole list goes
            // out in a single post.
            string eventInfoText = eventInfo.ToJsonString();
            byte[] msgs = MessageList.Pack(messages);

            // Send to IG.
            InvokeResponse irsp = await cache.PostEventAsync(objectId, eventInfoText, msgs, timeout);

            // Handle response.
            switch (irsp.Result)
            {
                // Posted means the handler ran without throwing; nothing is returned to the caller.
                case ServerResult.Posted:
                    return;
                case ServerResult.UnhandledExceptionInCallback:
                    // The handler's exception text arrives as UTF-8 bytes in ErrorData; an absent
                    // or empty buffer still raises a AldatorModuleException, just without the
                    // remote text.
                    if (irsp.ErrorData == null || irsp.ErrorData.Length == 0)
                    {
                        throw new AldatorModuleException($"The message handler for module '{moduleName}' and object ID '{objectId}' encountered an error but did not return error data.");
                    }
                    string exceptionText = Encoding.UTF8.GetString(irsp.ErrorData);
                    throw new AldatorModuleException($"The message handler for module '{moduleName}' and object ID '{objectId}' threw an unhandled exception. Remote exception text: {exceptionText}");
                default:
                    // Every other server result is reported as a plain Exception that carries the
                    // result value.
                    throw new Exception(
                        $"Unexpected response from PostEvent: {irsp.Result} for module '{moduleName}' and object ID '{objectId}'.");
            }
        }


        /// <summary>
        /// Sends the argument message to the digital twin module type specified by
        /// <paramref name="modelName"/>, which is the name of the digital twin model 
        /// as specified in the aldatorpackage.json file. The model type and a 
        /// digital twin instance identified by the argument object ID must exist.
        /// </summary>
        /// <param name="modelName"> Specifies name of the digital twin model
        /// for the type for which the verb should be invoked.</param>
        /// <param name="objectId"> Specifies the string instance ID of the object that
        /// is an instance of the argument digital twin module type.</param>
        /// <param name="verb"> Specifies the verb to invoke on the object.</param>
        /// <param name="message"> Specifies the content of the message to use.</param>
        /// <param name="simulationTime">Not currently supported.</param>
        /// <returns></returns>
        public Task SendToDigitalTwinModelAsync(string modelName,
            string objectId, string verb, IList<byte[]> messages,
            long simulationTime = 0L, TimeSpan? timeout = null)
        {
            // Only the model name is checked here; the object ID and message rules are enforced in
            // SendDTMessageAsync, which also allows a verb with at most one message.
            if (string.IsNullOrEmpty(modelName))
            {
                throw new ArgumentException("Model name cannot be null or empty.", "modelName");
            }

            // The model name serves as both the cache name and the event's target module name, and
            // senderAppId is always 0 on this path.
            return SendDTMessageAsync(
                _caches.GetOrAdd(modelName,
                key =>
                {
                    CacheBuilder<string, byte[]> cacheBuilder = new CacheBuilder<string, byte[]>(key, _conn).
                     SetClientCache("none", 0);
                    // The key encoder is chosen only when the cache is first created; for the
                    // MessageRecordingPlayer model it is the partition-object encoder, so objects
                    // are addressed with composite keys, while other models keep the default
                    // encoding.
                    if (String.Compare(modelName, "MessageRecordingPlayer", StringComparison.Ordinal) == 0)
                    {
                        // The Message Region Player uses 'composite keys'
                        cacheBuilder.SetKeyEncoder(new PartitionObjectStringKeyEncoder());
                    }

                    return cacheBuilder.Build();
                }),
                modelName, objectId, verb, messages,
                senderAppId: 0, messageTimestamp: simulationTime, timeout: timeout);
        }


        /// <summary>
        /// Sends the argument message to the digital twin module type specified by
        /// <paramref name="appId"/>, which is the AldaTor internal app id
        /// as specified in the aldatorpackage.json file. The digital twin module 
        /// must exist and a digital twin instance identified by the argument object 
        /// ID must exist.
        /// </summary>
        /// <param name="appId"> Specifies AldaTor internal app id
        /// for the type for which the verb should be invoked.</param>
        /// <param name="objectId"> Specifies the string instance ID of the object that
        /// is an instance of the argument digital twin module type.</param>
        /// <param name="verb"> Specifies the verb to invoke on the object.</param>
        /// <param name="message"> Specifies the content of the message to use.</param>
        /// <param name="simulationTime">Not currently supported.</param>
        /// <returns></returns>
        public Task SendToDigitalTwinModelAsync(uint appId,
            string objectId, string verb, IList<byte[]> messages,
            long simulationTime = 0L, uint senderAppId = 0, TimeSpan? timeout = null)
        {
            // Zero is rejected, so it can never key an entry in _appIdCaches.
            if (appId == 0)
            {
                throw new ArgumentException("App ID cannot be zero.", "appId");
            }

            // Caches here are keyed by the numeric app ID in _appIdCaches, separate from the
            // name-keyed caches, and the event's target module name is the ID in decimal; for
            // example, 42 becomes "42".
            return SendDTMessageAsync(
                _appIdCaches.GetOrAdd(appId,
                key => {
                    CacheBuilder<string, byte[]> cacheBuilder = new CacheBuilder<string, byte[]>(key, _conn).
                     SetClientCache("none", 0);
                    // Comparing against Constants.MessagePlayerAppId does the same job as the name
                    // check in the other overload: only that app gets the composite-key encoder.
                    if (appId == Constants.MessagePlayerAppId)
                    {
                        // The Message Region Player uses 'composite keys'
                        cacheBuilder.SetKeyEncoder(new PartitionObjectStringKeyEncoder());
                    }

                    return cacheBuilder.Build();
                }),
                appId.ToString(), objectId, verb, messages,
                senderAppId: senderAppId, messageTimestamp: simulationTime, timeout: timeout);
        }

        /// <summary>
        /// Sends the message to the Message Recording Input Grid and associates it with the
        /// specified model consuming it.  The message 'instance' is that of
        /// the model consuming the message.  The DT verb is always null, as there
        /// is no need for one to record the message.  The Message Recording Connector ID
        /// is initially specified through the aldatorpackage.json file, but can
        /// be changed at runtime through the Module Configuration Utility.
        /// </summary>
        /// <param name="msgRecConnectorAppId"> Specifies the AldaTor internal app id
        /// of the Message Recording Connector.  This can be changed at runtime
        /// to a new app id through the Module Configuration Utility.</param>
        /// <param name="sourceModelName"> Specifies the string name of the model that is
        /// consuming this message, which must be the name of the model as 
        /// specified in the aldatorpackage.json file.</param>
        /// <param name="objectId"> Specifies the string instance ID of the object that
        /// is consuming this message. </param>
        /// <param name="message"> Specifies the content of the message being recorded.</param>
        /// <param name="msgReceivedTime"> Specifies the Epoch time (unless otherwise 
        /// configured) of the DT instance's receipt of this message.</param>
        /// <returns></returns>
        public Task SendToMsgRecordingIGAsync(
            uint msgRecConnectorAppId,
            string sourceModelName,
            string objectId,
            IList<byte[]> messages,
            long msgReceivedTime = 0L)
        {
            // Only the connector ID is checked here; because the verb passed below is null,
            // SendDTMessageAsync also requires a non-empty object ID and at least one message.
            if (msgRecConnectorAppId == 0)
            {
                throw new ArgumentException("Msg Rec App ID cannot be zero.", "msgRecConnectorAppId");
            }

            // The cache belongs to the connector and is keyed by its app ID, but the event names
            // the consuming model as its target and carries the receipt time as its timestamp; no
            // timeout argument is passed.
            return SendDTMessageAsync(
                _appIdCaches.GetOrAdd(msgRecConnectorAppId,
                key =>  new CacheBuilder<string, byte[]>(key, _conn).
                    SetClientCache("none", 0).Build()),
                sourceModelName, objectId, null, messages,
                messageTimestamp: msgReceivedTime);
        }

        /// <summary>
        /// Sends the argument messages to the message module identified by
        /// the module name and target object ID.  The message module must
        /// exist.
        /// </summary>
        /// <param name="connectorAppId"> Specifies the AldaTor internal application ID of the 
        /// data source connector that sent the messages.  The message module being sent
        /// to will not know the actual name of the data source connector and so will
        /// set the sender field to a constant string based on an enum defined 
        /// in ReceivedFromDataSourceDTMessage.  </param>
        /// <returns>Nothing.</returns>
        /// <exception cref="AldatorModuleException">
        /// Thrown if the underlying method call fails in the message handler
        /// code.
        /// </exception>
        public Task SendMessagesFromConnectorAsync(string moduleName,
            string objectId, IList<byte[]> messages, uint connectorAppId)
        {
            // These checks repeat those in SendDTMessageAsync so that a bad argument fails before
            // a cache for the module name is created by the GetOrAdd below.
            if (string.IsNullOrEmpty(moduleName))
            {
                throw new ArgumentException("Module name cannot be null or empty.", "moduleName");
            }
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("Object ID cannot be null or empty.", "objectId");
            }
            if (messages == null || messages.Count == 0)
            {
                throw new ArgumentException("Messages cannot be null or empty.", "messages");
            }

            // Unlike SendToMessageModuleAsync, this path goes through SendDTMessageAsync with a
            // null verb and records the connector's app ID as the event's SenderAppId.
            return SendDTMessageAsync(
                _caches.GetOrAdd(moduleName,
                key =>
                {
                    return new CacheBuilder<string, byte[]>(key, _conn).
                     SetClientCache("none", 0).Build();
                }),
                moduleName, objectId, null, messages, senderAppId: connectorAppId);
        }

        /// <summary>
        /// This is the shared core of the digital twin and connector paths: it checks the verb and
        /// message combination, posts one event to the given cache keyed by objectId, and converts
        /// the response. The caller has already created the cache, so a failed check here still
        /// leaves that cache in its dictionary.
        /// </summary>
        private static async Task SendDTMessageAsync(Cache<string, byte[]> cache, 
            string targetModelName,
            string objectId, string verb, IList<byte[]> messages,
            uint senderAppId = 0, long messageTimestamp = 0L, 
            TimeSpan? timeout = null)
        {
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("Object ID cannot be null or empty.", "objectId");
            }
            // With a null verb the messages are the whole content, so at least one is required.
            if (verb == null && (messages == null || messages.Count == 0))
            {
                throw new ArgumentException("Messages cannot be null or empty if verb is null.", "messages");
            }
            // A verb may carry at most one message: verb "Reset" with two messages throws, while
            // "Reset" with one message, an empty list or a null list passes these checks.
            if (verb != null && messages != null && messages.Count > 1)
            {
                throw new ArgumentException("Verb must be null when sending multiple messages to a digital twin model.", "verb");
            }

            // Create MessageModuleEventInfo for event info and Message list for payload.
            MessageModuleEventInfo eventInfo =
                new MessageModuleEventInfo() {
                    TargetId = objectId, Verb = verb, TargetModuleName = targetModelName, Timestamp = messageTimestamp,
                    SenderAppId = senderAppId};
            // Timestamp and SenderAppId are 0 unless the caller supplies them, and they are
            // serialized into the JSON together with the target, module name and verb.
            string eventInfoText = eventInfo.ToJsonString();
            byte[] payload = MessageList.Pack(messages);

            // Send to IG.
            InvokeResponse irsp = await cache.PostEventAsync(objectId, eventInfoText, payload, timeout);

            // Handle response.
            switch (irsp.Result)
            {
                case ServerResult.Posted:
                    return;
                case ServerResult.UnhandledExceptionInCallback:
                    if (irsp.ErrorData == null || irsp.ErrorData.Length == 0)
                    {
                        // Errors name the cache by its Name and fall back to its numeric Id when
                        // Name is null.
                        throw new AldatorModuleException($"The message handler for model '{cache.Name ?? cache.Id.ToString()}' and DT instance ID '{objectId}' encountered an error but did not return error data.");
                    }
                    string exceptionText = Encoding.UTF8.GetString(irsp.ErrorData);
                    throw new AldatorModuleException($"The message handler for model '{cache.Name ?? cache.Id.ToString()}' and DT instance ID '{objectId}' threw an unhandled exception. Remote exception text: {exceptionText}");
                default:
                    throw new Exception(
                        $"Unexpected response from PostEvent: {irsp.Result} for model '{cache.Name ?? cache.Id.ToString()}' and DT instance ID '{objectId}'.");
            }
        }



        /// <summary>
        /// Sends the argument message to the remote SmiResource module identified by
        /// the instance ID. The message remote SmiResource module must exist.
        /// This is not the externally-facing REST service -- this is used by
        /// IG-AI modules that need to communicate with the external REST service.
        /// </summary>
        /// <param name="instanceId"> Specifies the Digital Twin instance ID of object to send
        /// event to </param>
        /// <param name="message"> Specifies the content of the message.</param>
        /// <returns></returns>
        public async Task SendToMessagingRESTServiceAsync(string modelName, string instanceId, byte[] message,
            TimeSpan? timeout = null)
        {
            // Every call shares this one fixed cache name, so all models' messages to the REST
            // service land in the same cache and are told apart only by the object key built
            // below.
            const string mrsModuleName = "__aldator_RESTConnector";

            Cache<string, byte[]> cache = _caches.GetOrAdd(mrsModuleName,
                key =>
                {
                    return new CacheBuilder<string, byte[]>(key, _conn).
                     SetClientCache("none", 0).Build();
                });
            
            // Must be well-formed JSON.
            JsonDocument payloadDoc;
            // Parsing both checks the input and produces the JsonDocument embedded below; invalid
            // JSON becomes an ArgumentException with the parser error as its inner exception.
            try
            {
                payloadDoc = JsonDocument.Parse(message);
            }
            catch (JsonException jxex)
            {
                throw new ArgumentException("Messages sent to the Messaging REST service must be valid JSON.",
                    "message", jxex);
            }

            // Define a new message format that has the ID and a timestamp as top-level separate
            // fields.
            string smiMsgText = (new DataSourceMessage()
            {
                InstanceId = instanceId,
                Payload = payloadDoc,
                Timestamp = DateTime.UtcNow,
            }).ToJson();
            // The wrapped JSON text is carried as the Text of a ServerLogMessage, which is then
            // serialized to form the stored object's bytes.
            ServerLogMessage slogMsg = new ServerLogMessage();
            slogMsg.Severity = LoggingLevel.LOG_ERROR;
            slogMsg.Text = smiMsgText;
            slogMsg.Timestamp = DateTime.UtcNow;
            using (MemoryStream ms = new MemoryStream())
            {
                slogMsg.Serialize(ms);
                byte[] msgData = ms.ToArray();

                // The object key joins model and instance with a double underscore, so model
                // "Pump" and instance "p7" give "Pump__p7", and a newer message for the same pair
                // replaces the stored one. The write is synchronous, so the returned task
                // completes only after the server has answered.
                var crspNotif = cache.AddOrUpdate(modelName + "__" + instanceId, msgData,
                    createPolicy: null,
                    tags: null, CancellationToken.None);

                // Response needs to be updated or added (GenAI Module 
                // where don't know want to know if prev payload same and need replacing).
                if ((crspNotif.Result != ServerResult.Updated)
                    && (crspNotif.Result != ServerResult.Added))
                {
                    throw new InvalidOperationException($"Unexpected response sending message to Messaging REST service: {crspNotif.Result} for object ID '{instanceId}'.");
                }
            }
        }


        /// <summary>
        /// Sends the argument verb call invocation to the digital twin module type specified by
        /// <paramref name="modelName"/>, which is the name of the digital twin model 
        /// as specified in the aldatorpackage.json file. The model type and a 
        /// digital twin instance identified by the argument object ID must exist.
        /// </summary>
        /// <param name="modelName"> Specifies name of the digital twin model
        /// for the type for which the verb should be invoked.</param>
        /// <param name="objectId"> Specifies the string instance ID of the object that
        /// is an instance of the argument digital twin module type.</param>
        /// <param name="verb"> Specifies the verb to invoke on the object.</param>
        /// <param name="payload"> Specifies the content of the message to use.</param>
        /// <param name="simulationTime">Not currently supported.</param>
        /// <returns>Returns the response status reported by the digital twin model
        /// when the invocation completed without an error.</returns>
        public async Task<SmiResponseStatus> SendDTVerbAsync(string modelName,
            string objectId, string verb, byte[] payload, long simulationTime = 0L, 
            TimeSpan? timeout = null)
        {
            // Unlike the event-posting methods, this one requires a verb, and all three strings
            // are checked before the cache lookup.
            if (string.IsNullOrEmpty(objectId))
            {
                throw new ArgumentException("Object ID cannot be null or empty.", "objectId");
            }
            if (string.IsNullOrEmpty(verb))
            {
                throw new ArgumentException("Verb cannot be null or empty.", "verb");
            }
            if (string.IsNullOrEmpty(modelName))
            {
                throw new ArgumentException("Model name cannot be null or empty.", "modelName");
            }

            // This uses the same name-keyed cache as the message methods, with the composite-key
            // encoder only when this lambda creates the MessageRecordingPlayer cache.
            Cache<string, byte[]> cache = _caches.GetOrAdd(modelName,
                key =>
                {
                    CacheBuilder<string, byte[]> cacheBuilder = new CacheBuilder<string, byte[]>(key, _conn).
                     SetClientCache("none", 0);
                    if (String.Compare(modelName, "MessageRecordingPlayer", StringComparison.Ordinal) == 0)
                    {
                        // The DT Message Replay Player uses 'composite keys'
                        cacheBuilder.SetKeyEncoder(new PartitionObjectStringKeyEncoder());
                    }

                    return cacheBuilder.Build();
                });

            // The request carries the object ID inside the payload as well as in the invoke key.
            SmiRequestPayload smiPayload =
                new SmiRequestPayload() {StringKey = objectId, Payload = payload };

            // A positive simulation time is appended to the verb after a tab, so verb "Step" with
            // time 1500 becomes "Step\t1500"; a zero or negative time leaves the verb unchanged.
            if (simulationTime > 0L)
            {
                verb = verb + '\t' + simulationTime.ToString();
            }

            // The single-object invoke returns a result object, and that object is where the
            // model's response status comes from.
            InvokeResponse irsp = await cache.SingleObjectInvokeAsync(objectId, verb,
                payload: smiPayload.ToBytes(), invokeTimeout: timeout);

            SmiResponsePayload ssrsp;

            // Handle error cases.
            switch (irsp.Result)
            {
                // An UnhandledExceptionInCallback always throws, with the remote text decoded as UTF-8
                // when it is present.
                case ServerResult.UnhandledExceptionInCallback:
                    if (irsp.ErrorData == null || irsp.ErrorData.Length == 0)
                    {
                        throw new AldatorModuleException($"The API module '{modelName}' and object ID '{objectId}' encountered an error but did not return error data.");
                    }
                    throw new AldatorModuleException($"The API module '{modelName}' and object ID '{objectId}' encountered an error:{Environment.NewLine}{Encoding.UTF8.GetString(irsp.ErrorData)}");
                case ServerResult.InvokeCompleted:
                    // For a completed invoke, the result object is parsed as a response
                    // payload and its status decides the outcome: three statuses throw and every
                    // other status is returned. This is the only branch that returns, so any other
                    // server result, Posted included, reaches the throw at the end.
                    ssrsp = SmiResponsePayload.ParseSmiResponsePayload(irsp.ResultObject);
                    switch (ssrsp.ResponseStatus)
                    {
                        case SmiResponseStatus.UnhandledExceptionInModuleCallback:
                            if (ssrsp.Payload == null || ssrsp.Payload.Length == 0)
                            {
                                throw new AldatorModuleException($"The Digital Twin model '{modelName}' and object ID '{objectId}' threw an unhandled exception but did not return error data.");
                            }
                            throw new AldatorModuleException($"The Digital Twin model '{modelName}' and object ID '{objectId}' threw an unhandled exception:{Environment.NewLine}{Encoding.UTF8.GetString(ssrsp.Payload)}");
                        case SmiResponseStatus.OperationIdNotFound:
                            throw new InvalidOperationException($"The specified operation ID was not defined in the DT model '{modelName}' and object ID '{objectId}'.");
                        case SmiResponseStatus.CreateAborted:
                            throw new AldatorModuleException($"The DT model '{modelName}' and object ID '{objectId}' threw an unhandled exception during Init/InitAsync.");
                        default:
                            return ssrsp.ResponseStatus;
                    }
            }

            throw new Exception(
                $"The AldaTor service returned an unexpected result while accessing module {modelName}: {irsp.Result}");
        }

        /// <summary>
        /// Caches keyed by module or model name. They are shared by SendToMessageModuleAsync, the
        /// name-based digital twin overload, SendMessagesFromConnectorAsync, SendDTVerbAsync and
        /// the fixed REST connector entry, and no entry is ever removed.
        /// </summary>
        private ConcurrentDictionary<string, Cache<string, byte[]>> _caches =
            new ConcurrentDictionary<string, Cache<string, byte[]>>();

        /// <summary>
        /// Caches keyed by app ID, shared by the app-ID overload and SendToMsgRecordingIGAsync, so
        /// a connector ID equal to a model's app ID reuses that model's cache.
        /// </summary>
        private ConcurrentDictionary<uint, Cache<string, byte[]>> _appIdCaches =
            new ConcurrentDictionary<uint, Cache<string, byte[]>>();

        private GridConnection _conn;
    }
}
