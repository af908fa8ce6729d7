/*
 * Request naming a database encryption key; KeyId must be set when created.
 */
using System.Text.Json.Serialization;

namespace Aldator.Modules.WebService.ServiceLayer.Database.DTO
{
    public sealed class DatabaseEncryptionKeyRequest
    {
        public required string KeyId { get; init; }
    }
}
