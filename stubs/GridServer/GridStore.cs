// Stand-in for the grid server, for tests and local runs: the in-memory object store (objects,
// versions, locks, timeouts, key strings and property specs).
using Aldator.Client;
using Aldator.Client.Net;
using Aldator.Client.Net.Messaging;

namespace GridServer
{
    internal sealed class StoredObject
    {
        public byte[] Data;
        public uint Version;
        public uint LockTicket;             // 0 = not locked; compared without the new-lock bit
        public byte[] PropertySpec;
        public uint TimeoutSecs;            // 0 = never expires
        public TimeoutType TimeoutType;
        public DateTime Expires = DateTime.MaxValue;
        public bool ExpiryPending;          // an expiration event waits for the handler's answer
        public DateTime Created = DateTime.UtcNow;
        public DateTime Updated = DateTime.UtcNow;
    }

    internal static class GridStore
    {
        private const uint LockCompareMask = 0xBFFFFFFFu;   // LockToken ignores the new-lock bit
        private const int AlreadyExists = -11;

        private static readonly Dictionary<ObjectKey, StoredObject> s_objects = new Dictionary<ObjectKey, StoredObject>();
        private static uint s_lastVersion;
        private static Timer s_expiryTimer;

        public static int Put(ref MessageHeader hdr, byte[] data, byte[] propertySpec, byte[] keyString, out uint version)
        {
            var flags = (Param1PutFlags)hdr.Param1;
            var ticket = hdr.LockTicket & LockCompareMask;
            version = 0;
            lock (s_objects)
            {
                s_objects.TryGetValue(hdr.Key, out var obj);
                if (obj == null && (flags & Param1PutFlags.UpdateOnly) != 0)
                    return (int)ReturnCode.ObjectNotFound;
                if (obj != null && (flags & (Param1PutFlags.UpdateOnly | Param1PutFlags.UpdateIfExists)) == 0)
                    return AlreadyExists;
                if (obj != null && obj.LockTicket != 0 && ((flags & Param1PutFlags.UpdateLockedObject) == 0 || obj.LockTicket != ticket))
                    return (int)ReturnCode.ObjectLocked;
                if (obj != null && (flags & Param1PutFlags.UpdateIfSameVersion) != 0 && obj.Version != hdr.Param2)
                    return (int)ReturnCode.VersionMismatch;

                var created = obj == null;
                if (created)
                {
                    obj = new StoredObject();
                    s_objects[hdr.Key] = obj;
                    if (keyString != null)
                        s_objects[hdr.Key.ToObjectKeyForStringKey()] = new StoredObject { Data = keyString, Version = ++s_lastVersion };
                }
                obj.Data = data;
                obj.PropertySpec = propertySpec;
                obj.Version = version = ++s_lastVersion;
                obj.Updated = DateTime.UtcNow;
                if ((flags & Param1PutFlags.UnlockOnUpdate) != 0)
                    obj.LockTicket = 0;
                if ((flags & Param1PutFlags.LockOnCreate) != 0)
                    obj.LockTicket = ticket;

                // An absolute timeout keeps running across updates unless the update asks to restart it.
                if ((flags & Param1PutFlags.UseObjectParameters) != 0 &&
                    (created || obj.TimeoutType != TimeoutType.Absolute || (flags & Param1PutFlags.UpdateAbsoluteTimeout) != 0))
                {
                    obj.TimeoutSecs = (uint)hdr.ReturnCode & 0x3FFFFF;
                    obj.TimeoutType = (flags & Param1PutFlags.AbsoluteTimeout) != 0 ? TimeoutType.Absolute
                        : (flags & Param1PutFlags.AbsoluteOnRead) != 0 ? TimeoutType.ResetOnUpdate : TimeoutType.Sliding;
                    obj.Expires = obj.TimeoutSecs == 0 ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(obj.TimeoutSecs);
                }
                else
                {
                    Touch(obj, true);
                }
                return created ? 2 : 3;
            }
        }

