using Aldator.Client;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Aldator.Modules.Client
{
    /// <summary>
    /// Provides a client for interacting with AldaTor StateServer API modules that use the message 
    /// protocol to specify operation IDs and arguments. This client can be used to send messages to
    /// API modules that do not respond to the API module calling convention (specific operation IDs
    /// and a single buffer payload).
    /// </summary>
    public class MessageModuleClient
    {
        /// <summary>
        /// The cache used to deliver messages to the module.
        /// </summary>
        protected Cache _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageModuleClient"/> class
        /// </summary>
        /// <param name="moduleName">Name of the module being accessed; this value is case sensitive.</param>
        /// <param name="gridConnection">Connection to the grid backing store.</param>
        public MessageModuleClient(string moduleName, GridConnection gridConnection)
        {
            if (gridConnection is null) throw new System.ArgumentNullException(nameof(gridConnection), "GridConnection cannot be null.");
            if (string.IsNullOrEmpty(moduleName)) throw new System.ArgumentException("Module name cannot be null or empty.", nameof(moduleName));

            _cache = BuildCache(moduleName, gridConnection);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageModuleClient"/> class using a 
        /// pre-configured cache for use by derived classes, particularly
        /// <see cref="MessageModuleClient{TSydavanObject}"/>, which
        /// allows customization of new objects created in the grid by 
        /// message handlers.
        /// </summary>
        /// <param name="cache">A pre-configured cache instance to use in this client. 
        /// This cache should be configured with the necessary serialization and,
        /// if required, a custom new object creator.</param>
        protected MessageModuleClient(Cache cache)
        {
            _cache = cache ?? throw new System.ArgumentNullException(nameof(cache), "Cache cannot be null.");
        }

        internal virtual Cache BuildCache(string moduleName, GridConnection gridConnection)
        {
            return new CacheBuilder<string, byte[]>(moduleName, gridConnection)
                .SetClientCache("none", 0)
                .Build();
        }

        /// <summary>
        /// Sends a message to the API module for the specified object ID.
        /// </summary>
        /// <param name="objectId">The ID of the object that will handle the message.</param>
        /// <param name="message">The binary contents of the message.</param>
        /// <param name="timeout">An optional timeout to wait for the message to be delivered. 
        /// If <see langword="null"/>, the caller will wait up to
        /// <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> before timing out.</param>
        /// <returns>A <see cref="Task"/>.</returns>
        /// <exception cref="TimeoutException">If the caller-specified timeout expires. If no timeout was
        /// explicitly specified when creating the client or issuing the
        /// call, the caller will wait at least one hour before timing out.
        /// Additionally, the caller can cancel at any time via AldaTor 
        /// StateServer dashboard tools.</exception>
        public virtual Task SendMessageAsync(string objectId, byte[] message, System.TimeSpan? timeout = default)
        {
            return SendAsync<byte[]>(objectId, message, timeout);
        }

        /// <summary>
        /// Sends a message asynchronously to the API module for the
        /// specified object ID.
        /// </summary>
        /// <typeparam name="TSydavanObject">The type of object to which the
        /// message will be delivered. This type overrides any type specified
        /// when using a cache builder to initialize the cache passed to
        /// <see cref="MessageModuleClient(Cache)"/>.</typeparam>
        /// <param name="objectId">The ID of the object that will handle the method.</param>
        /// <param name="message">The binary contents of the message.</param>
        /// <param name="timeout">An optional timeout to wait for the message to be delivered. 
        /// If <see langword="null"/>, the caller will wait up to
        /// <see cref="System.Threading.Timeout.InfiniteTimeSpan"/> before timing out.</param>
        /// <returns>A <see cref="Task"/>.</returns>
        /// <exception cref="TimeoutException">If the caller-specified timeout expires. If no timeout was
        /// explicitly specified when creating the client or issuing the
        /// call, the caller will wait at least one hour before timing out.
        /// Additionally, the caller can cancel at any time via AldaTor 
        /// StateServer dashboard tools.</exception>
        protected async Task SendAsync<TSydavanObject>(string objectId, byte[] message, System.TimeSpan? timeout = default)
        {
            if (string.IsNullOrEmpty(objectId)) throw new System.ArgumentException("Object ID cannot be null or empty.", nameof(objectId));
            if (message is null) throw new System.ArgumentNullException(nameof(message), "Message cannot be null.");

            var typedCache = (Cache<string, TSydavanObject>)_cache;

            var moduleMessageInfo = new MessageModuleEventInfo { TargetId = objectId, TargetModuleName = typedCache.Name };
            var info = moduleMessageInfo.ToJsonString();

            // Pack the message into a contiguous buffer for network efficiency.
            var messages = new List<byte[]>() { message };
            var payload = MessageList.Pack(messages);

            var response = await typedCache.PostEventAsync(objectId, info, payload, timeout);

            switch (response.Result)
            {
                case ServerResult.HandlerDeliveredAtLeastOnce:
                    return;

                case ServerResult.HandlerException:
                    if (response.ErrorData == null || response.ErrorData.Length == 0)
                    {
                        throw new AldatorModuleException($"The message handler for module '{typedCache.Name}' and object ID '{objectId}' encountered an error but did not return error data.");
                    }
                    else
                    {
                        throw new AldatorModuleException($"The message handler for module '{typedCache.Name}' and object ID '{objectId}' encountered an error: {System.Text.Encoding.UTF8.GetString(response.ErrorData)}");
                    }

                default:
                    throw new System.Exception($"Unexpected result from PostEventAsync: {response.Result}");
            }
        }
    }


    /// <summary>
    /// Provides a client for interacting with AldaTor StateServer API modules that use the message 
    /// protocol to specify operation IDs and arguments. This client can be used to send messages to
    /// API modules that do not respond to the API module calling convention (specific operation IDs
    /// and a single buffer payload).
    /// </summary>
    /// <inheritdoc cref="MessageModuleClient"/>
    public class MessageModuleClient<TSydavanObject> : MessageModuleClient
    {
        private readonly System.Action<TSydavanObject, System.IO.Stream> _serializer;
        private readonly System.Func<System.IO.Stream, TSydavanObject> _deserializer;

        /// <summary>
        /// The typed cache used to deliver messages to the module.
        /// </summary>
        public Cache<string, TSydavanObject> Cache => (Cache<string, TSydavanObject>)_cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="MessageModuleClient{TSydavanObject}"/> class
        /// </summary>
        /// <param name="moduleName">Name of the module being accessed; this value is case sensitive.</param>
        /// <param name="gridConnection">Connection to the grid backing store.</param>
        public MessageModuleClient(string moduleName, GridConnection gridConnection)
            : base(moduleName, gridConnection)
        {
        }

        /// <inheritdoc cref="MessageModuleClient(string, GridConnection)"/>
        public MessageModuleClient(string moduleName, GridConnection gridConnection, System.Action<TSydavanObject, System.IO.Stream> serializer, System.Func<System.IO.Stream, TSydavanObject> deserializer)
            : base(moduleName, gridConnection)
        {
            _serializer = serializer ?? throw new System.ArgumentNullException(nameof(serializer), "Serializer cannot be null.");
            _deserializer = deserializer ?? throw new System.ArgumentNullException(nameof(deserializer), "Deserializer cannot be null.");

            // The base constructor built the cache before the serializers were assigned.
            _cache = BuildCache(moduleName, gridConnection);
        }

        /// <inheritdoc cref="MessageModuleClient(Cache)"/>
        public MessageModuleClient(Cache<string, TSydavanObject> cache)
            :base(cache)
        {
        }

        internal override Cache BuildCache(string moduleName, GridConnection gridConnection)
        {
            var builder = new CacheBuilder<string, TSydavanObject>(moduleName, gridConnection);
            if (_serializer != null && _deserializer != null)
            {
                builder.SetSerialization(_serializer, _deserializer);
            }
            else
            {
                builder.SetSerialization(DefaultModuleSerialization.Serialize<TSydavanObject>, DefaultModuleSerialization.Deserialize<TSydavanObject>);
            }

            return builder.Build();
        }

        /// <summary>
        /// Sends a message to the API module for the specified object ID.
        /// </summary>
        /// <param name="objectId">The ID of the object that will handle the method.</param>
        /// <param name="message">The binary contents of the message.</param>
        /// <param name="timeout">An optional timeout to wait for the message to be delivered.</param>
        /// <returns>A <see cref="Task"/>.</returns>
        public override Task SendMessageAsync(string objectId, byte[] message, System.TimeSpan? timeout = default)
        {
            return SendAsync<TSydavanObject>(objectId, message, timeout);
        }
    }
}
