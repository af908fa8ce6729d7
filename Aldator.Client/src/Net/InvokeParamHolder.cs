/*
 * Holds invoke parameter bytes as a slice of a caller's buffer and chooses how they travel by
 * size. Empty input yields the shared None instance. Up to 64 KiB goes inline, and anything larger
 * goes as an object under a freshly generated key. The slice is not copied, so the caller's buffer
 * must stay unchanged while the holder is in use. Inline holders write straight to a stream, while
 * object holders are read back through a read-only MemoryStream.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net
{
    // wrapper for invoke parameters in the forms of an object, immediate, or inline data.  Parameters
    // are held as raw byte arrays so no serialization is used for params in these forms.
    class InvokeParamHolder : IStreamable
    {
        private const int MaxInlineLength = 64 * 1024;

        public static InvokeParamHolder Create(byte [] buffer, int startIndex, int count)
        {
            // Only checks that the slice fits the buffer. For example, startIndex 95 and count 10
            // on a 100-byte buffer fail, since 5 < 10.
            if(buffer.Length - startIndex < count)
            {
                throw new ArgumentException("count too large for provided buffer/offset");
            }
            if (count == 0)
            {
                return InvokeParamHolder.None;
            }
            else if (count <= MaxInlineLength)
            {
                return new InvokeParamHolder(InvokeParamType.Inline, buffer, startIndex, count);
            }
            else 
            {
                return new InvokeParamHolder(InvokeParamType.Object, buffer, startIndex, count);
            }
        }

        public static InvokeParamHolder None
        {
            get
            {
                return _emptyParam;
            }
        }

        private static readonly InvokeParamHolder _emptyParam = new InvokeParamHolder();

        public InvokeParamType InvokeParamType { get; }
        public ObjectKey ObjKey { get; private set; }
        public int Length { get { return _count; } }

        private InvokeParamHolder(InvokeParamType type, byte [] buffer, int startIndex, int  count)
        {
            InvokeParamType = type;
            _startIndex = startIndex;
            _count = count;
            _buffer = buffer;
            switch(type)
            {
                case InvokeParamType.Immediate:
                    ObjKey = new ObjectKey(buffer,startIndex,count);
                    break;
                case InvokeParamType.Object:
                    // need a random ObjectKey hash but same app-guid and family in ObjectKey which  indicates using PUT()
                    byte[] key = new byte[ObjectKey.KeyLength];
                    // Bytes 16–31 of the key receive the GUID and bytes 0–15 stay zero, so each
                    // object parameter gets a distinct key.
                    Array.Copy(Guid.NewGuid().ToByteArray(), 0, key, 16, 16);
                    ObjKey = new ObjectKey(0x30000000u, key);
                    break;
                case InvokeParamType.Inline:
                    // An inline key carries only the parameter length.
                    ObjKey = new ObjectKey((uint)count);
                    break;
            }
        }

        /// <summary>
        /// Backs None: a zero-length object holder with the null key and no buffer.
        /// </summary>
        private InvokeParamHolder()
        {
            InvokeParamType = InvokeParamType.Object;
            ObjKey = ObjectKey.NullKey;
            _startIndex = 0;
            _count = 0;
            _buffer = null;
        }


        public MemoryStream AsMemoryStream()
        {
            if(InvokeParamType != InvokeParamType.Object)
            {
                throw new InvalidOperationException("Invoke parameter not stored as an object");
            }

            // The stream is read-only, so readers cannot alter the caller's buffer through it. Its
            // position 0 maps to _startIndex.
            return new MemoryStream(_buffer, _startIndex, _count,false);
        }

        public void WriteTo(Stream stream)
        {
            if(InvokeParamType != InvokeParamType.Inline)
            {
                throw new InvalidOperationException("Not an inline invoke parameter.");
            }

            stream.Write(_buffer, _startIndex, _count);
        }

        public Task WriteToAsync(Stream stream, CancellationToken cancellationToken)
        {
            if (InvokeParamType != InvokeParamType.Inline)
            {
                throw new InvalidOperationException("Not an inline invoke parameter.");
            }

            // Same slice as WriteTo, written asynchronously and cancellable through the token.
            return stream.WriteAsync(_buffer, _startIndex, _count, cancellationToken);
        }

        #region Private fields and methods
        private int _startIndex;    
        private int _count;
        private byte [] _buffer;
        #endregion
    }
}
