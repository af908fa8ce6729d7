/*
 * Holds a rules-engine model in transfer form and converts it into the parser's
 * RuleBasedModelDefinition. GetRulesEngineModel asks each nested DTO for its own converted form
 * and gathers the results into new lists, so element order is kept.
 */
#nullable disable
using System.Collections.Generic;
using System.Linq;
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;
using RuleBasedModelDefinition = Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel.RuleBasedModelDefinition;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public class RulesEngineModelDTO
    {
        /// <summary>
        /// The collections start as empty, non-null objects, so GetRulesEngineModel can call Select
        /// and GetMessageDefinition even when a deserializer leaves them out. A null assigned
        /// explicitly still makes that method throw.
        /// </summary>
        public List<ModelPropertyDTO> InstanceProperties { get; set; } = new List<ModelPropertyDTO>();
        public MessageDefinitionDTO MessageProperties { get; set; } = new MessageDefinitionDTO();
        public List<ModelRuleDTO> MessageRules { get; set; } = new List<ModelRuleDTO>();
        public List<ModelRuleDTO> SimulationRules { get; set; } = new List<ModelRuleDTO>();
        public List<RulesEngineTimerDTO> Timers { get; set; } = new List<RulesEngineTimerDTO>();

        public string ModelName { get; set; }
        public string LanguageVersion { get; set; }

        /// <summary>
        /// GetRulesEngineModel does not copy this flag into the parser's model.
        /// </summary>
        public bool EnablePersistence { get; set; }

        /// <summary>
        /// Internal, so only code in this assembly, such as RulesEngineService, can build the
        /// parser model. Each collection is mapped element by element through that element's own
        /// converter.
        /// </summary>
        internal RuleBasedModelDefinition GetRulesEngineModel()
        {
            return new RuleBasedModelDefinition()
            {
                ModelName = ModelName,
                InstancePropertyDefinitions = InstanceProperties.Select(p => p.GetModelProperty()).ToList(),
                LanguageVersion = LanguageVersion,
                MessagePropertiesDefinition = MessageProperties.GetMessageDefinition(),
                MessageRules = MessageRules.Select(r => r.GetModelRule()).ToList(),
                SimulationRules = SimulationRules.Select(r => r.GetModelRule()).ToList(),
                TimerDefinitions = Timers.Select(t => t.GetTimer()).ToList(),
            };
        }
    }
}
