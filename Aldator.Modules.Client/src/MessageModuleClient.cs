/*
 * Sends messages to single objects of a server-side message module by posting an event on a cache
 * named after the module. The base class builds a string-to-byte-array cache; the generic subclass
 * builds a string-to-TSydavanObject cache with custom or default serialization. Both route through
 * SendAsync, which casts the stored cache to the type it was built with, packs the single message
 * into a list, and attaches JSON with the target ID and module name. The posted result is either
 * accepted, turned into AldatorModuleException with the handler's error text, or rejected as
 * unexpected. The virtual BuildCache is called from the base constructor, so a subclass override
 * runs before the subclass's own fields are set.
 */
using Aldator.Client;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common;
using System.Text;

namespace Aldator.Modules.Client;

/// <summary>
/// The client interface for interacting with message modules.
/// </summary>
public class MessageModuleClient
{
    /// <summary>
    /// The underlying cache instance.
    /// </summary>
    protected Cache _cache;

    /// <summary>
    /// Initializes a new instance of the MessageModuleClient class.
    /// </summary>
    /// <param name="moduleName">The module name registered with the AldaTor service.</param>
    /// <param name="gridConnection">The GridConnection instance used to create the cache and communicate with the AldaTor  Service.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="gridConnection"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="moduleName"/> is null or empty.</exception>
    public MessageModuleClient(string moduleName, GridConnection gridConnection)
    {
        // Arguments are checked before BuildCache runs, so an override never sees a null
        // connection or empty name.
        if (gridConnection == null)
        {
            throw new ArgumentNullException(nameof(gridConnection), "GridConnection cannot be null.");
        }
        if (String.IsNullOrEmpty(moduleName))
        {
            throw new ArgumentException("Module name cannot be null or empty.", nameof(moduleName));
        }
        
        // A virtual call from the constructor: in the generic subclass this runs its override
        // before the subclass constructor body executes.
        _cache = BuildCache(moduleName, gridConnection);
    }

    /// <summary>
    /// Initializes a new instance of the MessageModuleClient class.
    /// </summary>
    /// <param name="cache">The underlying cache instance. Must be created using the module name.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="cache"/> is null.</exception>
    protected MessageModuleClient(Cache cache)
    {
        // Lets subclasses supply a ready-made cache; only null is rejected, and its value type is
        // not checked until a send casts it.
        _cache = cache ?? throw new ArgumentNullException(nameof(cache), "Cache cannot be null.");
    }

    /// <summary>
    /// Builds a string-keyed byte-array cache with the client cache set to "none" and 0, which
    /// matches the byte[] cast in SendMessageAsync.
    /// </summary>
    internal virtual Cache BuildCache(string moduleName, GridConnection gridConnection)
    {
        return new CacheBuilder<string, byte[]>(moduleName, gridConnection)
            .SetClientCache("none", 0)
            .Build();
    }

    /// <summary>
    /// Sends a message to the specified object instance of the module.
    /// </summary>
    /// <param name="objectId">Object ID of the module instance to send the message to.</param>
    /// <param name="message">The serialized message to be sent to the module instance.</param>
    /// <param name="timeout">The timeout value for the operation. Null means no timeout.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="AldatorException">Thrown if a communication related error occurs in this operation and the message could not be processed.</exception>
    /// <exception cref="TimeoutException">Thrown if the timeout expires before the operation could be completed.</exception>
    /// <exception cref="AldatorModuleException">Thrown if an unhandled exception occurs when the message is processed by the module.</exception>
    public virtual Task SendMessageAsync(string objectId, byte[] message, TimeSpan? timeout = null)
    {
        // Uses byte[] as the cache type to match BuildCache; a subclass that stores another cache
        // type must override this, as the generic subclass does.
        return SendAsync<byte[]>(objectId, message, timeout);
    }

    /// <summary>
    /// Sends a message to the specified object instance of the module.
    /// </summary>
    /// <param name="objectId">Object ID of the module instance to send the message to.</param>
    /// <param name="message">The serialized message to be sent to the module instance.</param>
    /// <param name="timeout">The timeout value for the operation. Null means no timeout.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="AldatorException">Thrown if a communication related error occurs in this operation and the message could not be processed.</exception>
    /// <exception cref="TimeoutException">Thrown if the timeout expires before the operation could be completed.</exception>
    /// <exception cref="AldatorModuleException">Thrown if an unhandled exception occurs when the message is processed by the module.</exception>
    protected async Task SendAsync<TSydavanObject>(string objectId, byte[] message, TimeSpan? timeout = null)
    {
        // Argument checks come before the cast, so bad input throws ArgumentException even when
        // the cache type is wrong.
        if (String.IsNullOrEmpty(objectId))
        {
            throw new ArgumentException("Object ID cannot be null or empty.", nameof(objectId));
        }

        if (message == null)
        {
            throw new ArgumentNullException(nameof(message), "Message cannot be null.");
        }

        // Throws InvalidCastException if the stored cache is not a Cache<string, TSydavanObject>; for
        // example, passing byte[] while the cache holds another value type.
        Cache<string, TSydavanObject> typedCache = (Cache<string, TSydavanObject>) _cache;
        // The event info carries the target ID and the cache name, which is the module name, as a
        // JSON string.
        string infoJsonString = new MessageModuleEventInfo { TargetId = objectId, TargetModuleName = typedCache.Name }.ToJsonString();
        // A single message is still packed as a one-item list.
        byte[] packedMessages = MessageList.Pack(new List<byte[]> { message });

        // The timeout is passed through; null is forwarded as-is.
        var response = await typedCache.PostEventAsync(objectId, infoJsonString, packedMessages, timeout);
        switch (response.Result)
        {
            // Posted is the only success result; the task completes without a value.
            case ServerResult.Posted:
                return;
            case ServerResult.UnhandledExceptionInCallback:
                // Null and empty error data give the same "no error data" message.
                if (response.ErrorData == null || response.ErrorData.Length == 0)
                {
                    throw new AldatorModuleException($"The message handler for module '{typedCache.Name}' and object ID '{objectId}' encountered an error but did not return error data.");
                }
                else
                {
                    // Error data is read as UTF-8 text and appended after a colon and space,
                    // without the newline the API client uses.
                    throw new AldatorModuleException($"The message handler for module '{typedCache.Name}' and object ID '{objectId}' encountered an error: {Encoding.UTF8.GetString(response.ErrorData)}");
                }
            default:
                // Any other result, including InvokeCompleted, throws a base Exception.
                throw new Exception($"Unexpected result from PostEventAsync: {response.Result}");
        }
    }
}

