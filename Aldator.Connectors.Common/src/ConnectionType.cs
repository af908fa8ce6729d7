using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace Aldator.Connectors.Common
{
    /// <summary>
    /// Specifies the type of connection for the message connector.
    /// </summary>
    [DataContract]
    public enum ConnectionType
    {
        // Messaging connection types

        /// <summary>
        /// The connection type is unspecified.
        /// </summary>
        [Messaging]
        [Display(Name = "Unspecified")]
        Unspecified,

        /// <summary>
        /// The connection is to Azure IoT Hub.
        /// </summary>
        [Messaging]
        [Display(Name = "Azure IoT Hub")]
        AzureIoTHub,

        /// <summary>
        /// The connection is to Azure Kafka.
        /// </summary>
        [Messaging]
        [Display(Name = "Azure Kafka")]
        AzureKafka,

        /// <summary>
        /// The connection is to an on-premises Kafka cluster or equivalent non-Azure service.
        /// </summary>
        [Messaging]
        [Display(Name = "OnPrem Kafka")]
        OnPremKafka,

        /// <summary>
        /// The connection is to Amazon Simple Queue Service (SQS).
        /// </summary>
        [Messaging]
        [Display(Name = "Amazon Simple Queue Service")]
        SimpleQueueService,

        /// <summary>
        /// The connection is to recording digital twin events (via grid Message Recording service).
        /// </summary>
        [Messaging]
        [Display(Name = "Message Recording")]
        MessageRecording
    }
}
