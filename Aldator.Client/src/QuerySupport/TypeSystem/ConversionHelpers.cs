/*
 * Moves blittable structures between memory and bytes: Write and WriteAsync marshal a structure or
 * array into a buffer rented from the shared ArrayPool and send all of its bytes, or a leading
 * part of them, to a stream, while FromBytes pins a byte array and marshals a structure or typed
 * array back out. Every write pairs Rent with Return and every pin with Free in a finally block,
 * so a throwing stream still releases both. The remaining helpers write a little-endian int,
 * handle UTF-8 strings and copy sub-arrays.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    ///     Utility methods for writing structs into and reading from byte arrays
    ///     Assumptions:
    ///     - the byte arrays are laid-out in memory as would be if they represent
    ///       the target structures directly without encoding them.  For general
    ///       purpose binary encoding, entirely different methods would need to be used.
    /// </summary>
    internal static class ConversionHelpers
    {
        /// <summary>
        /// Writes exactly Marshal.SizeOf&lt;T&gt;() bytes; the rented array may be longer, so the
        /// byte count bounds the write, never array.Length.
        /// </summary>
        internal static void Write<T>(this Stream stream, ref T structure) where T : struct
        {
            int structSize = Marshal.SizeOf<T>();

            byte[] array = null;
            GCHandle handle = default;
            try
            {
                array = s_bufferMgr.Rent(structSize);
                // Pinning keeps the garbage collector from moving the array while StructureToPtr
                // writes through its raw address.
                handle = GCHandle.Alloc(array, GCHandleType.Pinned);

                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
                stream.Write(array, 0, structSize);
            }
            finally
            {
                // handle is still default if Alloc never ran, so IsAllocated guards Free; the null
                // check does the same for Return.
                if (handle.IsAllocated)
                    handle.Free();
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        /// <summary>
        /// Takes structure by value because async methods cannot have ref parameters; the pin is
        /// held across the await and released only when the write completes or fails.
        /// </summary>
        internal static async Task WriteAsync<T>(this Stream stream, T structure, CancellationToken cancellationToken = default) where T : struct
        {
            int structSize = Marshal.SizeOf<T>();

            byte[] array = null;
            GCHandle handle = default;
            try
            {
                array = s_bufferMgr.Rent(structSize);
                handle = GCHandle.Alloc(array, GCHandleType.Pinned);

                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
                await stream.WriteAsync(array, 0, structSize, cancellationToken);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        /// <summary>
        /// Writes only the first length bytes of the marshalled structure, so a caller can send
        /// just the part it needs; length 4 on a 16-byte structure sends bytes 0 to 3.
        /// </summary>
        internal static void Write<T>(this Stream stream, ref T structure, int length) where T : struct
        {
            int structSize = Marshal.SizeOf<T>();
            // Checked before renting, so a length of -1 or structSize + 1 throws without touching
            // the pool or the stream.
            if ((length > structSize) || (length < 0))
                throw new ArgumentOutOfRangeException(nameof(length), length, $"Expected Length to be <= {structSize} and >= 0");

            byte[] array = null;
            GCHandle handle = default;
            try
            {
                array = s_bufferMgr.Rent(structSize);
                handle = GCHandle.Alloc(array, GCHandleType.Pinned);

                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
                stream.Write(array, 0, length);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        internal static async Task WriteAsync<T>(this Stream stream, T structure, int length, CancellationToken cancellationToken = default) where T : struct
        {
            int structSize = Marshal.SizeOf<T>();
            if ((length > structSize) || (length < 0))
                throw new ArgumentOutOfRangeException(nameof(length), length, $"Expected Length to be <= {structSize} and >= 0");

            byte[] array = null;
            GCHandle handle = default;
            try
            {
                array = s_bufferMgr.Rent(structSize);
                handle = GCHandle.Alloc(array, GCHandleType.Pinned);

                Marshal.StructureToPtr(structure, handle.AddrOfPinnedObject(), false);
                await stream.WriteAsync(array, 0, length, cancellationToken);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        /// <summary>
        /// Writes the whole array as contiguous raw elements; the byte count is element size times
        /// count, so three 8-byte elements give 24 bytes.
        /// </summary>
        internal static void Write<T>(this Stream stream, T[] source) where T : struct
        {
            int byteCount = Marshal.SizeOf<T>() * source.Length;

            byte[] array = null;
            GCHandle handle = default;
            try
            {
                array = s_bufferMgr.Rent(byteCount);
                // Here the source array itself is pinned, not the rented buffer, because its
                // address is where the copy starts.
                handle = GCHandle.Alloc(source, GCHandleType.Pinned);

                Marshal.Copy(Marshal.UnsafeAddrOfPinnedArrayElement(source, 0), array, 0, byteCount);
                stream.Write(array, 0, byteCount);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        internal static async Task WriteAsync<T>(this Stream stream, T[] source, CancellationToken cancellationToken = default) where T : struct
        {
            int byteCount = Marshal.SizeOf<T>() * source.Length;

            byte[] array = null;
            GCHandle handle = default;
            try
            {
                array = s_bufferMgr.Rent(byteCount);
                handle = GCHandle.Alloc(source, GCHandleType.Pinned);

                Marshal.Copy(Marshal.UnsafeAddrOfPinnedArrayElement(source, 0), array, 0, byteCount);
                await stream.WriteAsync(array, 0, byteCount, cancellationToken);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        /// <summary>
        /// Reads one structure from the start of array; a null array yields default(T) instead of
        /// an exception.
        /// </summary>
        internal static T FromBytes<T>(this byte[] array) where T : struct
        {
            if (array == null)
                return default(T);

            T structure          = default(T);
            GCHandle handle      = default(GCHandle);
            try
            {
                handle    = GCHandle.Alloc(array, GCHandleType.Pinned);
                // PtrToStructure reads Marshal.SizeOf<T>() bytes from the pinned start, so array
                // must be at least that long.
                structure = Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
            }

            return structure;
        }

        /// <summary>
        /// Same as the overload above but starts offset bytes in; an offset at or past the end,
        /// such as 10 on a 10-byte array, returns default(T).
        /// </summary>
        internal static T FromBytes<T>(this byte[] array, int offset) where T : struct
        {
            if (array == null)
                return default(T);
            if (offset >= array.Length)
                return default(T);

            T structure     = default(T);
            GCHandle handle = default(GCHandle);
            try
            {
                handle    = GCHandle.Alloc(array, GCHandleType.Pinned);
                structure = Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject() + offset);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
            }

            return structure;
        }

        /// <summary>
        /// Copies elementCount elements starting at byte offset into a new array; returns null for
        /// a null source or an offset at or past its end.
        /// </summary>
        internal static T[] FromBytes<T>(this byte[] source, int offset, int elementCount) where T : struct
        {
            if (source == null)
                return null;
            if (offset >= source.Length)
                return null;

            var array                = new T[elementCount];
            GCHandle handle = default(GCHandle);
            try
            {
                handle     = GCHandle.Alloc(array, GCHandleType.Pinned);
                // The byte count is element size times element count, so 4 ints need 16 bytes from
                // offset onward.
                int length = Marshal.SizeOf<T>() * elementCount;

                Marshal.Copy(source, offset, handle.AddrOfPinnedObject(), length);
            }
            finally
            {
                if (handle.IsAllocated)
                    handle.Free();
            }

            return array;
        }

        /// <summary>
        /// Writes value as four bytes, least significant first, whatever the platform's byte order;
        /// 0x01020304 becomes 04 03 02 01.
        /// </summary>
        internal static void Write(this Stream stream, int value)
        {
            byte[] array = s_bufferMgr.Rent(4);
            try
            {
                array[0] = (byte)value;
                array[1] = (byte)(value >> 8);
                array[2] = (byte)(value >> 16);
                array[3] = (byte)(value >> 24);
                stream.Write(array, 0, 4);
            }
            finally
            {
                if (array != null)
                    s_bufferMgr.Return(array);
            }
        }

        /// <summary>
        /// Encodes the string as UTF-8 and passes null through as null.
        /// </summary>
        public static byte[]? GetBytes(this string value) => value == null ? null : Encoding.UTF8.GetBytes(value);

        /// <summary>
        /// Decodes count UTF-8 bytes from offset; returns null for null bytes or an offset beyond
        /// the end, while an offset equal to the length with count 0 gives an empty string.
        /// </summary>
        public static string? ToString(byte[] bytes,
                                       int    offset,
                                       int    count) => bytes == null || offset > bytes.Length ? null : Encoding.UTF8.GetString(bytes, offset, count);

        /// <summary>
        /// Returns a new array holding count bytes from offset, or null when bytes is null or the
        /// range runs past the end; for a 10-byte array, offset 8 with count 3 needs 11 bytes and
        /// gives null.
        /// </summary>
        public static byte[]? CopyFrom(this byte[] bytes,
                                       int          offset,
                                       int          count)
        {
            if (bytes is null)
                return null;
            if (offset + count > bytes.Length)
                return null;

            var output = new byte[count];
            Array.Copy(bytes, offset, output, 0, count);
            return output;
        }

        /// <summary>
        /// Process-wide pool behind every temporary buffer here; returned arrays are handed out
        /// again to later rents, so no array may be kept after Return.
        /// </summary>
        private static ArrayPool<byte> s_bufferMgr = ArrayPool<byte>.Shared;
    }
}
