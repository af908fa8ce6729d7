/*
 * Answers the grid's readiness check for one worker. Every evaluation ignores its parameters and
 * returns the integer 1 as four bytes. Merging adds two such results, so merged replies sum their
 * ones.
 */
using System;

using Microsoft.Extensions.Logging;

using Aldator.Client.MethodInvocation;

namespace Aldator.Client.GridDeployment
{
    class IgReadyInvokeOnceHandler : InvokeOnceHandler
    {
        public static readonly string IgReadyOperationName = "__Invocation Grid Ready__";

        public IgReadyInvokeOnceHandler(GridConnection conn, ILogger logger) : base(conn, logger) { }

        public override byte[] Evaluate(byte[] paramBytes) => BitConverter.GetBytes(1);

        public override byte[] Merge(byte[] result1Bytes, byte[] result2bytes)
        {
            // Both inputs must hold at least four bytes, and only the first four are read.
            var result1 = BitConverter.ToInt32(result1Bytes, 0);
            var result2 = BitConverter.ToInt32(result2bytes, 0);

            return BitConverter.GetBytes(result1 + result2);
        }
    }
}
