using System;
using System.Text;
using Aldator.Client.Net;

namespace Aldator.Client.GridDeployment
{
    public static class InvocationGridExtensions
    {
        /// <summary>
        /// Converts a string to a deterministic identifier that can uniquely identify an <see cref="InvocationGrid"/> with a
        /// low possibilty of identifier collisions.
        /// </summary>
        /// <param name="igName">The Invocation Grid "name". This is typically a human-readable path e.g. "/Apps/MyApp/Simulation"</param>
        /// <returns>The unique identifier based on the input string.</returns>
        /// <exception cref="ArgumentException">igName is null or the number of bytes of the UTF-8 representation of the string exceeds 255 bytes.</exception>
        public static uint ToInvocationGridId(this string igName)
        {
            if (Encoding.UTF8.GetByteCount(igName) >= 256)
            {
                throw new ArgumentException(
                    $"UTF-8 representation of Invocation Grid Name exceeds allowable length of {255} bytes",
                    nameof(igName));
            }

            return RegionMapper.GridNameToId(igName);
        }
    }
}
