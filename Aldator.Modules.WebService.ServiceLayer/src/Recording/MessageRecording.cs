/*
 * Data contracts for the message recording web API: the details of a recording, the request for a
 * new one, and the progress of a recording operation. MessageRecordingDetails gives value equality
 * over all six of its fields, with times compared at millisecond precision. Its hash code is built
 * from the same fields, so equal objects hash alike.
 */
using System;
using System.Runtime.Serialization;
using Aldator.Connectors.Common;
using Aldator.Connectors.Common.MessageRecording;
using System.ComponentModel.DataAnnotations;

#nullable enable

namespace Aldator.Modules.WebService.ServiceLayer.Recording
{
    [DataContract]
    public class MessageRecordingDetails
    {
        [Required]
        [DataMember(Name="id")]
        public string Id { get; set; } = null!;

        [DataMember(Name = "name")]
        public string? Name { get; set; } = null!;

        [Required]
        [DataMember(Name = "startTime")]
        public DateTimeOffset StartTime { get; set; }


        [DataMember(Name = "stopTime")]
        public DateTimeOffset? StopTime { get; set; }

        [Required]
        [DataMember(Name = "status")]
        public MessageRecordingStatus Status { get; set; }

        [DataMember(Name = "maxRecordingSize")]
        public int MaxRecordingSize { get; set; }

        /// <summary>
        /// Folds each field into the hash with the 17/23 multiply-add pattern, and unchecked lets
        /// the arithmetic wrap. After Id, for instance, hash is 17 * 23 plus Id's hash, that is 391
        /// plus it. A null Name and a missing StopTime each contribute 0.
        /// </summary>
        public override int GetHashCode()
        {
            int hash = 17;
            unchecked
            {
                hash = hash * 23 + Id.GetHashCode();
                hash = hash * 23 + (Name?.GetHashCode() ?? 0);
                hash = hash * 23 + StartTime.ToUnixTimeMilliseconds().GetHashCode();
                hash = hash * 23 + (StopTime.HasValue ? StopTime.Value.ToUnixTimeMilliseconds() : 0).GetHashCode();
                hash = hash * 23 + Status.GetHashCode();
                hash = hash * 23 + MaxRecordingSize.GetHashCode();
            }
            return hash;
        }

        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }
            
            // Requires the exact runtime type, so through this overload an instance of a derived
            // class never equals a base instance.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            
            var mrd = obj as MessageRecordingDetails;

            if (mrd == null)
            {
                return false;
            }

            return Compare(this, mrd) == 0;
        }

        /// <summary>
        /// This typed overload skips the runtime-type check and goes straight to Compare.
        /// </summary>
        public bool Equals(MessageRecordingDetails mrd)
        {
            if (mrd == null)
            {
                return false;
            }

            return Compare(this, mrd) == 0;
        }


        /// <summary>
        /// Returns 0 when Id, Name, start time, stop time, Status and MaxRecordingSize all match.
        /// It checks the fields in that order and stops at the first difference.
        /// </summary>
        private static int Compare(MessageRecordingDetails mrd1, MessageRecordingDetails mrd2)
        {
            int res;
            res = string.CompareOrdinal(mrd1.Id, mrd2.Id);
            if ( res  != 0)
            {
                return res;
            }
            // CompareOrdinal accepts null, so two null Names compare equal and a null sorts before
            // any string.
            res = string.CompareOrdinal(mrd1.Name, mrd2.Name);
            if (res != 0)
            {
                return res;
            }
            // Times are compared as Unix milliseconds. Start times 1500 ms apart give 1500 or
            // -1500, and sub-millisecond differences are ignored.
            res = (int) (mrd1.StartTime.ToUnixTimeMilliseconds() - mrd2.StartTime.ToUnixTimeMilliseconds());
            if (res != 0)
            {
                return res;
            }
            // A missing StopTime counts as 0 ms, the same as a stop time exactly at the Unix
            // epoch.
            res = (int)((mrd1.StopTime.HasValue ? mrd1.StopTime.Value.ToUnixTimeMilliseconds() : 0) - (mrd2.StopTime.HasValue ? mrd2.StopTime.Value.ToUnixTimeMilliseconds() : 0));
            if (res != 0)
            {
                return res;
            }
            // Enum and size mismatches carry no ordering and yield -1 whichever side is larger.
            if (mrd1.Status != mrd2.Status)
            {
                return -1;
            }
            if (mrd1.MaxRecordingSize != mrd2.MaxRecordingSize)
            {
                return -1;
            }
            return 0;
        }

    }

    [DataContract]
    public class NewMessageRecording
    {
        [DataMember(Name = "name")]
        public string? Name { get; set; }

        [DataMember(Name = "duration")]
        public int Duration { get; set; }

        [DataMember(Name = "timeUnit")]
        public TimeIntervalUnit TimeUnit { get; set; }

        [DataMember(Name = "maxRecordingSize")]
        public int MaxRecordingSize { get; set; }
    }


    public class MessageRecordingOperationStatus
    {
        [Required]
        public string Id { get; set; } = null!;
        public string? Name { get; set; }
        [Required]
        public MessagePlayerCommand Operation { get; set; }

        [Required]
        public MessageRecordingStatus Status { get; set; } = MessageRecordingStatus.Unknown;

        [Required]
        public int ProgressPercent { get; set; }
    }
}
