/*
 * Bundles a rule with the model it must be checked against, matching the two arguments of
 * RulesEngineService's in-memory ValidateRule overload.
 */
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public class RuleValidationRequest
    {
        public ModelRuleDTO RuleToValidate { get; set; }

        public RulesEngineModelDTO ModelToValidateAgainst { get; set; }
    }
}
