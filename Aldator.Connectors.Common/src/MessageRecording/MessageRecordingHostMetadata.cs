namespace Aldator.Connectors.Common.MessageRecording
{
    using System;
    using System.ComponentModel.DataAnnotations;
    using System.Text.Json;

    public class MessageRecordingHostMetadata
    {
        [Required]
        public string Id { get; set; } = string.Empty;

        [Required]
        public string Name { get; set; }

        [Required]
        public MessageRecordingStatus Status { get; set; }

        [Required]
        public DateTimeOffset StartTime { get; set; }

        // StopTime of a host shouldn't be null
        // StartOperation() and StopOperation() APIs use this API.
        // Where StopTime is captured at the time of reaching the client and that is guaranteed to be valid.
        [Required]
        public DateTimeOffset StopTime { get; set; }

        public MessageRecordingHostMetadata()
        {
        }

        public MessageRecordingHostMetadata(MessageRecordingStateControl baseTypeOb, DateTimeOffset stopTime)
        {
            this.Id = baseTypeOb.Id;
            this.Status = baseTypeOb.Status;
            this.StartTime = DateTimeOffset.FromUnixTimeSeconds(baseTypeOb.StartTime);
            this.StopTime = stopTime;
        }

        // StopTime of a host shouldn't be null
        // CheckRecordingStateAndRespondToCommand() API uses this API.
        // By this time, this host already in IMR's state_control table. So it's guaenteed to have valid from the previous response from the host.
        public MessageRecordingHostMetadata(MessageRecordingStateControl baseTypeOb)
        {
            this.Id = baseTypeOb.Id;
            this.Status = baseTypeOb.Status;
            this.StartTime = DateTimeOffset.FromUnixTimeSeconds(baseTypeOb.StartTime);
            this.StopTime = DateTimeOffset.FromUnixTimeSeconds(baseTypeOb.StopTime);
        }

        public static string ToJson(MessageRecordingHostMetadata
            obj) { return JsonSerializer.Serialize(obj, new JsonSerializerOptions {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        }); }

        public static MessageRecordingHostMetadata FromJson(string jsonObject)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

            return JsonSerializer.Deserialize<MessageRecordingHostMetadata>(jsonObject, options) ??
                        throw new InvalidOperationException(
                            "JSON deserializer returned null for MessageRecordingHostMetadata.");
        }

        public override int GetHashCode()
        {
            return ((((unchecked(17*23) + Id.GetHashCode())*23+(Name != null ? Name.GetHashCode() : 0))*23+
                       StartTime.GetHashCode())*23+StopTime.GetHashCode())*23+Status.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (obj.GetType() != this.GetType())
                return false;

            var other = obj as MessageRecordingHostMetadata;
            if (other == null)
                return false;

            // Return true if the fields fields match
            return Compare(this, other);
        }

        public bool Equals(MessageRecordingHostMetadata mrscaf)
        {
            if (mrscaf == null)
                return false;

            // Return true if the fields fields match
            return Compare(this, mrscaf);
        }

        private static bool Compare(MessageRecordingHostMetadata left, MessageRecordingHostMetadata right)
        {
            return (left.Id == right.Id) && (left.Name == right.Name) && (left.StartTime == right.StartTime) && (left.StopTime == right.StopTime) && (left.Status == right.Status);
        }


    }
}
