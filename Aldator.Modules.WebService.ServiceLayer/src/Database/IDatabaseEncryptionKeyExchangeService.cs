/*
 * Contract for getting a database encryption key by ID with a preferred host IP, exposing an
 * int-keyed cache of key bytes and the SMIOperationHandler delegate.
 */
using Aldator.Client;
using Aldator.Modules.WebService.ServiceLayer.Database.DTO;

namespace Aldator.Modules.WebService.ServiceLayer.Database
{
    public interface IDatabaseEncryptionKeyExchangeService
    {
        Task<byte[]> RequestKeyAsync(string keyId, string preferredHostIP, CancellationToken cancellationToken = default);

        Cache<int, byte[]> KeyExchangeCache { get; }

        Func<int, SingleObjectInvokeArgs, Task<byte[]>> SMIOperationHandler { get; }

    }
}
