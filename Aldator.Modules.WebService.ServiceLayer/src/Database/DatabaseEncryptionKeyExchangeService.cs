/*
 * Moves a database encryption key between the nodes of a grid. A requesting node calls
 * RequestKeyAsync, which reads the active gateways with the preferred host first. For each gateway
 * it finds a partition the gateway owns and sends a "key request" invocation with that partition
 * id as the key of a dedicated cache. On the receiving node, RequestKeyHandler, exposed as the
 * interface's SMIOperationHandler, loads the key from the OS-specific secret store and replies
 * with a serialized response. Both sides use CamelCaseJsonSerialization, so the request and
 * response types must stay in step.
 */
using Microsoft.Extensions.Logging;
using Aldator.Client;
using Aldator.Client.KeyEncoding;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DatabaseConfiguration.DataProtection;
using Aldator.Modules.WebService.DatabaseConfiguration.DTO;
using Aldator.Modules.WebService.ServiceLayer.Database.DTO;
using System.Net;
using System.Text;

namespace Aldator.Modules.WebService.ServiceLayer.Database;

/// <summary>
/// Distributes the database encryption key between nodes through a key-exchange SMI.
/// The encryption key is retrieved from one of the active gateways.
/// The encryption key is stored encrypted
/// according to the OS type: DPAPI (Windows) or systemd credentials (Linux).
/// </summary>
public sealed class DatabaseEncryptionKeyExchangeService : IDatabaseEncryptionKeyExchangeService
{
    /// <summary>
    /// Length of the zero-filled buffer the handler sends back when it cannot load a key. A loaded
    /// key replaces this buffer, so a real key's length is whatever the store returns.
    /// </summary>
    private const int Aes256KeySize = 32; //For AES-256.
    private readonly GridConnection _gridConnection;
    private readonly ILogger<DatabaseEncryptionKeyExchangeService> _logger;
    private readonly Cache<int, byte[]> _keyExchangeCache;

    public DatabaseEncryptionKeyExchangeService
    (
        GridConnection gridConnection,
        ILogger<DatabaseEncryptionKeyExchangeService> logger
    )
    {
        _gridConnection = gridConnection;
        _logger = logger;
        // Every node builds this cache under the same fixed name. The int key used with it is the
        // partition id that RequestKeyAsync picks for each gateway.
        _keyExchangeCache = new CacheBuilder<int, byte[]>(
            "__aldator_key_encryption_sync",
            _gridConnection
        ).SetKeyEncoder(new PartitionObjectKeyEncoder()).Build();
    }

    Cache<int, byte[]> IDatabaseEncryptionKeyExchangeService.KeyExchangeCache => _keyExchangeCache;

    Func<int, SingleObjectInvokeArgs, Task<byte[]>> IDatabaseEncryptionKeyExchangeService.SMIOperationHandler => RequestKeyHandler;

