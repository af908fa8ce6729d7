/*
 * Lets a process act as an Invocation Grid worker under a debugger by receiving the grid id and
 * server port over a loopback TCP socket instead of finding them already in its environment.
 * WaitForSignal accepts one connection and reads a fixed 10-byte big-endian message: protocol
 * version, grid id, then server port. It writes the id and port into the SYDAVAN_IG_ID and
 * SYDAVAN_SERVER_PORT environment variables of the current process. StartIG runs that listener on a
 * pool thread, connects to the store, asks the grid manager to attach to this worker on the
 * listening port, and blocks until the listener finishes. Listener failures are kept in a shared
 * static field and rethrown on the calling thread, and Debugging becomes true only after a clean
 * signal. These calls must finish before InvocationGridService is constructed, because its
 * constructor reads those variables.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.InvocationGrid.Hosting
{
    /// <summary>
    /// Represents a helper class for debugging an Invocation Grid.
    /// </summary>
    public class DebugHelper
    {
        /// <summary>
        /// Gets a boolean value indicating if the current process is running in Debug mode.
        /// </summary>
        public static bool Debugging { get; private set; } = false;

        /// <summary>
        /// Creates an InvocationGrid listener for the local debugging session.
        /// </summary>
        /// <param name="startupSignalPort">The port on which to listen for messages</param>
        public static void StartAndWaitForSignal(int startupSignalPort)
        {
            // Runs the listener on the caller's own thread, passing the port boxed as the object
            // argument, so this returns only after one connection has been accepted and fully read
            // or the read has failed.
            WaitForSignal(startupSignalPort);

            // WaitForSignal catches its own exceptions and stores them instead of letting them
            // escape, so this check is the only way a failed or malformed signal reaches the
            // caller.
            if (_listenerException != null)
            {
                throw _listenerException;
            }

            Debugging = true;
        }

        /// <summary>
        /// Starts an InvocationGrid. Intended to be called from the InvocationGrid worker process.
        /// </summary>
        /// <param name="igName">The name of the InvocationGrid to start</param>
        /// <param name="startupParam">The startup parameter</param>
        /// <param name="startupSignalPort">The port on which to listen for messages</param>
        /// <param name="devConnectionString">The connection string to the AldaTor store supporting the Invocation Grid</param>
        /// <param name="igOptions">InvocationGrid options</param>
        public static void StartIG(string igName, byte[] startupParam, int startupSignalPort, string devConnectionString, Client.GridDeployment.InvocationGridOptions igOptions)
        {
            // A null options argument falls back to the default options, which is the same value
            // the four-argument overload passes.
            igOptions = igOptions ?? Client.GridDeployment.InvocationGridOptions.Default;
            // The listener runs on a pool thread so this thread can go on to connect and request
            // the attach while the listener waits for its single connection.
            ThreadPool.QueueUserWorkItem(WaitForSignal, startupSignalPort);

            // Give the thread a chance to start listening.
            Thread.Sleep(500);

            var conn = Client.GridConnection.Connect(devConnectionString);

            // Only the count of Item1 in the returned tuple is checked; if that collection is
            // null, the count is null, the comparison is false, and debugging proceeds.
            if (conn.GetActiveGateways().Item1?.Count > 1)
            {
                throw new NotSupportedException("Cannot debug IG against a multi-host store.");
            }

            // The attach task is discarded, so whether this method succeeds depends only on the
            // listener's outcome checked below.
            _ = Task.Run(() => Client.GridDeployment.InvocationGridManager.AttachToRunningWorker(conn, igName, (ushort)startupSignalPort, startupParam, igOptions));

            // Not using the asynchronous version of this because we need to keep the InvocationGridManager's background thread from being torn down.
            _startSignalReceived.WaitOne();

            // The listener sets _startSignalReceived in its finally block even when it fails, so
            // the wait above always ends once the listener stops, and this check separates success
            // from failure.
            if (_listenerException != null)
            {
                throw _listenerException;
            }

            Debugging = true;
        }

        /// <summary>
        /// Starts an InvocationGrid. Intended to be called from the InvocationGrid worker process.
        /// </summary>
        /// <param name="igName">The name of the InvocationGrid to start</param>
        /// <param name="startupParam">The startup parameter</param>
        /// <param name="startupSignalPort">The port on which to listen for messages</param>
        /// <param name="devConnectionString">The connection string to the AldaTor store supporting the Invocation Grid</param>
        public static void StartIG(string igName, byte[] startupParam, int startupSignalPort, string devConnectionString)
        {
            StartIG(igName, startupParam, startupSignalPort, devConnectionString, Client.GridDeployment.InvocationGridOptions.Default);
        }

        /// <summary>
        /// The highest protocol version this reader accepts; a sender announcing a higher version
        /// is rejected before any grid data is read, and lower versions are parsed with the same
        /// layout.
        /// </summary>
        private const int MAX_DEBUG_SIGNAL_PROTOCOL_VER = 1;

        /// <summary>
        /// An auto-reset event, so a single Set releases one waiter and the event returns to
        /// unsignaled; StartIG is the only method that waits on it.
        /// </summary>
        private static AutoResetEvent _startSignalReceived = new AutoResetEvent(false);
        /// <summary>
        /// Written by the listener thread and read by the caller after the wait; nothing in this
        /// class resets it, so once set, every later start call in the process also throws it.
        /// </summary>
        private static Exception _listenerException = null;

        // Waits for a start signal message to arrive which will contain the IG ID and server port info.
        // When this function is called as a ThreadPool callback its argument is an int containing the port number to listen on.
        // When this function is called directly by the application its argument is also an int containing the port number to listen on.
        private static void WaitForSignal(object arg)
        {
            TcpListener listener = null;
            TcpClient client = null;

            try
            {
                // An argument that is not a boxed int throws InvalidCastException here, and that
                // exception is caught and stored like any other listener failure.
                int port = (int)arg;

                // Binding to loopback means only a client on the same machine can deliver the
                // signal.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();

                Console.Write($"Waiting for IG start signal on port {port}... ");

                // Only one connection is ever accepted; the listener is stopped in the finally
                // block, so later connection attempts are refused.
                client = listener.AcceptTcpClient(); // This blocks until a connection arrives.
                Console.WriteLine("Connected!");

                var stream = client.GetStream();

                // always big-endian
                byte[] protocolVerRecvd = new byte[4];
                // The three fields are read in a fixed order with no delimiters: a 4-byte version,
                // a 4-byte grid id and a 2-byte server port, 10 bytes in total.
                Recv(stream, protocolVerRecvd, protocolVerRecvd.Length);
                // On little-endian machines the bytes are reversed before BitConverter reads them;
                // for example, 00 00 00 01 becomes 01 00 00 00 and decodes as 1.
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(protocolVerRecvd);
                }

                if (BitConverter.ToInt32(protocolVerRecvd, 0) > MAX_DEBUG_SIGNAL_PROTOCOL_VER)
                {
                    throw new Exception("Unsupported debug protocol. Please update to the latest Aldator.InvocationGrid.Hosting package.");
                }

                // This is a signal to the IG runner to let it know an IG is starting. It will contain the IG ID and server port number.
                // always big-endian
                byte[] igId = new byte[4];
                Recv(stream, igId, igId.Length);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(igId);
                }
                var id = BitConverter.ToUInt32(igId, 0);
                // The id is stored as decimal text, which is the form InvocationGridService parses
                // back with uint.TryParse.
                Environment.SetEnvironmentVariable("SYDAVAN_IG_ID", id.ToString());

                // always big-endian
                byte[] svrPort = new byte[2];
                Recv(stream, svrPort, svrPort.Length);
                if (BitConverter.IsLittleEndian)
                {
                    Array.Reverse(svrPort);
                }
                // For example, the bytes 1F 90 arrive, are reversed to 90 1F, decode as 8080, and
                // are stored as the string "8080".
                ushort port2 = BitConverter.ToUInt16(svrPort, 0);
                Environment.SetEnvironmentVariable("SYDAVAN_SERVER_PORT", port2.ToString());

                Console.WriteLine($"Start signal received for IG {id}.");
            }
            catch (Exception ex)
            {
                // Any failure, including a stream that closes early or an unsupported version,
                // ends reading here; environment variables already set by earlier steps stay set.
                _listenerException = ex;
            }
            finally
            {
                // Set runs first in the finally block so the waiting caller is released on both
                // success and failure; by this point _listenerException has already been written.
                _startSignalReceived.Set();

                // Close and Stop failures are swallowed so that cleanup cannot replace the outcome
                // already recorded.
                try
                {
                    client?.Close();
                }
                catch
                { }

                try
                {
                    listener?.Stop();
                }
                catch
                { }
            }
        }

        /// <summary>
        /// Fills the first bytesToRead bytes of buffer, looping because a single stream Read may
        /// return fewer bytes than requested.
        /// </summary>
        private static void Recv(Stream stream, byte[] buffer, int bytesToRead)
        {
            if (bytesToRead > buffer.Length)
            {
                throw new ArgumentException("buffer too small");
            }
            int start = 0;
            var bytesRemaining = bytesToRead;
            do
            {
                // start is the number of bytes already read, so each Read appends after the
                // earlier data; for a 4-byte field that arrives as 3 bytes and then 1, the second
                // call reads 1 byte into index 3.
                start = bytesToRead - bytesRemaining;
                var read = stream.Read(buffer, start, bytesRemaining);
                bytesRemaining -= read;
                // A Read that returns 0 means the peer closed the stream before the field was
                // complete.
                if (read == 0 && bytesRemaining > 0)
                {
                    throw new IOException("No response from IgBootrapper.");
                }

            } while (bytesRemaining > 0);

            if (bytesRemaining < 0)
            {
                throw new ProtocolViolationException("Protocol error during Recv operation.");
            }
        }
    }
}
