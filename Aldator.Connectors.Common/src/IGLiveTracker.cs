/*
 * Records the last time activity was seen for a named IG.
 */
using System;

namespace Aldator.Connectors.Common
{
    public class IGLiveTracker
    {
        public string IGName { get; set; }

        public DateTimeOffset LastActivityTime { get; set; }
    }
}
