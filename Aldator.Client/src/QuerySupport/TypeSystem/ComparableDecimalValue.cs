/*
 * Turns a decimal into a fixed 16-byte form meant to sort correctly in an index: the constructor
 * rescales by a constant multiplier and stores sign, scale and three magnitude words separately.
 * CompareTo orders by sign, then scale, then magnitude from the high word down, and the explicit
 * conversion rebuilds a decimal from the stored parts.
 */
using System.Runtime.InteropServices;

namespace Aldator.Client.QuerySupport.TypeSystem
{
    /// <summary>
    ///     This structure defines a comparable decimal value. To support comparing decimal values, the values must be normalized to have the same number of digits after decimal point. If this is not done the values will not compare correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ComparableDecimalValue
    {
        /// <summary>
        ///     Use the decimalNormalizer to multiply decimal value in order to normalize it to always have 28 digits after decimal point.
        /// </summary>
        private static readonly decimal decimalNormalizer = new decimal(0x10000000, 0x3E250261, 0x204FCE5E, false, 28);

        /// <summary>
        ///     Sign is coded as either 1 or -1, Can be compared as -sign
        /// </summary>
        public readonly short sign;

        /// <summary>
        /// Scale from the decimal's flags word, that is, the count of digits after the decimal
        /// point.
        /// </summary>
        public readonly short exponent;

        /// <summary>
        ///     New bits for three uint32 parts
        /// </summary>
        #pragma warning disable 649
        public readonly uint hi, m, lo;
        #pragma warning restore 649

        /// <summary>
        ///     Convert decimal to a normalized comparable format
        /// </summary>
        /// <param name="value"></param>
        public ComparableDecimalValue(ref decimal value)
        {
            // Zero, including negative zero, skips the multiplication and gets sign 1 and scale 28
            // with no magnitude bits set.
            if (value == decimal.Zero)
            {
                sign = 1;
                exponent = 28;
                hi = 0;
                m = 0;
                lo = 0;
            }
            else
            {
                // Normalize decimal value to always 28 digits after decimal. This is required for
                // decimal to be compared correctly in a index/tree structure
                int[] normBits = decimal.GetBits(value * decimalNormalizer);
                sign = (normBits[3] < 0) ? (short)-1 : (short)1;
                // Clearing bit 31 drops the sign before the shift, leaving the scale from bits 16
                // to 23; a flags word of 0x801C0000 gives sign -1 and exponent 28.
                exponent = (short)((normBits[3] & 0x7FFFFFFF) >> 16);
                lo = (uint)normBits[0];
                m = (uint)normBits[1];
                hi = (uint)normBits[2];
            }
        }

        public static explicit operator ComparableDecimalValue(decimal value) => new ComparableDecimalValue(ref value);

        public static explicit operator decimal(ComparableDecimalValue value) => new decimal((int)value.lo, (int)value.m, (int)value.hi, value.sign < 0, (byte)value.exponent);

        /// <summary>
        /// Signs compare first: -1 minus 1 is -2, so every negative value sorts below zero and the
        /// positives.
        /// </summary>
        public int CompareTo(ComparableDecimalValue other)
        {
            // primary on sign
            int result = sign - other.sign;
            if (result != 0)
            {  // different signs
                return result; // done diff sign
            }

            result = exponent - other.exponent;
            if (result != 0)
            {
                // A differing scale decides the result alone; for positive values the larger scale
                // sorts lower, and for negative values higher.
                return (sign > 0) ? -result : result;
            }

            // exact same scale, compare by size
            if (hi != other.hi)
            {
                // The result is multiplied through sign, so among negative values a larger
                // magnitude sorts lower; hi 5 against hi 3 with sign -1 returns -1.
                return (hi > other.hi) ? sign : -sign;
            }

            if (m != other.m)
            {
                return (m > other.m) ? sign : -sign;
            }

            if (lo == other.lo)
            {
                return 0;
            }

            // difference only on low
            return (lo > other.lo) ? sign : -sign;
        }
    }
}
