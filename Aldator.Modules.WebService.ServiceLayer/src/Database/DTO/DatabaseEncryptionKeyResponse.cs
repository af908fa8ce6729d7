/*
 * Reply to a key request: success flag, message, key bytes and host IP, all settable only at
 * initialization.
 */
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Database.DTO
{
    public sealed class DatabaseEncryptionKeyResponse
    {
        public bool Success { get; init; }

        public string Message { get; init; }

        public byte[] Key { get; init; }

        public string HostIP { get; init; }
    }
}
