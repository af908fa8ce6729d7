using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

#nullable enable
namespace Aldator.Modules.WebService.ServiceLayer.Auth
{
    
    /// <summary>
    /// PKCE helper class.
    /// </summary>
    public static class PkceHelper
    {
        /// <summary>
        /// Check so that the code_verifier is valid.
        /// </summary>
        /// <param name="verifier">Code verifier to check.</param>
        /// <returns>True if valid otherwise false.</returns>
        public static bool IsValidVerifier(string verifier)
            => IsValidUnreserved(verifier, minLen: 43, maxLen: 128);

        /// <summary>
        /// Check so that the code_challenge is valid.
        /// </summary>
        /// <param name="challenge">Code challenge to check.</param>
        /// <returns>True if valid otherwise false.</returns>
        public static bool IsValidCodeChallenge(string challenge)
            => IsValidUnreserved(challenge, minLen: 43, maxLen: 128);

        /// <summary>
        /// Create code challange.
        /// </summary>
        /// <param name="codeVerifier">Code verifier to use as input.</param>
        /// <returns></returns>
        public static string CreateS256CodeChallenge(string codeVerifier)
        {
            using var sha = SHA256.Create();
            byte[] bytes = Encoding.ASCII.GetBytes(codeVerifier);
            return Base64UrlEncoder.Encode(sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Validate the code verifier.
        /// </summary>
        /// <param name="codeVerifier">Code verifier.</param>
        /// <param name="expectedCodeChallenge">Expected code challenge.</param>
        /// <param name="method">Method to use, e.g. S256.</param>
        /// <returns>True if valid otherwise false.</returns>
        public static bool Validate(string codeVerifier, string expectedCodeChallenge, string method)
        {
            if (string.IsNullOrEmpty(codeVerifier) || string.IsNullOrEmpty(expectedCodeChallenge))
                return false;

            if (!IsValidVerifier(codeVerifier))
                return false;

            return FixedTimeEquals(method == "S256" ? CreateS256CodeChallenge(codeVerifier) : codeVerifier, expectedCodeChallenge);
        }

        /// <summary>
        /// Generate a cryptographically random PKCE code_verifier (RFC 7636).
        /// Length must be between 43 and 128.
        /// </summary>
        public static string GenerateCodeVerifier(int length = 64)
        {
            // Base64url alphabet size = 64 → 6 bits per char
            // number of bytes needed ≈ ceil(length * 3 / 4)
            var byteCount = Math.Max(0, (length * 3 + 3) / 4);

            var bytes = new byte[byteCount];
            using var rng = RandomNumberGenerator.Create();
            rng.GetBytes(bytes);

            // Use Microsoft’s helper to guarantee RFC-compliant base64url
            return Base64UrlEncoder.Encode(bytes);
        }

        #region Private methods
        private static bool IsValidUnreserved(string? s, int minLen, int maxLen)
        {
            if (string.IsNullOrEmpty(s) || s.Length < minLen || s.Length > maxLen)
                return false;

            foreach (char c in s)
            {
                // unreserved = ALPHA / DIGIT / "-" / "." / "_" / "~"
                if (!(char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' || c == '~'))
                    return false;
            }

            return true;
        }

        private static bool FixedTimeEqualsBase64(string a, string b)
        {
            if (!Convert.TryFromBase64String(a, Span<byte>.Empty, out var aLength) ||
                !Convert.TryFromBase64String(b, Span<byte>.Empty, out var bLength))
            {
                return false;
            }

            var aArr = new byte[aLength];
            var bArr = new byte[bLength];

            if (!Convert.TryFromBase64String(a, aArr, out _) ||
                !Convert.TryFromBase64String(b, bArr, out _))
            {
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(aArr, bArr);
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            // Constant-time comparison
            if (a.Length != b.Length)
                return false;

            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];

            return diff == 0;
        }
        #endregion Private methods
    }
}
