using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using System.Runtime.Serialization;

namespace Aldator.Connectors.Common.MessageRecording
{
    /// <summary>
    /// Specifies the recording command type for the recorder function.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MessageRecordingCommand
    {
        /// <summary>
        /// Starts a message recording session.
        /// </summary>
        [EnumMember(Value = "Start")]
        [Display(Name = "Start")]
        Start,

        /// <summary>
        ///  Stops a message recording session.
        /// </summary>
        [EnumMember(Value = "Stop")]
        [Display(Name = "Stop")]
        Stop,

        /// <summary>
        /// Pauses a message recording session.
        /// </summary>
        [EnumMember(Value = "Pause")]
        [Display(Name = "Pause")]
        Pause,

        /// <summary>
        /// Resumes a paused message recording session.
        /// </summary>
        [EnumMember(Value = "Resume")]
        [Display(Name = "Resume")]
        Resume
    }
}
