using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;
using System;

namespace Aldator.Client
{
    /// <summary>
    /// Metadata of an object held in the grid.
    /// </summary>
    public class ObjectMetadata
    {
        internal ObjectMetadata(SydavanObjMetadata metadata, ObjectKey[] additionalParentKeys, Store store)
        {
            ObjectSize = metadata.ObjectSize;
            CreateTime = DateTime.UnixEpoch.AddSeconds(metadata.CreateTime);
        }

        /// <summary>
        /// Size of the object in bytes.
        /// </summary>
        public long ObjectSize { get; }

        /// <summary>
        /// Time the object was created (UTC).
        /// </summary>
        public DateTime CreateTime { get; }
    }
}
