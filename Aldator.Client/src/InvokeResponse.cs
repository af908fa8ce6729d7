using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;
using System;
using System.Threading.Tasks;

namespace Aldator.Client
{
    /// <summary>
    /// Indicates the result of an <see cref="IReplicatedMap{K,V}.ApplyAsync(string, ulong?, EntryProcessorFlags?, object, ApplyFlags?, Type)"/> call, 
    /// and its corresponding <see cref="ServerException"/> if appropriate.
    /// </summary>
    public class InvokeResponse
    {
        /// <summary>
        /// The <see cref="ServerResult"/> indicating the result of an attempted invocation.
        /// </summary>
        public ServerResult Result { get; }
        /// <summary>
        /// The number of items that were successfully iterated during the associated <see cref="IReplicatedMap{K,V}.ApplyAsync(string, ulong?, EntryProcessorFlags?, object, ApplyFlags?, Type)"/> call.
        /// </summary>
        public int SuccessCount { get; }
        /// <summary>
        /// The number of items that failed to invoke during the associated <see cref="IReplicatedMap{K,V}.ApplyAsync(string, ulong?, EntryProcessorFlags?, object, ApplyFlags?, Type)"/> call.
        /// </summary>
        public int FailureCount { get; }
        /// <summary>
        /// The byte array of the result object if the invocation was successful; <c>null</c> otherwise.
        /// </summary>
        public byte[] ResultObject { get; }
        /// <summary>
        /// The byte array of the serialized <see cref="ServerException"/> (if any), indicating the error experienced during the invocation of one or more of the items in the associated
        /// <see cref="IReplicatedMap{K,V}.ApplyAsync(string, ulong?, EntryProcessorFlags?, object, ApplyFlags?, Type)"/> call.
        /// </summary>
        public byte[] ErrorData { get; }

        internal InvokeResponse(ServerResult result, int successCount, int failureCount, byte[] resultBytes, byte[] errorBytes)
        {
            Result = result;
            SuccessCount = successCount;
            FailureCount = failureCount;
            ResultObject = resultBytes;
            ErrorData = errorBytes;
        }

        internal static InvokeResponse FromInvokeReply(Store store, InvokeReply invokeReply, 
            byte[] resultBytes, ServerResult successEnumValue)
        {
            if (invokeReply.FailureCount == 0)
            {
                // success!
                return new InvokeResponse(successEnumValue, (int)invokeReply.SuccessCount,
                    (int)invokeReply.FailureCount, resultBytes, null);
            }
            else
            {
                // failure
                byte[] errorBytes = null;

                // some or all items failed.  The key provided points to an object
                // that contains the exception(s).  We need to extract that object,
                // and delete the temporarily created object from the container.
                if (!invokeReply.ExceptionsKey.IsNullKey)
                {
                    // reference an error object
                    var readResponse = store.Read(invokeReply.ExceptionsKey,
                        LockToken.Empty, VersionToken.Empty, ReadFlags.None);
                    if (readResponse.ErrorCode == ErrorCode.Success)
                    {
                        errorBytes = readResponse.ObjectData;
                        store.Remove(invokeReply.ExceptionsKey, VersionToken.Empty, LockToken.Empty, RemoveFlags.None);
                    }
                }

                return new InvokeResponse(ServerResult.UnhandledExceptionInCallback,
                    (int)invokeReply.SuccessCount, (int)invokeReply.FailureCount, resultBytes, errorBytes);
            }
        }

        internal static async Task<InvokeResponse> FromInvokeReplyAsync(Store store, InvokeReply invokeReply,
            byte[] resultBytes, ServerResult successEnumValue)
        {
            if (invokeReply.FailureCount == 0)
            {
                // success!
                return new InvokeResponse(successEnumValue, (int)invokeReply.SuccessCount,
                    (int)invokeReply.FailureCount, resultBytes, null);
            }
            else
            {
                // failure
                byte[] errorBytes = null;

                // some or all items failed.  The key provided points to an object
                // that contains the exception(s).  We need to extract that object,
                // and delete the temporarily created object from the container.
                if (!invokeReply.ExceptionsKey.IsNullKey)
                {
                    // reference an error object
                    var readResponse = await store.ReadAsync(invokeReply.ExceptionsKey,
                        LockToken.Empty, VersionToken.Empty, ReadFlags.None).ConfigureAwait(false);
                    if (readResponse.ErrorCode == ErrorCode.Success)
                    {
                        errorBytes = readResponse.ObjectData;
                        await store.RemoveAsync(invokeReply.ExceptionsKey, 
                            VersionToken.Empty, LockToken.Empty, RemoveFlags.None).ConfigureAwait(false);
                    }
                }

                return new InvokeResponse(ServerResult.UnhandledExceptionInCallback,
                    (int)invokeReply.SuccessCount, (int)invokeReply.FailureCount, resultBytes, errorBytes);
            }
        }
    }
}
