/*
 * Declares checks that return lists of validation errors, both for whole rule-engine models and
 * for single rules. A rule is checked against a supplied model or against one named within a
 * deployment. A schema definition can also be looked up by version string.
 */
using Aldator.Modules.DigitalTwin.RulesEngine.ModelParser;
using System.Collections.Generic;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public interface IRulesEngineService
    {
        List<ValidationError> ValidateRule(ModelRuleDTO ruleDefinition, RulesEngineModelDTO model);

        List<ValidationError> ValidateRule(ModelRuleDTO ruleDefinition, string modelName, ExternalDeploymentKey externalDeploymentKey);

        List<ValidationError> ValidateModel(RulesEngineModelDTO model);

        SchemaDefinitionDTO GetSchemaDefinitionForVersion(string version);
    }
}