    /// <summary>
    /// Returns the first non-empty key that a gateway reports as successful, or null when no
    /// gateway yields one. It throws ArgumentException for bad arguments and
    /// OperationCanceledException on cancellation.
    /// </summary>
    public async Task<byte[]?> RequestKeyAsync(string keyId, string preferredHostIP, CancellationToken cancellationToken = default)
    {
        //Validate arguments.
        if (string.IsNullOrWhiteSpace(keyId))
        {
            throw new ArgumentException("Key ID cannot be null or whitespace.", nameof(keyId));
        }

        if (string.IsNullOrWhiteSpace(preferredHostIP))
        {
            throw new ArgumentException("Preferred host IP cannot be null or whitespace.", nameof(preferredHostIP));
        }

        if (!IPAddress.TryParse(preferredHostIP, out var preferredIP))
        {
            throw new ArgumentException("Invalid preferred host IP.", nameof(preferredHostIP));
        }

        //If the preferred host info is in the current view - continue, otherwise wait and check again.
        IReadOnlyList<IPEndPoint> activeGateways = Array.Empty<IPEndPoint>();
        // The gateway view is read at most twice, with one 2-second pause. A preferred host that
        // never appears costs about 2 seconds, and the method then falls back to the list from the
        // last read.
        const int maxRetries = 2;

        for (int attempt = 0; attempt < maxRetries; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            activeGateways = _gridConnection.GetActiveGateways().Item1;

            if (activeGateways.Any(ep => ep.Address.Equals(preferredIP)))
            {
                break;
            }

            if (attempt < maxRetries - 1)
            {
                await Task.Delay(2000, cancellationToken); // waits 2 seconds
            }
        }

        var localHostIP = SLHelper.GetActiveAdapterWithGateway(_logger);
        var strlocalHostIP = localHostIP?.ToString() ?? "127.0.0.1";

        // Keeps the first endpoint for each address and moves the preferred one to the front. The
        // sort is stable, so the others keep their order: for [A, P, A, B] with P preferred, the
        // result is [P, A, B].
        var preferredFirst = activeGateways
            .DistinctBy(ep => ep.Address)
            .OrderByDescending(ep => ep.Address.Equals(preferredIP))
            .ToList();

        // A missing preferred host is only logged, and the remaining gateways are still tried.
        if (!preferredFirst.Any(ep => ep.Address.Equals(preferredIP)))
        {
            _logger.LogWarning("Preferred host {PreferredHostIP} is not among the active gateways.", preferredHostIP);
        }

        foreach (var gateway in preferredFirst)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var targetIP = gateway.Address;
            if (targetIP.Equals(localHostIP))
            {
                _logger.LogInformation("...Skipping the key request SMI call for a local host IP {LocalHostIP}.", localHostIP);
                continue;
            }

            int targetPartId;

            // First: find a partition owned by the target (first found) by Active Caching server using its partition map
            try
            {
                var targetHostPartMap = _gridConnection.GetPartitionMap(targetIP);
                // Picks the lowest index marked true, or -1 if there is none. For example, the map
                // [false, false, true] gives 2.
                targetPartId = Enumerable.Range(0, targetHostPartMap.Length)
                    .FirstOrDefault(i => targetHostPartMap[i], -1);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to retrieve the partition map for host {HostIP}.", targetIP);
                continue;
            }

            if (targetPartId < 0)
            {
                _logger.LogWarning("Host {HostIP} has no assigned partitions. Skipping.", targetIP);
                continue;
            }

            // Sending SMI call to the target partition through the key exchange cache
            var invocationParameter = new EncryptionKeySMIParameter
            {
                DataEncryptionKeyId = keyId,
                RequesterHostIpAddress = strlocalHostIP
            };

            using var crequestBytesWriteStream = new MemoryStream();
            // The payload is built once per gateway and reused for every attempt at that gateway.
            CamelCaseJsonSerialization.Serialize(invocationParameter, crequestBytesWriteStream);
            //Now there is a stream to get bytes from and send in the sminvoke.
            var bytesSMICmdParameter = crequestBytesWriteStream.ToArray();

            const int maxAttempts = 5;

            // Each gateway gets up to 5 attempts with 2 seconds between them. A gateway that never
            // answers costs about 8 seconds of delay before the next one is tried.
            for (int attemptCounter = 1; attemptCounter <= maxAttempts; attemptCounter++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    InvokeResponse response = await _keyExchangeCache.SingleObjectInvokeAsync(targetPartId, "key request", bytesSMICmdParameter);

                    switch (response.Result)
                    {
                        case ServerResult.InvokeCompleted:
                            // A null result, a response marked unsuccessful and an empty key each
                            // end this attempt through the break and lead to a retry on the same
                            // gateway.
                            if (response.ResultObject == null)
                            {
                                _logger.LogWarning("The key request SMI call to target host {HostIP} returned a null result.", targetIP);
                                break;
                            }

                            using (var responseReadStream = new MemoryStream(response.ResultObject))
                            {
                                var dbSecretResponseObject = CamelCaseJsonSerialization.Deserialize<DatabaseEncryptionKeyResponse>(responseReadStream);

                                if (dbSecretResponseObject == null || !dbSecretResponseObject.Success)
                                {
                                    _logger.LogWarning(
                                        "The key request SMI call to target host {HostIP} failed: {Message}",
                                        targetIP,
                                        dbSecretResponseObject?.Message ?? "Invalid response");
                                }
                                else if (dbSecretResponseObject.Key == null || dbSecretResponseObject.Key.Length == 0)
                                {
                                    _logger.LogWarning("The key request SMI call to target host {HostIP} returned an empty key.", targetIP);
                                }
                                else
                                {
                                    _logger.LogInformation("Successfully retrieved the key from host {HostIP}. {Message}", dbSecretResponseObject.HostIP, dbSecretResponseObject.Message);
                                    return dbSecretResponseObject.Key;
                                }
                            }
                            break;

                        case ServerResult.UnhandledExceptionInCallback:
                            {
                                // Error data from the remote callback is decoded as UTF-8 text for
                                // the log.
                                string errorText = response.ErrorData != null
                                    ? Encoding.UTF8.GetString(response.ErrorData)
                                    : "Unhandled exception during the key request SMI invocation.";

                                _logger.LogWarning("Key request from host {HostIP} failed: {Error}", targetIP, errorText);
                                break;
                            }

                        default:
                            // The when filter below lets this exception through, so an unexpected
                            // result ends the whole call instead of moving on to other gateways.
                            throw new NotSupportedException($"Unexpected SMI invoke response: {response.Result}");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation stops the call instead of being logged as a
                    // failed attempt.
                    throw;
                }
                catch (Exception ex) when (ex is not NotSupportedException)
                {
                    // Every other failure, such as a transport error or bad response JSON, is
                    // logged and counted as one attempt.
                    _logger.LogWarning(
                        ex,
                        "The key request SMI call to target host {HostIP} failed (attempt {Attempt}/{MaxAttempts}).",
                        targetIP, attemptCounter, maxAttempts);
                }

                if (attemptCounter < maxAttempts)
                {
                    await Task.Delay(2000, cancellationToken); // add some delay between retries
                }
            }

            _logger.LogWarning("Unable to retrieve key from host {HostIP} after {MaxAttempts} attempts. Trying next gateway.", targetIP, maxAttempts);
        }

