using System.Collections.Generic;
using System.IO;
using Aldator.Client;
using Aldator.Modules.Abstractions;
using Aldator.Modules.Common;
using System.Threading.Tasks;

namespace Aldator.Modules.Client
{
    /// <summary>
    /// Provides a client for interacting with AldaTor StateServer API modules.
    /// </summary>
    /// <remarks>
    /// This class handles cache creation using the provided module name and
    /// connection, and exposes invoke methods for calling API operations.
    /// </remarks>
    public class ApiModuleClient
    {
        private Cache<string, byte[]> _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiModuleClient"/> class
        /// </summary>
        /// <param name="moduleName">Name of the module being accessed; this value is case sensitive.</param>
        /// <param name="gridConnection">Connection to the grid-based StateServer object store.</param>
        public ApiModuleClient (string moduleName, GridConnection gridConnection)
        {
            if (gridConnection is null) throw new System.ArgumentNullException(nameof(gridConnection));
            if (string.IsNullOrEmpty(moduleName)) throw new System.ArgumentException("Module name cannot be null or empty.", nameof(moduleName));

            _cache = BuildCache(moduleName, gridConnection);
        }

        private Cache<string, byte[]> BuildCache(string moduleName, GridConnection gridConnection)
        {
            return new CacheBuilder<string, byte[]>(moduleName, gridConnection)
                .SetClientCache("none", 0)
                .Build();
        }

        /// <summary>
        /// Invokes the specified operation on the AldaTor service for
        /// the given object ID with the provided arguments.
        /// </summary>
        /// <param name="objectId">The unique identifier of the object to invoke the operation on.</param>
        /// <param name="operationId">The ID of the operation.</param>
        /// <param name="args">Arguments to pass to the operation.</param>
        /// <returns>The payload data returned from the API method.</returns>
        public virtual byte[] Invoke(string objectId, string operationId, byte[] args)
        {
            var payload = new SmiRequestPayload { StringKey = objectId, Payload = args };
            var response = _cache.SingleObjectInvoke(objectId, operationId, payload.ToBytes());

            return HandleCompletedInvoke(response, _cache.Name, objectId);
        }

        /// <summary>
        /// Asynchronously invokes the specified operation on the AldaTor service for
        /// the given object ID with the provided arguments
        /// </summary>
        /// <param name="objectId">The unique identifier of the object to invoke the operation on.</param>
        /// <param name="operationId">The ID of the operation.</param>
        /// <param name="args">Arguments to pass to the operation.</param>
        /// <returns>The payload data returned from the API method.</returns>
        public virtual async Task<byte[]> InvokeAsync(string objectId, string operationId, byte[] args)
        {
            var payload = new SmiRequestPayload { StringKey = objectId, Payload = args };
            var response = await _cache.SingleObjectInvokeAsync(objectId, operationId, payload.ToBytes());
            
            return HandleCompletedInvoke(response, _cache.Name, objectId);
        }

        internal static byte[] HandleCompletedInvoke(InvokeResponse response, string moduleName, string objectId)
        {
            switch (response.Result)
            {
                case ServerResult.HandlerException:
                    if (response.ErrorData == null || response.ErrorData.Length == 0)
                    {
                        throw new AldatorModuleException($"The API module '{moduleName}' and object ID '{objectId}' encountered an error but did not return error data.");
                    }
                    else
                    {
                        throw new AldatorModuleException($"The API module '{moduleName}' and object ID '{objectId}' encountered an error:{System.Environment.NewLine}{System.Text.Encoding.UTF8.GetString(response.ErrorData)}");
                    }
                   
                case ServerResult.ApiSuccessInvoke:
                    {
                        var payload = SmiResponsePayload.ParseSmiResponsePayload(response.ResultObject);
                        switch (payload.ResponseStatus)
                        {
                            case SmiResponseStatus.Ok:
                                return payload.Payload;

                            case SmiResponseStatus.ApiException:
                                {
                                    if (payload.Payload == null || payload.Payload.Length == 0)
                                    {
                                        throw new AldatorModuleException("The ApiProcessor threw an unhandled exception but did not return error data.");
                                    }
                                    else
                                    {
                                        throw new AldatorModuleException("The ApiProcessor threw an unhandled exception:" + System.Environment.NewLine + System.Text.Encoding.UTF8.GetString(payload.Payload));
                                    }
                                }

                            case SmiResponseStatus.InvalidOperationId:
                                throw new System.InvalidOperationException("The specified operationId was not defined in the API module. Verify [SydavanApiMethod] OperationIds in the module's ApiProcessor.");

                            case SmiResponseStatus.ObjectNotFoundCreatedNull:
                                throw new KeyNotFoundException("The specified objectId was not found in the AldaTor service, and the module's ApiProcessor.CreateObject() implementation returned null.");

                            case SmiResponseStatus.ObjectIdNotFound:
                                throw new KeyNotFoundException("The specified objectId was not found in the AldaTor service, and the API method was not marked with [SydavanApiMethod(ObjNotFoundBehavior = ObjNotFoundBehavior.Create)].");

                            default:
                                throw new System.NotSupportedException($"The API module returned an unsupported status code {payload.ResponseStatus}.");
                        }
                    }

                default:
                    throw new System.Exception($"The AldaTor service returned an unexpected result while accessing module {moduleName}: {response.Result}");
            }
        }
    }


    /// <inheritdoc cref="ApiModuleClient"/>
    public class ApiModuleClient<TSydavanObject>
    {
        private Cache<string, TSydavanObject> _cache;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiModuleClient{TSydavanObject}"/> class.
        /// </summary>
        /// <param name="cache">An initialized AldaTor cache to use for SYDAVAN module invocation.</param>
        public ApiModuleClient(Cache<string, TSydavanObject> cache)
        {
            _cache = cache ?? throw new System.ArgumentNullException(nameof(cache));
        }

        /// <inheritdoc cref="Invoke(string, string, byte[])"/> 
        public virtual byte[] Invoke(string objectId, string operationId, byte[] args)
        {
            var payload = new SmiRequestPayload { StringKey = objectId, Payload = args };
            var response = _cache.SingleObjectInvoke(objectId, operationId, payload.ToBytes());

            return ApiModuleClient.HandleCompletedInvoke(response, _cache.Name, objectId);
        }

        /// <inheritdoc cref="InvokeAsync(string, string, byte[])"/>
        public virtual async Task<byte[]> InvokeAsync(string objectId, string operationId, byte[] args)
        {
            var payload = new SmiRequestPayload { StringKey = objectId, Payload = args };
            var response = await _cache.SingleObjectInvokeAsync(objectId, operationId, payload.ToBytes());

            return ApiModuleClient.HandleCompletedInvoke(response, _cache.Name, objectId);
        }
    }
}
