/*
 * Calls named operations in a server-side API module, either on one object chosen by a string key
 * or on all partitions at once. Both classes hold a cache named after the module and send every
 * call through it. Single-object calls wrap the caller's arguments in an SmiRequestPayload
 * together with the object ID, while all-partition calls pass the arguments as they are. The
 * non-generic class builds its own byte-array cache; the generic one is handed a typed cache by
 * the caller. Every response, sync or async, goes through the two static handlers on the
 * non-generic class, which return the result bytes or turn server and module errors into
 * exceptions.
 */
using Aldator.Modules.Abstractions;
using Aldator.Client;
using Aldator.Modules.Common;
using System.Text;

namespace Aldator.Modules.Client;

/// <summary>
/// Module client for interacting with API modules.
/// </summary>
public class ApiModuleClient
{
    /// <summary>
    /// Set once in the constructor and used by every call; its Name doubles as the module name in
    /// error messages.
    /// </summary>
    private Cache<string, byte[]> _cache;

    /// <summary>
    /// Initializes a new instance of the ApiModuleClient class.
    /// </summary>
    /// <param name="moduleName">The name of the module. Must match the module name uploaded to the AldaTor service.</param>
    /// <param name="gridConnection">The GridConnection instance used to create the underlying cache.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="gridConnection" /> is null.</exception> 
    /// <exception cref="ArgumentException">Thrown if <paramref name="moduleName" /> is null or empty.</exception> 
    public ApiModuleClient(string moduleName, GridConnection gridConnection)
    {
        // Both arguments are checked before any cache is built, so a bad argument never creates a
        // cache.
        if (gridConnection == null)
        {
            throw new ArgumentNullException(nameof(gridConnection));
        }

        if (String.IsNullOrEmpty(moduleName))
        {
            throw new ArgumentException("Module name cannot be null or empty.", nameof(moduleName));
        }

        _cache = BuildCache(moduleName, gridConnection);
    }

    /// <summary>
    /// Builds a cache keyed by string with byte-array values, passing "none" and 0 to
    /// SetClientCache; the module name becomes the cache name.
    /// </summary>
    private Cache<string, byte[]> BuildCache(string moduleName, GridConnection gridConnection)
    {
        return new CacheBuilder<string, byte[]>(moduleName, gridConnection)
            .SetClientCache("none", 0)
            .Build();
    }

    /// <summary>
    /// Invokes an operation on a module instance (SYDAVAN object).
    /// </summary>
    /// <param name="objectId">The unique string ID of the module instance (SYDAVAN object).</param>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual byte[] Invoke(string objectId, string operationId, byte[] args)
    {
        // The object ID travels twice: as the key of the invoke call and inside the payload as
        // StringKey, so the module receives it next to the raw args.
        var smiRequest = new SmiRequestPayload { StringKey = objectId, Payload = args };
        // The null last argument is passed as-is to SingleObjectInvoke; the response is decoded by
        // HandleCompletedSMI.
        return HandleCompletedSMI(_cache.SingleObjectInvoke(objectId, operationId, smiRequest.ToBytes(), invokeTimeout: null), _cache.Name, objectId);
    }

    /// <summary>
    /// Invokes an operation on a module instance (SYDAVAN object).
    /// </summary>
    /// <param name="objectId">The unique string ID of the module instance (SYDAVAN object).</param>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A task with a byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual async Task<byte[]> InvokeAsync(string objectId, string operationId, byte[] args)
    {
        var smiRequest = new SmiRequestPayload { StringKey = objectId, Payload = args };
        // Same path as Invoke, with the response awaited before it is decoded, so errors surface
        // when the task is awaited.
        return HandleCompletedSMI(await _cache.SingleObjectInvokeAsync(objectId, operationId, smiRequest.ToBytes(), invokeTimeout: null), _cache.Name, objectId);
    }

    /// <summary>
    /// Invokes an operation on all partitions in the AldaTor service.
    /// </summary>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual byte[] InvokeAll(string operationId, byte[] args)
    {
        // Unlike Invoke, args are not wrapped in an SmiRequestPayload and no object ID is sent;
        // the result is decoded by HandleCompletedInvokeAll.
        return HandleCompletedInvokeAll(_cache.Invoke(operationId, args, invokeTimeout: null), _cache.Name, operationId);
    }