        _logger.LogError("Unable to retrieve encryption key {KeyId} from any active gateway.", keyId);
        return null;
    }

    /// <summary>
    /// A handler for the key exchange SMI.
    /// Returns the requested database encryption key to the requesting node.
    /// </summary>
    private async Task<byte[]> RequestKeyHandler(int smiKey, SingleObjectInvokeArgs invokeArgs)
    {
        bool invokeResult = false;
        string invokeMessage = string.Empty;

        // Must match the operation id string that RequestKeyAsync sends.
        if (invokeArgs.OperationId != "key request")
        {
            throw new ArgumentException("Unexpected operation requested. Expected: key request");
        }

        var currHostIP = SLHelper.GetActiveAdapterWithGateway(_logger);
        byte[] encryptionKey = new byte[Aes256KeySize];

        //Unpack the request parameters
        var invocationParameter = CamelCaseJsonSerialization.Deserialize<EncryptionKeySMIParameter>(new MemoryStream(invokeArgs.Bytes));

        _logger.LogInformation(
            "Received an SMI key request from host '{RequesterHostIP}' to share the data encryption keyId '{KeyId}'.",
            invocationParameter.RequesterHostIpAddress,
            invocationParameter.DataEncryptionKeyId);

        //Load the encryption key according to the OS type
        ISecretStore keyStore;

        if (OperatingSystem.IsWindows())
        {
            // The store is opened by the key id that the requester sent, so both nodes must use
            // the same id for the same key.
            keyStore = DpapiSecretStore.CreateKeyStore(invocationParameter.DataEncryptionKeyId);
        }
        else if (OperatingSystem.IsLinux())
        {
            keyStore = SystemdCredsSecretStore.CreateKeyStore(invocationParameter.DataEncryptionKeyId);
        }
        else
        {
            throw new PlatformNotSupportedException("Database encryption-key storage is supported only on Windows and Linux.");
        }

        if (keyStore.Exists)
        {
            try
            {
                encryptionKey = keyStore.Load();
                // Success is set only when Load returns without throwing. Otherwise the exception
                // text goes back to the requester in Message.
                invokeResult = true;
                invokeMessage = $"(OperationId: \"key request\", KeyId: '{invocationParameter.DataEncryptionKeyId}', Result: success.)";
            }
            catch (Exception ex)
            {
                invokeMessage = $"An error occurred while processing the key request operation: {ex.Message}";
                _logger.LogError(ex, $"Exception while processing the key request operation (OperationId: {invokeArgs.OperationId}).");
            }
        }
        else
        {
            // If no local address was found, the host part of the message is empty.
            invokeMessage = $"The requested data encryption key '{invocationParameter.DataEncryptionKeyId}' was not found locally on host {currHostIP}.";
            _logger.LogError(invokeMessage);
        }

        //Make a response object with the database encryption key.
        var response = new DatabaseEncryptionKeyResponse
        {
            Success = invokeResult,
            Key = encryptionKey,
            Message = invokeMessage,
            HostIP = currHostIP?.ToString()
        };

        using var responseStream = new MemoryStream();
        CamelCaseJsonSerialization.Serialize(response, responseStream);
        return responseStream.ToArray();
    }
}
