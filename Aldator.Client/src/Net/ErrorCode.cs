namespace Aldator.Client.Net
{
    /// <summary>
    /// Outcome of a request as the client sees it; the response classes map the server's
    /// <see cref="Messaging.ReturnCode"/> onto it. <see cref="AldatorException.GetException"/> turns
    /// a failure into the matching exception.
    /// </summary>
    enum ErrorCode : int
    {
        Success = 0,
        ObjectNotFound = 1,
        ObjectAlreadyExists = 2,
        ObjectLocked = 3,
        VersionMismatch = 4,
        OperationFailed = 5,
        LowMemory = 6,
        ObjectReading = 7,          // a read-through is pending
        NotAuthorized = 8,
        NotLicensed = 9,
        NotReady = 10,
        CantConnect = 11,
        Timeout = 12,
        WrongClient = 13,
        NotImplemented = 14,
        LocalStoreNameNotSet = 15,
        CantAccessRemoteStore = 16,
        NoActiveRemoteStores = 17
    }
}
