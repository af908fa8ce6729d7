/*
 * Stream helpers shared by the request and response classes: extension methods that read an exact
 * number of bytes or fail, a classifier for connection-related exceptions, and a helper that
 * throws protocol errors quoting the first header bytes.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;

namespace Aldator.Client.Net.Messaging
{
    internal static class MessagingHelper
    {
        /// <summary>
        /// Loops until exactly bytesToRead bytes fill the buffer from index 0, and each read
        /// resumes where the previous one ended. For example, 96 bytes arriving as 60 and then 36
        /// take two reads, at offsets 0 and 60. A zero-byte read before the count is reached means
        /// the stream ended and raises an IOException.
        /// </summary>
        public static async Task RecvAsync(this Stream stream, byte[] buffer, int bytesToRead)
        {
            if (bytesToRead > buffer.Length)
            {
                throw new ArgumentException("buffer too small");
            }

            int idx;
            int bytesRemaining = bytesToRead;
            do
            {
                idx = bytesToRead - bytesRemaining;
                int bytesRead = await stream.ReadAsync(buffer, idx, bytesRemaining).ConfigureAwait(false);
                bytesRemaining -= bytesRead;
                
                if (bytesRead == 0 && bytesRemaining > 0)
                {
                    throw new IOException("No response from AldaTor service.");
                }
            } while (bytesRemaining > 0);
            
            if (bytesRemaining < 0)
            {
                throw new ProtocolViolationException("Protocol error during Recv operation.");
            }
        }


        // Blocking version of the previous function.
        public static void Recv(this Stream stream, byte[] buffer, int bytesToRead)
        {
            if (bytesToRead > buffer.Length)
            {
                throw new ArgumentException("buffer too small");
            }

            int idx;
            int bytesRemaining = bytesToRead;
            do
            {
                // Same offset bookkeeping as RecvAsync: the next read starts after the bytes
                // already received.
                idx = bytesToRead - bytesRemaining;
                int bytesRead = stream.Read(buffer, idx, bytesRemaining);
                bytesRemaining -= bytesRead;
                if (bytesRead == 0 && bytesRemaining > 0)
                {
                    throw new IOException("No response from AldaTor service.");
                }
            } while (bytesRemaining > 0);
            if (bytesRemaining < 0)
            {
                throw new ProtocolViolationException("Protocol error during Recv operation.");
            }
        }

        // Return true for exceptions that are related to connection state. Connection errors
        // may warrant connection retry.
        public static bool IsConnectivityException(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            // IO, socket and timeout exceptions are counted as connectivity failures directly.
            if (ex is IOException || ex is SocketException || ex is TimeoutException)
            {
                return true;
            }

            // An AggregateException qualifies only if every flattened inner exception does, so a
            // single unrelated inner exception makes the result false. An aggregate with no inner
            // exceptions returns true. Any other exception type returns false.
            AggregateException aggEx = ex as AggregateException;
            if(aggEx != null)
            {
                foreach(Exception innerEx in aggEx.Flatten().InnerExceptions)
                {
                    if(!IsConnectivityException(innerEx))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Always throws a ProtocolViolationException. The text includes up to the first 32 bytes
        /// as dash-separated hex, such as "0A-FF-01". A null array gives an empty byte list, and a
        /// blank msg is replaced by a generic message.
        /// </summary>
        public static void ThrowMessageHeaderProtocolException(string msg, byte[] messageHeaderBytes)
        {
            string bytesString = String.Empty;

            if (messageHeaderBytes != null)
            {
                int length = messageHeaderBytes.Length >= 32 ? 32 : messageHeaderBytes.Length;
                bytesString = BitConverter.ToString(messageHeaderBytes, 0, length);
            }

            if (!String.IsNullOrWhiteSpace(msg))
            {
                throw new ProtocolViolationException(msg + " First bytes: " + bytesString);
            }
            else
            {
                throw new ProtocolViolationException("Protocol violation. First bytes: " + bytesString);
            }
        }
    }
}