    /// <summary>
    /// Invokes an operation on all partitions in the AldaTor service.
    /// </summary>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A task with a byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual async Task<byte[]> InvokeAllAsync(string operationId, byte[] args)
    {
        // Async form of InvokeAll; the response is handled the same way once awaited.
        return HandleCompletedInvokeAll(await _cache.InvokeAsync(operationId, args, invokeTimeout: null), _cache.Name, operationId);
    }

    /// <summary>
    /// Decodes a single-object response in two layers: the server result first, then the module
    /// status inside the SMI payload. It returns bytes only for InvokeCompleted plus Success; every other
    /// combination throws. Shared with the generic client.
    /// </summary>
    internal static byte[] HandleCompletedSMI(InvokeResponse response, string moduleName, string objectId)
    {
        switch (response.Result)
        {
            case ServerResult.InvokeCompleted:
                // Only an InvokeCompleted server result carries an SMI response, so ResultObject is
                // parsed only here.
                var smiResponse = SmiResponsePayload.ParseSmiResponsePayload(response.ResultObject);
                switch (smiResponse.ResponseStatus)
                {
                    // The payload is returned as parsed, with no copy or further check.
                    case SmiResponseStatus.Success: return smiResponse.Payload;

                    case SmiResponseStatus.UnhandledExceptionInModuleCallback:
                        // Null and empty error data get the same message, so callers never see a
                        // trailing blank line.
                        if (smiResponse.Payload == null || smiResponse.Payload.Length == 0)
                        {
                            throw new AldatorModuleException("The ApiProcessor threw an unhandled exception but did not return error data.");
                        }
                        else
                        {
                            // The payload holds UTF-8 error text from the module; for example, the
                            // bytes of "boom" give the message text, a newline, then "boom".
                            throw new AldatorModuleException("The ApiProcessor threw an unhandled exception:" + Environment.NewLine + Encoding.UTF8.GetString(smiResponse.Payload));
                        }

                    // Status codes map to framework exceptions rather than
                    // AldatorModuleException, so callers can tell a bad operation ID from a
                    // missing object.
                    case SmiResponseStatus.OperationIdNotFound:
                        throw new InvalidOperationException("The specified operationId was not defined in the API module. Verify [SydavanApiMethod] OperationIds in the module's ApiProcessor.");

                    case SmiResponseStatus.ObjectNotFound:
                        throw new KeyNotFoundException("The specified objectId was not found in the AldaTor service, and the module's ApiProcessor.CreateObject() implementation returned null.");

                    // Also thrown as KeyNotFoundException, so callers see the same type as for
                    // ObjectNotFound and only the message differs.
                    case SmiResponseStatus.CreationNotAllowed:
                        throw new KeyNotFoundException("The specified objectId was not found in the AldaTor service, and the API method was not marked with [SydavanApiMethod(ObjNotFoundBehavior = ObjNotFoundBehavior.Create)].");

                    default:
                        // Any status not listed above is rejected rather than passed on as a
                        // result.
                        throw new NotSupportedException($"The API module returned an unsupported status code {smiResponse.ResponseStatus}.");
                }

            // A server-level exception comes with ErrorData on the response itself, not inside an
            // SMI payload.
            case ServerResult.UnhandledExceptionInCallback:
                if (response.ErrorData == null || response.ErrorData.Length == 0)
                {
                    throw new AldatorModuleException($"The API module '{moduleName}' and object ID '{objectId}' encountered an error but did not return error data.");
                }
                else
                {
                    throw new AldatorModuleException($"The API module '{moduleName}' and object ID '{objectId}' encountered an error:{Environment.NewLine}{Encoding.UTF8.GetString(response.ErrorData)}");
                }

            // Any other server result throws a base Exception naming the result value.
            default: throw new Exception($"The AldaTor service returned an unexpected result while accessing module {moduleName}: {response.Result}");
        }
    }

