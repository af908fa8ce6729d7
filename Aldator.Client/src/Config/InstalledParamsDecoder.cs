namespace Aldator.Client.Config
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// Implementation of the TEA decryption, extended with a preamble to control the decryption
    /// </summary>
    internal class InstalledParamsDecoder
    {
        /// <summary>
        /// 16 bytes of key data for decoding (placeholder)
        /// </summary>
        private static readonly byte[] date_keydata = new byte[] {
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

        /// <summary>
        /// Decode (and validate seed data) for configuration.
        /// </summary>
        /// <param name="seed">seed string (e.g., clientId)</param>
        /// <param name="seed1">integer seed</param>
        /// <param name="inputBase64">base64 encoded input</param>
        /// <returns>The decoded secret</returns>
        /// <exception cref="ArgumentNullException">Thrown if seed or inputBase64 is null</exception>
        /// <exception cref="FormatException">Thrown if inputBase64 is not valid base64</exception>
        /// <exception cref="System.IO.InvalidDataException">Thrown if decoded input is too short or its length isn't a multiple of block size</exception>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Thrown if seed validation fails</exception>
        public static string Decode(string seed, uint seed1, string inputBase64)
        {
            if (seed == null) throw new ArgumentNullException(nameof(seed));
            if (inputBase64 == null) throw new ArgumentNullException(nameof(inputBase64));

            // Decode base64 -> bytes
            byte[] all;
            try { all = DecodeBase64(inputBase64); }
            catch (FormatException ex) { throw new FormatException("Input is not valid base64.", ex); }

            if (all.Length < 8) throw new System.IO.InvalidDataException("Decoded input too short.");

            // Prepare key & initial pos
            var key = MakeKey(date_keydata);
            int pos = 0;

            // Preamble block - first 8 bytes
            byte[] preamble = new byte[8];
            Buffer.BlockCopy(all, pos, preamble, 0, 8);
            pos += 8;
            var pre = TeaDecryptBlock(preamble, key);
            uint s1 = BitConverter.ToUInt32(pre, 0);
            uint s2 = BitConverter.ToUInt32(pre, 4);

            uint cs1 = 0;
            if (!string.IsNullOrEmpty(seed))
            {
                var seedbytes = Encoding.ASCII.GetBytes(seed);
                for (int i = 0; i < Math.Min(4, seedbytes.Length); i++) cs1 |= ((uint)seedbytes[i]) << (8 * i);
            }

            // Validate seeds
            bool valid = s1 == cs1 && s2 == seed1;
            if (!valid) throw new System.Security.Cryptography.CryptographicException("Seed validation failed.");

            // Decrypt remaining blocks
            int remaining = all.Length - pos;
            if (remaining % 8 != 0) throw new System.IO.InvalidDataException("Decoded payload length is not a multiple of block size.");

            // Extract the raw bytes after the preamble
            List<byte> plainBytes = new List<byte>(remaining);
            while (pos < all.Length)
            {
                byte[] block = new byte[8];
                System.Buffer.BlockCopy(all, pos, block, 0, 8);
                pos += 8;
                var outp = TeaDecryptBlock(block, key);
                plainBytes.AddRange(outp);
            }

            // Trim trailing zeros
            int lastNonZero = plainBytes.Count;
            while (lastNonZero > 0 && plainBytes[lastNonZero - 1] == 0) lastNonZero--;
            var trimmed = plainBytes.GetRange(0, lastNonZero).ToArray();

            return Encoding.UTF8.GetString(trimmed);
        }

        // Build little-endian 32-bit key into uint[4] for TEA (packed 128-bit)
        private static uint[] MakeKey(byte[] keyData)
        {
            if (keyData == null) throw new ArgumentNullException(nameof(keyData));
            if (keyData.Length < 16) throw new ArgumentException("keyData must contain at least 16 bytes", nameof(keyData));

            var key = new uint[4];
            for (int i = 0; i < 4; i++)
            {
                int basei = i * 4;
                key[i] = ((uint)keyData[basei]) |
                         ((uint)keyData[basei + 1] << 8) |
                         ((uint)keyData[basei + 2] << 16) |
                         ((uint)keyData[basei + 3] << 24);
            }
            return key;
        }

        private static byte[] TeaDecryptBlock(byte[] block8, uint[] key)
        {
            if (block8 == null) throw new ArgumentNullException(nameof(block8));
            if (block8.Length != 8) throw new ArgumentException("Block must be 8 bytes", nameof(block8));
            if (key == null || key.Length != 4) throw new ArgumentException("Key must be 4 uints", nameof(key));

            uint v0 = (uint)block8[0] | ((uint)block8[1] << 8) | ((uint)block8[2] << 16) | ((uint)block8[3] << 24);
            uint v1 = (uint)block8[4] | ((uint)block8[5] << 8) | ((uint)block8[6] << 16) | ((uint)block8[7] << 24);

            uint k0 = key[0], k1 = key[1], k2 = key[2], k3 = key[3];
            uint n = 32;
            uint sum = unchecked(0xC6EF3720);

            while (n-- > 0)
            {
                v1 -= (((v0 << 4) + k2) ^ (v0 + sum) ^ ((v0 >> 5) + k3));
                v0 -= (((v1 << 4) + k0) ^ (v1 + sum) ^ ((v1 >> 5) + k1));
                sum -= 0x9E3779B9;
            }

            return new byte[]
            {
                (byte)(v0 & 0xFF), (byte)((v0 >> 8) & 0xFF), (byte)((v0 >> 16) & 0xFF), (byte)((v0 >> 24) & 0xFF),
                (byte)(v1 & 0xFF), (byte)((v1 >> 8) & 0xFF), (byte)((v1 >> 16) & 0xFF), (byte)((v1 >> 24) & 0xFF)
            };
        }

        private static byte[] DecodeBase64(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            int mod = s.Length % 4;
            if (mod != 0) s += new string('=', 4 - mod);
            return Convert.FromBase64String(s);
        }
    }
}
