using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Aldator.Connectors.Common.MessageRecording
{
    public class OperationProgress
    {
        // This message will be used to pass the operation status message
        public string Message;
        // Operation completion percentage for each host part of this operation
        public int HostProgressPercent { get; set; }
        // Last reported operation status of this host
        public DateTimeOffset LastReported { get; set; }
    }

    public class MessageRecordingStateControl
    {
        [Required] public string Id { get; set; }

        [Required] public string Name { get; set; }

        [Required] public MessageRecordingStatus Status { get; set; }

        [Required] public int RecordingDurationSeconds { get; set; }

        [Required] public long StartTime { get; set; }

        public long StopTime { get; set; }

        // available for an operation already in progress
        public MessagePlayerCommand Operation { get; set; }

        // Operation status message either from Controller or a host part of this operation
        public string StatusMessage { get; set; }

        // Operation Completion progress from Controller or all hosts part of this operation
        public Dictionary<string, OperationProgress> HostLevelProgress { get; set; } =
            new Dictionary<string, OperationProgress>();

        public int MaxRecordingSize { get; set; }
        public string UserName { get; set; }
        public string ExtDeploymentId { get; set; }
        public string ExtOrgId { get; set; }
    }
}
