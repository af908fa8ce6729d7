/*
 * Sixteen bytes in which the two GuidValue words and the private byte buffer both start at offset
 * 0, so bytes copied in can be read as two ulongs or copied back out by GetBytes.
 */
using System;
using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    [StructLayout(LayoutKind.Explicit)]
    internal partial struct ComparableGuidValue
    {
        [FieldOffset(0)]
        public unsafe fixed ulong GuidValue[2];

        #pragma warning disable 169
        [FieldOffset(0)]
        private unsafe fixed byte ComparableBytes[16];
        #pragma warning restore 169

        /// <summary>
        /// Copies exactly 16 bytes from the start of bytes, so the array must hold at least 16.
        /// </summary>
        public unsafe ComparableGuidValue(byte[] bytes)
        {
            fixed (byte* ptr = ComparableBytes)
                Marshal.Copy(bytes, 0, new IntPtr(ptr), 16);
        }

        public unsafe byte[] GetBytes()
        {
            byte[] array = new byte[16];
            fixed (byte* ptr = ComparableBytes)
                Marshal.Copy(new IntPtr(ptr), array, 0, 16);

            return array;
        }

        public static explicit operator ComparableGuidValue(Guid value) => new ComparableGuidValue(value);
    }
}
