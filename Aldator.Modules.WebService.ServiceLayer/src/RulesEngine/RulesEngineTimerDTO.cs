/*
 * Transfer form of a rules-engine timer; GetTimer copies its scalar settings and converts each
 * rule DTO into the parser's model rule.
 */
using System.Collections.Generic;
using System.Linq;
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public class RulesEngineTimerDTO
    {
        public string Name { get; set; }
        public TimerType TimerType { get; set; }
        public int IntervalInSeconds { get; set; }
        public bool AutoStart { get; set; }
        /// <summary>
        /// Unlike the lists in RulesEngineModelDTO, this has no default, so it must be set before
        /// GetTimer is called. An empty list becomes a timer that ValidateModel reports as having
        /// no rules.
        /// </summary>
        public List<ModelRuleDTO> Rules { get; set; }

        public RulesEngineTimerDefinition GetTimer()
        {
            return new RulesEngineTimerDefinition()
            {
                AutoStart = this.AutoStart,
                Name = this.Name,
                TimerType = this.TimerType,
                IntervalInSeconds = this.IntervalInSeconds,
                Rules = Rules.Select(r => r.GetModelRule()).ToList()
            };
        }
    }
}
