/*
 * Maps a grid name to its 32-bit grid ID after checking that the name's UTF-8 form fits the
 * 255-byte limit.
 */
using Aldator.Client.GridDeployment;

using System;
using System.Text;

namespace Aldator.Client.GridDeployment
{
    /// <summary>
    /// Extensions for the InvocationGrid
    /// </summary>
    public static class InvocationGridExtensions
    {
        /// <summary>
        /// Converts an invocation grid name string to an invocation grid 32-bit ID
        /// </summary>
        /// <param name="igName">the invocation grid name</param>
        /// <returns>an invocation grid ID</returns>
        /// <exception cref="ArgumentException">Raised if the IG name is too long</exception>
        public static uint ToInvocationGridId(this string igName)
        {
            // Counts bytes, not characters: 128 two-byte characters give 256 bytes and throw,
            // while 255 one-byte characters pass. A null name throws from GetByteCount.
            if (Encoding.UTF8.GetByteCount(igName) >= 256)
            {
                throw new ArgumentException($"UTF-8 representation of Invocation Grid Name exceeds allowable length of {255} bytes", nameof(igName));
            }

            return Net.RegionMapper.GridNameToId(igName);
        }
    }
}
