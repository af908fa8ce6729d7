namespace Aldator.Modules.WebService.ServiceLayer.Database.DTO
{
    /// <summary>
    /// Parameter of the "key request" SMI: the data encryption key asked for and the host asking for it.
    /// </summary>
    public sealed class EncryptionKeySMIParameter
    {
        public string DataEncryptionKeyId { get; init; }

        public string RequesterHostIpAddress { get; init; }
    }
}
