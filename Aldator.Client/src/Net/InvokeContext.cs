using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading.Tasks.Dataflow;

namespace Aldator.Client.Net
{
    enum InvokeParamType : byte
    {
        Object = 0,
        Immediate = 1,
        Inline = 2
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
    unsafe struct InvokeContext
    {
        // Index operation an InvokeReply echoes in its Reserved field.
        internal enum InvokeOp : uint
        {
            BulkInvoke = 2,     // SOSSLIB_INDEX_OP_INVOKE
            SimpleInvoke = 3    // SOSSLIB_INDEX_OP_INVOKE_ONE_KEY
        }

        public static readonly int Size = Marshal.SizeOf(typeof(InvokeContext));
        public Messaging.MessageHeaderCode Code;      // All nodes
        public uint HostIndex;                        // Store → Host
        public uint MergeMask;                        // Store → Host
        public uint MergeSuccessors;                  // Store → Host
        public uint NumKeys;                          // JIT → Store, similar to SMI
        public uint NumSuccessful;                    // Client → Client (if RequestSpecial is set)
        public uint NumFailed;                        // Client → Client (if RequestSpecial is set)
        public byte LocalDone;                        // Host → Store  (excluding eval callers)
        public byte NullResults;                      // similar to SmiFlag
        public byte NumHostsDone;                     // Community signaling
        public byte Reserved1;
        public QuerySource Source;                          // All nodes
        public ObjectKey ResultsKey;                  // Host → Store
        public ObjectKey ExceptionsKey;               // Host → Store
        public Messaging.IndexHeader ReqHdr;          // Store → Store.  ReqHdr.Operation contains the overridden invoke operation when fanning out invoke requests
        public ulong SmiData;                         // Host → Store
        public uint SmiDataLen;                       // Host → Store
        public fixed uint StoreMap[32];
        public fixed uint HostMap[32];          // Store → Host
        // these fields are simply to "pad" the invoke context (similar to SMI not having these invokeContext fields)
        // if changing the order of fields, note the invokecontext struct size must be a multiple of an invokeop's num keys.
        public static void Serialize(InvokeContext val, byte[] bytesOut)
        {
            if (bytesOut.Length < Size)
            {
                throw new ArgumentException("buffer too small");
            }

            // Marshal and copy to pinned buffer
            GCHandle pinnedBuf = default(GCHandle);
            try
            {
                pinnedBuf = GCHandle.Alloc(bytesOut, GCHandleType.Pinned);
                Marshal.StructureToPtr(val, pinnedBuf.AddrOfPinnedObject(), false);
            }
            finally
            {
                if (pinnedBuf.IsAllocated)
                    pinnedBuf.Free();
            }
        }

        public static InvokeContext Deserialize(byte[] bytes)
        {
            if (bytes == null)
            {
                throw new ArgumentNullException("bytes");
            }

            if (bytes.Length < Size)
            {
                throw new ArgumentException("buffer too small");
            }

            InvokeContext h = new InvokeContext();

            // Marshal and copy to pinned buffer
            GCHandle pinnedBuf = default(GCHandle);
            try
            {
                pinnedBuf = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                h = (InvokeContext)Marshal.PtrToStructure(pinnedBuf.AddrOfPinnedObject(), typeof(InvokeContext));
            }
            finally
            {
                if (pinnedBuf.IsAllocated)
                    pinnedBuf.Free();
            }

            return h;
        }
    }
}