    /// <summary>
    /// Decodes an all-partition response: the result object is returned directly, with no SMI
    /// payload to parse.
    /// </summary>
    internal static byte[] HandleCompletedInvokeAll(InvokeResponse response, string moduleName, string operationId)
    {
        switch (response.Result)
        {
            case ServerResult.InvokeCompleted:
                // The bytes come back exactly as the server returned them.
                return response.ResultObject;

            // Error messages name the operation ID here, since no object ID is involved.
            case ServerResult.UnhandledExceptionInCallback:
                if (response.ErrorData == null || response.ErrorData.Length == 0)
                {
                    throw new AldatorModuleException($"The API module '{moduleName}' encountered an error running operation {operationId} but did not return error data.");
                }
                else
                {
                    throw new AldatorModuleException($"The API module '{moduleName}' encountered an error running operation {operationId}:{Environment.NewLine}{Encoding.UTF8.GetString(response.ErrorData)}");
                }

            // Same fallback as the single-object handler for any other server result.
            default: throw new Exception($"The AldaTor service returned an unexpected result while accessing module {moduleName}: {response.Result}");
        }
    }
}

/// <summary>
/// Module client for interacting with API modules.
/// </summary>
public class ApiModuleClient<TSydavanObject>
{
    /// <summary>
    /// Supplied by the caller and never rebuilt; its Name is used as the module name in error
    /// messages.
    /// </summary>
    private Cache<string, TSydavanObject> _cache;

    /// <summary>
    /// Initializes a new instance of the ApiModuleClient class.
    /// </summary>
    /// <param name="cache">The underlying cache instance for the module. Must be created using the module name. The cache must use default serialization.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="cache" /> is null.</exception> 
    public ApiModuleClient(Cache<string, TSydavanObject> cache)
    {
        // Only null is rejected; the cache's name and serialization are not checked here.
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// Invokes an operation on a module instance (SYDAVAN object).
    /// </summary>
    /// <param name="objectId">The unique string ID of the module instance (SYDAVAN object).</param>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual byte[] Invoke(string objectId, string operationId, byte[] args)
    {
        var smiRequest = new SmiRequestPayload { StringKey = objectId, Payload = args };
        // Passes default for the last argument instead of null, because the cache is typed by
        // TSydavanObject; decoding reuses the non-generic handler.
        return ApiModuleClient.HandleCompletedSMI(_cache.SingleObjectInvoke(objectId, operationId, smiRequest.ToBytes(), invokeTimeout: default), _cache.Name, objectId);
    }

    /// <summary>
    /// Invokes an operation on a module instance (SYDAVAN object).
    /// </summary>
    /// <param name="objectId">The unique string ID of the module instance (SYDAVAN object).</param>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A task with a byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual async Task<byte[]> InvokeAsync(string objectId, string operationId, byte[] args)
    {
        var smiRequest = new SmiRequestPayload { StringKey = objectId, Payload = args };
        // Async form of Invoke; the same shared handler decodes the awaited response.
        return ApiModuleClient.HandleCompletedSMI(await _cache.SingleObjectInvokeAsync(objectId, operationId, smiRequest.ToBytes(), invokeTimeout: default), _cache.Name, objectId);
    }

    /// <summary>
    /// Invokes an operation on all partitions in the AldaTor service.
    /// </summary>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual byte[] InvokeAll(string operationId, byte[] args)
    {
        // Args go unwrapped, as in the non-generic InvokeAll, and the same handler decodes the
        // result.
        return ApiModuleClient.HandleCompletedInvokeAll(_cache.Invoke(operationId, args, invokeTimeout: default), _cache.Name, operationId);
    }

    /// <summary>
    /// Invokes an operation on all partitions in the AldaTor service.
    /// </summary>
    /// <param name="operationId">The string ID of the operation to invoke.</param>
    /// <param name="args">The arguments to pass to the operation.</param>
    /// <returns>A task with a byte array containing the result of the operation.</returns>
    /// <exception cref="AldatorModuleException">Thrown when an exception occurs in the API module.</exception>
    public virtual async Task<byte[]> InvokeAllAsync(string operationId, byte[] args)
    {
        // Async form of InvokeAll with default as the last argument.
        return ApiModuleClient.HandleCompletedInvokeAll(await _cache.InvokeAsync(operationId, args, invokeTimeout: default), _cache.Name, operationId);
    }
}
