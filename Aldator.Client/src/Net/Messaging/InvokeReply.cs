/*
 * Decodes the fixed block describing an invocation's outcome from a byte array. It pins the array
 * and marshals it into the struct's declared field layout.
 */
using System.Runtime.InteropServices;

namespace Aldator.Client.Net.Messaging
{
	struct InvokeReply
	{
		/// <summary>
		/// The struct is read from the start of the array, so the array must hold at least Size
		/// bytes.
		/// </summary>
		public static InvokeReply Deserialize(byte[] bytes)
		{
			var res = new InvokeReply();
			var pHandle = new GCHandle();
			try
			{
				pHandle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
				res = Marshal.PtrToStructure<InvokeReply>(pHandle.AddrOfPinnedObject());
			}
			finally
			{
				if (pHandle.IsAllocated)
					pHandle.Free();
			}
			return res;
		}

		/// <summary>
		/// Returns the size of the InvokeReply.
		/// </summary>
		/// <remarks>The size of the structure.</remarks>
		public static readonly int Size = Marshal.SizeOf<InvokeReply>();
		public uint Reserved;
        public uint SuccessCount;
        public uint FailureCount;
        public uint Reserved1;
        public ObjectKey ResultsKey;
        public ObjectKey ExceptionsKey;        
	}
}