/// <summary>
/// The typed client interface <see cref="MessageModule{TSydavanObject}"/> component.
/// </summary>
public class MessageModuleClient<TSydavanObject> : MessageModuleClient
{
    /// <summary>
    /// Gets the underlying cache instance.
    /// </summary>
    public Cache<string, TSydavanObject> Cache => (Cache<string, TSydavanObject>) _cache;

    /// <summary>
    /// Both stay null unless the four-argument constructor sets them; BuildCache uses them only
    /// when both are set.
    /// </summary>
    private Action<TSydavanObject, Stream> _serializer;
    private Func<Stream, TSydavanObject> _deserializer;

    /// <summary>
    /// Initializes a new instance of the MessageModuleClient class.
    /// </summary>
    /// <param name="moduleName">The module name registered with the AldaTor service.</param>
    /// <param name="gridConnection">The GridConnection instance used to create the cache and communicate with the AldaTor Service. The serialization assigned to the GridConnection is used by the cache.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="gridConnection"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="moduleName"/> is null or empty.</exception>
    public MessageModuleClient(string moduleName, GridConnection gridConnection)
        : base(moduleName, gridConnection)
    {
    }

    /// <summary>
    /// Initializes a new instance of the MessageModuleClient class.
    /// </summary>
    /// <param name="moduleName">The module name registered with the AldaTor service.</param>
    /// <param name="gridConnection">The GridConnection instance used to create the cache and communicate with the AldaTor Service.</param>
    /// <param name="serializer">The custom serializer.</param>
    /// <param name="deserializer">The custom deserializer.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="gridConnection"/> is null.</exception>
    /// <exception cref="ArgumentException">Thrown if <paramref name="moduleName"/> is null or empty.</exception>
    public MessageModuleClient(string moduleName, GridConnection gridConnection, Action<TSydavanObject, Stream> serializer, Func<Stream, TSydavanObject> deserializer)
        : base(moduleName, gridConnection)
    {
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer), "Serializer cannot be null.");
        _deserializer = deserializer ?? throw new ArgumentNullException(nameof(deserializer), "Deserializer cannot be null.");
        // The base constructor already ran this class's BuildCache while both fields were still
        // null, so that first cache used default serialization; rebuilding now, after both are
        // assigned, replaces it with a cache that uses the custom pair.
        _cache = BuildCache(moduleName, gridConnection);
    }

    /// <summary>
    /// Initializes a new instance of the MessageModuleClient class.
    /// </summary>
    /// <param name="cache">The underlying cache instance.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="cache"/> is null.</exception>
    public MessageModuleClient(Cache<string, TSydavanObject> cache)
        : base(cache)
    {
    }

    /// <summary>
    /// Overrides the byte-array cache with a TSydavanObject-valued one, so SendAsync must be called
    /// with TSydavanObject, as SendMessageAsync below does.
    /// </summary>
    internal override Cache BuildCache(string moduleName, GridConnection gridConnection)
    {
        var builder = new CacheBuilder<string, TSydavanObject>(moduleName, gridConnection);
        // Custom serialization is used only when both delegates are set; otherwise the default
        // module serialization for TSydavanObject is used.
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
    /// Sends a message to the specified object instance of the module.
    /// </summary>
    /// <param name="objectId">Object ID of the module instance to send the message to.</param>
    /// <param name="message">The serialized message to be sent to the module instance.</param>
    /// <param name="timeout">The timeout value for the operation. Null means no timeout.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    /// <exception cref="AldatorException">Thrown if a communication related error occurs in this operation and the message could not be processed.</exception>
    /// <exception cref="TimeoutException">Thrown if the timeout expires before the operation could be completed.</exception>
    /// <exception cref="AldatorModuleException">Thrown if an unhandled exception occurs when the message is processed by the module.</exception>
    public override Task SendMessageAsync(string objectId, byte[] message, TimeSpan? timeout = null)
    {
        // Uses TSydavanObject so the cast in SendAsync matches the cache built by the override or
        // passed to the cache constructor.
        return SendAsync<TSydavanObject>(objectId, message, timeout);
    }
}
