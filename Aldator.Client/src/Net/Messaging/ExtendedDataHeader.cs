/*
 * Describes an extended data header holding two or three buffer blocks. Serialize writes it into a
 * caller's byte array as consecutive four-byte values in BinaryWriter's little-endian order,
 * leaving out the third block's entries unless three blocks are declared.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Aldator.Client.Net.Messaging
{
	struct ExtendedDataHeader
	{
		public int Size 
		{
			get
			{
				// With three blocks this is the full marshalled size. Otherwise it drops the two
				// four-byte values BufLen2 and BlockType2, which Serialize also skips.
				return (NumBlocks == 3) ? MaxSize : (MaxSize - 8); // handle case where we only have two blocks
			}
		}

		public MessageHeaderCode Code;
		public uint Reserved0;
		public uint Reserved1;
		public uint NumBlocks;
		public uint BufLen0;
		public BlockType BlockType0;
		public uint BufLen1;
		public BlockType BlockType1;
		public uint BufLen2;
		public BlockType BlockType2;

		private static readonly int MaxSize = Marshal.SizeOf<ExtendedDataHeader>();

		public static int Serialize(ExtendedDataHeader val, byte[] buffer, int arrayIndex)
		{
			// The room check uses the size for this NumBlocks value, not the full struct, counted
			// from arrayIndex.
			if (arrayIndex > buffer.Length - val.Size)
				throw new ArgumentException("buffer too small");

			// The MemoryStream is a writable window of exactly Size bytes over the caller's array,
			// starting at arrayIndex. Writes land directly in that array.
			BinaryWriter s = new BinaryWriter(new MemoryStream(buffer, arrayIndex, val.Size, true));
			s.Write((uint)val.Code);

			s.Write(val.Reserved0);

			s.Write(val.Reserved1);

			s.Write(val.NumBlocks);

			s.Write(val.BufLen0);

			s.Write((uint)val.BlockType0);

			s.Write(val.BufLen1);

			s.Write((uint)val.BlockType1);

			// Any NumBlocks other than 3, including 0 or 1, still writes the first two block
			// entries.
			if (val.NumBlocks == 3)
			{
				// handle case where we only have two blocks
				s.Write(val.BufLen2);

				s.Write((uint)val.BlockType2);
			}

			// Returns the number of bytes written, which matches Size for this NumBlocks value.
			return val.Size;
		}
	}
}