        // Read (Param2: 1 = the caller holds Param1's version, 16 = lock) and Lock; a lock answers with the ticket.
        public static int Read(ref MessageHeader hdr, bool takeLock, out byte[] data, out uint version)
        {
            data = null;
            version = 0;
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(hdr.Key, out var obj))
                    return (int)ReturnCode.ObjectNotFound;
                if (takeLock)
                {
                    var ticket = hdr.LockTicket & LockCompareMask;
                    if (obj.LockTicket != 0 && obj.LockTicket != ticket)
                        return (int)ReturnCode.ObjectLocked;
                    obj.LockTicket = ticket;
                }
                Touch(obj, false);
                version = obj.Version;
                if ((hdr.Param2 & 1) == 0 || hdr.Param1 != obj.Version)
                    data = obj.Data;
                return takeLock ? (int)hdr.LockTicket : 1;
            }
        }

        public static int Unlock(ref MessageHeader hdr)
        {
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(hdr.Key, out var obj))
                    return (int)ReturnCode.ObjectNotFound;
                if (obj.LockTicket != 0 && obj.LockTicket != (hdr.LockTicket & LockCompareMask))
                    return (int)ReturnCode.ObjectLocked;
                obj.LockTicket = 0;
                return 1;
            }
        }

        // A plain remove ignores locks; RemoveAndUnlock needs the lock's ticket; Param1 bit 2 compares versions.
        public static int Remove(ref MessageHeader hdr)
        {
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(hdr.Key, out var obj))
                    return (int)ReturnCode.ObjectNotFound;
                if (hdr.MessageType == MessageType.RemoveAndUnlock && obj.LockTicket != (hdr.LockTicket & LockCompareMask))
                    return (int)ReturnCode.ObjectLocked;
                if ((hdr.Param1 & 2) != 0 && obj.Version != hdr.Param2)
                    return (int)ReturnCode.VersionMismatch;
                RemoveLocked(hdr.Key);
                return 1;
            }
        }

        public static bool TryGetMetadata(ObjectKey key, out SydavanObjMetadata metadata)
        {
            metadata = default;
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(key, out var obj))
                    return false;
                metadata.ObjectSize = (uint)obj.Data.Length;
                metadata.Timeout = obj.TimeoutSecs;
                metadata.TimeoutType = obj.TimeoutType;
                metadata.CreateTime = (uint)(obj.Created - DateTime.UnixEpoch).TotalSeconds;
                metadata.UpdateTime = (uint)(obj.Updated - DateTime.UnixEpoch).TotalSeconds;
                return true;
            }
        }

        // UpdateMetadata as TouchMetadata sends it: the object's sliding timeout restarts.
        public static int Touch(ObjectKey key)
        {
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(key, out var obj))
                    return (int)ReturnCode.ObjectNotFound;
                Touch(obj, false);
                return 1;
            }
        }

        public static void Clear(uint appId)
        {
            lock (s_objects)
            {
                var keyStringAppId = (appId & SystemAppIds.Max) | 0x50000000u;
                foreach (var key in s_objects.Keys.Where(k => k.AppId == appId || k.AppId == keyStringAppId).ToList())
                    s_objects.Remove(key);
            }
        }

        // Objects of one app (not their key strings), with versions and property specs, for queries and invokes.
        public static List<(ObjectKey Key, uint Version, byte[] PropertySpec)> Objects(uint appId)
        {
            lock (s_objects)
            {
                return s_objects.Where(o => o.Key.AppId == appId).Select(o => (o.Key, o.Value.Version, o.Value.PropertySpec)).ToList();
            }
        }

        // Server-side access to one object (IG list, invoke results and exceptions).
        public static byte[] Get(ObjectKey key)
        {
            lock (s_objects)
            {
                return s_objects.TryGetValue(key, out var obj) ? obj.Data : null;
            }
        }

        public static void Set(ObjectKey key, byte[] data)
        {
            lock (s_objects)
            {
                if (data == null)
                    RemoveLocked(key);
                else
                    s_objects[key] = new StoredObject { Data = data, Version = ++s_lastVersion };
            }
        }

        public static void StartExpiryTimer()
        {
            s_expiryTimer = new Timer(_ => ExpireDue(), null, 250, 250);
        }

        // An expired object goes to its cache's expiration handler (if a client registered one) and
        // stays until the handler answers: Save restarts its timeout, anything else removes it.
        private static void ExpireDue()
        {
            List<ObjectKey> due;
            lock (s_objects)
            {
                var now = DateTime.UtcNow;
                due = s_objects.Where(o => !o.Value.ExpiryPending && o.Value.Expires <= now).Select(o => o.Key).ToList();
                foreach (var key in due)
                    s_objects[key].ExpiryPending = true;
            }
            foreach (var key in due)
            {
                Events.Deliver(new GridEvent(key, ExpirationCodes.STOR_EXP_TIMEOUT), Events.AppChannels(key.AppId),
                    disposition => Expired(key, disposition == AsyncEventDiposition.Save));
            }
        }

        private static void Expired(ObjectKey key, bool save)
        {
            lock (s_objects)
            {
                if (!s_objects.TryGetValue(key, out var obj) || !obj.ExpiryPending)
                    return;
                obj.ExpiryPending = false;
                if (save)
                    obj.Expires = DateTime.UtcNow.AddSeconds(obj.TimeoutSecs);
                else
                    RemoveLocked(key);
            }
        }

        private static void Touch(StoredObject obj, bool update)
        {
            if (obj.TimeoutSecs != 0 && !obj.ExpiryPending &&
                (obj.TimeoutType == TimeoutType.Sliding || (update && obj.TimeoutType == TimeoutType.ResetOnUpdate)))
            {
                obj.Expires = DateTime.UtcNow.AddSeconds(obj.TimeoutSecs);
            }
        }

        private static void RemoveLocked(ObjectKey key)
        {
            s_objects.Remove(key);
            s_objects.Remove(key.ToObjectKeyForStringKey());
        }
    }
}
