/*
 * Defines the serialized shapes for a twin model's details, optionally paired with machine
 * learning retraining settings. The DataMember names fix the property names on the wire apart from
 * the C# names; for example, ModelName is written and read as "name".
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using Aldator.Modules.Common;
using Aldator.Modules.WebService.DataLayer.EfClasses;

namespace Aldator.Modules.WebService.ServiceLayer.Twin
{
    [DataContract]
    public class TwinDetails
    {
        /// <summary>
        /// Required makes data-annotation validation reject a missing or null name.
        /// </summary>
        [Required]
        [DataMember(Name = "name")]
        public string ModelName { get; set; }

        [DataMember(Name = "targetRuntime")]
        public TargetRuntime TargetRuntime { get; set; }

        [DataMember(Name = "modelType")]
        public ModuleType ModelType { get; set; }

        [DataMember(Name = "alertProviderName")]
        public string AlertProviderName { get; set; }

        [DataMember(Name = "persistenceProviderName")]
        public string PersistenceProviderName { get; set; }

        /// <summary>
        /// A new instance starts as Stopped unless something sets Status.
        /// </summary>
        [DataMember(Name = "status")]
        public ModuleStatus Status { get; set; } = ModuleStatus.Stopped;
    }

    /// <summary>
    /// Wraps TwinDetails together with the retraining settings under the keys "twinDetails" and
    /// "mlAlgoRetrainingSettings".
    /// </summary>
    [DataContract]
    public class TwinDetailsWithMLAlgoInfo
    {
        [DataMember(Name = "twinDetails")]
        public TwinDetails TwinDetails { get; set; }

        [DataMember(Name = "mlAlgoRetrainingSettings")]
        public MachineLearningAlgorithmRetrainingSettings MlAlgoRetrainingSettings { get; set; }
    }
}
