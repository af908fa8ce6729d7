/*
 * Collects a text description of a type and its properties, each with an index priority, and turns
 * it into a SHA-256 digest. An instance is either built up through the Add calls, or wraps digest
 * bytes passed to its constructor. The first ToByteArray call hashes the text, drops the builder
 * and freezes the instance, so any later Add throws. Equals and GetHashCode work on the digest but
 * hash open text on demand without freezing it. A per-instance lock guards the builder and bytes,
 * and each thread gets its own hasher because a SHA256 instance cannot be shared across threads.
 */
using System;
using System.Text;
using System.Threading;
using System.Security.Cryptography;
using System.Reflection;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    internal sealed class TypeSignature
    {
        /// <summary>
        /// Each thread gets its own SHA256 instance, so concurrent ComputeHash calls never share
        /// hasher state.
        /// </summary>
        private static readonly ThreadLocal<SHA256> s_tlsHasher = new ThreadLocal<SHA256>(() => SHA256.Create());
        /// <summary>
        /// HashSize is in bits, so a SHA-256 digest is 256 / 8 = 32 bytes.
        /// </summary>
        public static readonly int TypeSignatureLength = (s_tlsHasher.Value.HashSize / 8);
        private readonly object _lockObject = new Object();

        /// <summary>
        /// Null until ToByteArray hashes the text, unless the byte-array constructor supplied it.
        /// </summary>
        private byte[] _signatureBytes;

        /// <summary>
        /// Non-null only while the signature still accepts Add calls; null means frozen.
        /// </summary>
        private StringBuilder _signatureString;

        private string _frozenSignatureString;

        public TypeSignature(byte[] signatureBytes)
        {
            _signatureBytes = signatureBytes ?? throw new ArgumentNullException("signatureBytes");
            _signatureString = null;
            _frozenSignatureString = null;
        }

        public TypeSignature()
        {
            _signatureBytes = null;
            _signatureString = new StringBuilder();
            _frozenSignatureString = null;
        }

        /// <summary>
        /// The builder is copied under the source's lock, so the copy can be extended without
        /// affecting the source.
        /// </summary>
        public TypeSignature(TypeSignature copyFrom)
        {
            _signatureBytes = copyFrom._signatureBytes;
            _frozenSignatureString = copyFrom._frozenSignatureString;
            lock (copyFrom._lockObject)
            {
                _signatureString = (copyFrom._signatureString == null) ? null : new StringBuilder(copyFrom._signatureString.ToString());
            }
        }

        /// <summary>
        /// Hashes only on the first call and then freezes; later calls return the same stored
        /// array.
        /// </summary>
        public byte[] ToByteArray()
        {
            lock (_lockObject)
            {
                if (_signatureBytes == null)
                {
                    // Encoding.Unicode is UTF-16, so every character contributes two bytes to the
                    // hash input.
                    _frozenSignatureString = _signatureString.ToString();
                    _signatureBytes = s_tlsHasher.Value.ComputeHash(Encoding.Unicode.GetBytes(_frozenSignatureString));
                    _signatureString = null;
                }
                return _signatureBytes;
            }
        }

        internal void Add(Type type, HashIndexPriority priority)
        {
            lock (_lockObject)
            {
                if (type == null)
                {
                    throw new ArgumentNullException("type");
                }

                if (_signatureString == null)
                {
                    throw new InvalidOperationException("A TypeSignature has already been generated. This TypeSignature is now locked.");
                }

                // Each entry ends with a pipe, so type A.B at priority 2 appends "A.B|2|".
                _signatureString.Append(type.FullName).Append('|');
                AppendPriority(priority);
            }
        }

        internal void Add(PropertyInfo propertyInfo, HashIndexPriority priority)
        {
            lock (_lockObject)
            {
                if (propertyInfo == null)
                {
                    throw new ArgumentNullException("propertyInfo");
                }

                if (_signatureString == null)
                {
                    throw new InvalidOperationException("A TypeSignature has already been generated. This TypeSignature is now locked.");
                }

                // An int property named Id at priority 1 appends "System.Int32|Id|1|".
                _signatureString.Append(propertyInfo.PropertyType.FullName).Append('|').Append(propertyInfo.Name).Append('|');
                AppendPriority(priority);
            }
        }

        private void AppendPriority(HashIndexPriority priority)
        {
            // Only the numeric value of the priority enters the signature, so renumbering the enum
            // changes every digest.
            _signatureString.Append((int)priority).Append('|');
        }
        
        /// <summary>
        /// Each side's lock is taken and released in turn, never both at once.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (obj.GetType() != typeof(TypeSignature))
            {
                return false;
            }

            TypeSignature otherTypeSignature = (TypeSignature)obj;

            byte[] mySignature;

            lock (_lockObject)
            {
                mySignature = _signatureBytes ?? s_tlsHasher.Value.ComputeHash(Encoding.Unicode.GetBytes(_signatureString.ToString()));
            }

            byte[] otherSignature;

            lock (otherTypeSignature._lockObject)
            {
                otherSignature = otherTypeSignature._signatureBytes ?? s_tlsHasher.Value.ComputeHash(Encoding.Unicode.GetBytes(otherTypeSignature._signatureString.ToString()));
            }

            // Returns false at the first byte that differs.
            for (int i = 0; i < mySignature.Length; ++i)
            {
                if (mySignature[i] != otherSignature[i])
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            byte[] signatureBytes;
            lock (_lockObject)
            {
                signatureBytes = _signatureBytes ?? s_tlsHasher.Value.ComputeHash(Encoding.Unicode.GetBytes(_signatureString.ToString()));
            }

            // Not much point in trying to unweave these bytes.
            int hashCode = 0;
            for (int i = 0; i < signatureBytes.Length; ++i)
            {
                // Each byte is folded in after a three-bit left shift; bytes 01 then 02 give 0→1,
                // then (1<<3)|(0^2) = 10.
                hashCode = (hashCode << 3) | ((hashCode >> 29) ^ signatureBytes[i]);
            }

            return hashCode;
        }

        public override string ToString()
        {
            // Prefers open text, then frozen text, then the digest as dash-separated hex such as
            // "0A-1B-…", and finally "<empty>".
            return _signatureString?.ToString() ?? _frozenSignatureString ?? (_signatureBytes == null
                ? "<empty>"
                : BitConverter.ToString(_signatureBytes));
        }
    }
}
