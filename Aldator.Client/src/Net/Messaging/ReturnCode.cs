namespace Aldator.Client.Net.Messaging
{
    /// <summary>
    /// Failure codes a server puts in <see cref="MessageHeader.ReturnCode"/>. A successful
    /// reply carries a positive value instead (1 = done, 2 = created, 3 = updated, 5 = read from a
    /// remote store's copy, 6/7/8 = as 1/2/3 but stored on the local store only), or the lock
    /// ticket when the request took a lock.
    /// </summary>
    enum ReturnCode : int
    {
        ObjectError = -1,
        ObjectLocked = -2,
        NoMemory = -3,
        ObjectNotFound = -4,
        // -5: the event connection belongs to another client (see WrongClientException)
        NotLicensed = -6,
        NotReady = -7,
        ReadPending = -8,
        EpochMismatch = -9,
        VersionMismatch = -10,
        // -11: object already exists, -12: invalid property spec (put only)
        Timeout = -13,
        NotAuthorized = -14,
        RemoteAccessError = -15,
        NoActiveRemoteStore = -16,
        LocalNameNotSet = -17,
        NotImplemented = -18
    }
}
