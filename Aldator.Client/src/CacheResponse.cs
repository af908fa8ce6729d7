/*
 * Wraps a server result, key, in-process cache result, version and lock tokens into a response
 * object. Each of the three constructors records whether the operation was a read and checks which
 * results it accepts. For a successful read the Value getter returns the stored value. For a
 * failed read it turns Result into a typed exception. For a non-read operation it always throws.
 */
using Aldator.Client.Net;
using System;

namespace Aldator.Client
{
    // A thin shell to convert a server response into suitable client API responses.
    public class CacheResponse<TKey, TValue>
    {
        private string _operation;
        private TValue _value;
        private bool _isRead;

        /// <summary>
        /// Successful-read constructor; it rejects anything other than Retrieved or Added.
        /// </summary>
        internal CacheResponse(ServerResult result, string operation, TKey key, TValue value, InProcCacheResult inProcResult, VersionToken version,
            LockToken lockToken, ReadResultFlags readResultFlags)
        {
            if (result != ServerResult.Retrieved && result != ServerResult.Added) {
                throw new ArgumentException("Unexpected result.", "result");
            }

            _isRead = true;
            _value = value;
            _operation = operation;
            Result = result;
            Key = key;
            InProcCacheResult = inProcResult;
            Version = version;
            LockToken = lockToken;

            // A stale flag overrides the accepted result. For example, Added with DataMayBeStale
            // set becomes RetrievedStale, and Value still returns the value.
            if ((readResultFlags & ReadResultFlags.DataMayBeStale) != 0) {
                Result = ServerResult.RetrievedStale;
            }
        }

        /// <summary>
        /// Failed-read constructor: the value is default and both tokens are Empty, so a later
        /// Value call throws according to Result rather than returning data.
        /// </summary>
        internal CacheResponse(ServerResult result, TKey key, InProcCacheResult inProcResult, string operation)
        {
            if (result == ServerResult.Retrieved || result == ServerResult.RetrievedStale) {
                throw new ArgumentException("Expected unsuccessful result.", "result");
            }
            _isRead = true;
            _value = default;
            _operation = operation;
            Result = result;
            Key = key;
            InProcCacheResult = inProcResult;
            Version = VersionToken.Empty;
            LockToken = LockToken.Empty;
        }

        /// <summary>
        /// Constructor for operations that carry no value. Setting _isRead to false makes Value
        /// throw InvalidOperationException whatever Result holds.
        /// </summary>
        internal CacheResponse(ServerResult result, string operation, TKey key, InProcCacheResult inProcResult, VersionToken version, LockToken lockToken)
        {
            if (result == ServerResult.Retrieved || result == ServerResult.RetrievedStale) {
                throw new ArgumentException("Unexpected ServerResult.Retrieved result.", "result");
            }

            _isRead = false;
            _value = default;
            _operation = operation;
            Result = result;
            Key = key;
            InProcCacheResult = inProcResult;
            Version = version;
            LockToken = lockToken;
        }

        public ServerResult Result { get; private set; }
        public InProcCacheResult InProcCacheResult { get; private set; }
        public VersionToken Version { get; private set; }
        public LockToken LockToken { get; private set; }

        public TValue Value
        {
            get
            {
                // The read check comes before the switch, so results from non-read responses never
                // reach the NotFound or lock exceptions.
                if (_isRead) {
                    switch (Result) {
                        case ServerResult.Retrieved:
                        case ServerResult.Added:
                        case ServerResult.RetrievedStale:
                            return _value;
                        case ServerResult.NotFound:
                            throw new ObjectNotFoundException(_operation, Key.ToString());
                        case ServerResult.AlreadyLockedError:
                            throw new ObjectLockedException(_operation, Key.ToString());
                        case ServerResult.LockLostError:
                            throw new LockLostException(_operation, Key.ToString());
                    }
                    // Results not listed above, such as any other ServerResult from the
                    // failed-read constructor, end here.
                    throw new NotSupportedException(string.Format("{0} operation returned unexpected {1} result.", _operation, Result));
                }
                throw new InvalidOperationException("A value is not returned from " + _operation + " operations.");
            }
        }

        public TKey Key { get; private set; }
    }
}
