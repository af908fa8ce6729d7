using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace Aldator.Connectors.Common.MessageRecording
{
    /// <summary>
    /// Specifies the recording command type for the player function.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MessagePlayerCommand
    {
        /// <summary>
        /// Take no action and return last command result message.
        /// </summary>
        [EnumMember(Value = "NoActiveCommand")]
        [Display(Name = "No Active Command")]
        NoActiveCommand,

        /// <summary>
        /// Record the specified grid Digital Twin messages.
        /// </summary>
        [EnumMember(Value = "Record")]
        [Display(Name = "Record")]
        Record,

        /// <summary>
        ///  Start/Resume message player with the specified message recording.
        /// </summary>
        [EnumMember(Value = "Start")]
        [Display(Name = "Start")]
        Start,

        /// <summary>
        /// Stop message player.
        /// </summary>
        [EnumMember(Value = "Stop")]
        [Display(Name = "Stop")]
        Stop,

        /// <summary>
        /// Pause message player.
        /// </summary>
        [EnumMember(Value = "Pause")]
        [Display(Name = "Pause")]
        Pause,

        /// <summary>
        /// Resume paused message player.
        /// </summary>
        [EnumMember(Value = "Resume")]
        [Display(Name = "Resume")]
        Resume,

        /// <summary>
        /// Return available Message Recording list with Message Player status.
        /// </summary>
        [EnumMember(Value = "GetRecordingList")]
        [Display(Name = "Get Recording List")]
        GetRecordingList,

        /// <summary>
        /// Persist the specified message recording to the persistence storage specified on Message Recording connector start.
        /// </summary>
        [EnumMember(Value = "Persist")]
        [Display(Name = "Persist")]
        Persist,

        /// <summary>
        /// Persist All message recordings from the Message Recording local cache to persistence storage.
        /// </summary>
        [EnumMember(Value = "PersistAll")]
        [Display(Name = "Persist All")]
        PersistAll,

        /// <summary>
        /// Stage the specified persisted message recording from persistent storage and load it into grid Message Player cache.
        /// </summary>
        [EnumMember(Value = "Stage")]
        [Display(Name = "Stage")]
        Stage,

        /// <summary>
        /// Stage all persisted message recordings from persistent storage into grid Message Player cache.
        /// </summary>
        [EnumMember(Value = "StageAll")]
        [Display(Name = "Stage All")]
        StageAll,

        /// <summary>
        /// Get the Message Player status - list of available Message Recordings and a status of each.
        /// </summary>
        [EnumMember(Value = "GetStatus")]
        [Display(Name = "Get Status")]
        GetStatus,

        /// <summary>
        /// Retrieve message recording metadata of a previously persisted recording.
        /// </summary>
        [EnumMember(Value = "GetPersistedMessageRecording")]
        [Display(Name = "Get Persisted Message Recording")]
        GetPersistedMessageRecording,

        /// <summary>
        /// Gets metadata for all previously persisted recordings.
        /// </summary>
        [EnumMember(Value = "GetAllPersistedMessageRecordings")]
        [Display(Name = "Get All Persisted Message Recordings")]
        GetAllPersistedMessageRecordings,

        /// <summary>
        /// Deletes a message recording from memory cache.
        /// </summary>
        [EnumMember(Value = "DeleteMessageRecording")]
        [Display(Name = "Delete Message Recording")]
        DeleteMessageRecording,

        /// <summary>
        /// Deletes the specified message recordings from memory cache.
        /// </summary>
        [EnumMember(Value = "DeleteSpecifiedMessageRecordings")]
        [Display(Name = "Delete Specified Message Recordings")]
        DeleteSpecifiedMessageRecordings,

        /// <summary>
        /// Deletes all message recordings from memory cache.
        /// </summary>
        [EnumMember(Value = "DeleteAllMessageRecordings")]
        [Display(Name = "Delete All Message Recordings")]
        DeleteAllMessageRecordings,

        /// <summary>
        /// Deletes a message recording from persistent storage.
        /// </summary>
        [EnumMember(Value = "DeletePersistedMessageRecordings")]
        [Display(Name = "Delete Persisted Message Recording")]
        DeletePersistedMessageRecording,

        /// <summary>
        /// Deletes all message recordings from persistent storage.
        /// </summary>
        [EnumMember(Value = "DeleteAllPersistedMessageRecordings")]
        [Display(Name = "Delete All Persisted Message Recordings")]
        DeleteAllPersistedMessageRecordings,

        /// <summary>
        /// Forwards a recording's messages to the models that consumed them.
        /// </summary>
        [EnumMember(Value = "Forward")]
        [Display(Name = "Forward")]
        Forward,

        /// <summary>
        /// Lists the message recordings retained in persistent storage.
        /// </summary>
        [EnumMember(Value = "EnumerateRetainedRecordings")]
        [Display(Name = "Enumerate Retained Recordings")]
        EnumerateRetainedRecordings,

        /// <summary>
        /// Stages a persisted message recording with all its messages into the grid.
        /// </summary>
        [EnumMember(Value = "StagedMessageRecordingGetAllMessages")]
        [Display(Name = "Staged Message Recording Get All Messages")]
        StagedMessageRecordingGetAllMessages,

        /// <summary>
        /// Deletes a staged message recording.
        /// </summary>
        [EnumMember(Value = "DeleteStagedMessageRecording")]
        [Display(Name = "Delete Staged Message Recording")]
        DeleteStagedMessageRecording
    }
}
