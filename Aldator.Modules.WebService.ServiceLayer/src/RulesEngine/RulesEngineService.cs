/*
 * Validates rules-engine models and single rules. It converts the DTOs into the parser's model,
 * runs ParserStatics.Parse on each rule, and collects problems as ValidationError items instead of
 * throwing. ValidateModel first checks the property definitions, both the built-ins required by
 * the schema of the model's language version and the uniqueness of names. It parses rules only
 * when those checks pass. A single rule is checked either against a supplied model or against one
 * loaded from the database by organisation, deployment and module name, where the model JSON is
 * read from a zip resource file. The injected DataContext is used only by that database overload.
 */
#nullable disable
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Aldator.Modules.WebService.DataLayer.EfClasses;
using Aldator.Modules.WebService.DataLayer.EfCode;
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;
using Aldator.Modules.DigitalTwin.RulesEngine.ModelParser;
using Aldator.Modules.DigitalTwin.RulesEngine.ModelParser.Parser;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public class RulesEngineService : IRulesEngineService
    {
        private readonly DataContext _context;

        public RulesEngineService(DataContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns an empty list when the rule is valid. The duplicate check looks only at
        /// MessageRules and ignores case, so "Alarm" collides with "alarm". Both checks always run,
        /// so a duplicate name that also fails to parse yields two errors.
        /// </summary>
        public List<ValidationError> ValidateRule(ModelRuleDTO ruleToValidate, RulesEngineModelDTO model)
        {
            var errors = new List<ValidationError>();
            if (model.MessageRules.Any(r => string.Compare(r.Name, ruleToValidate.Name, StringComparison.InvariantCultureIgnoreCase) == 0))
            {
                errors.Add(new ValidationError { RuleName = ruleToValidate.Name, ErrorMessage = "The name of this rule is a duplicate of an existing rule. Rules' names must be unique" });
            }

            // the properties are already governed by what we saw in the UI, so we don't need to validate them here

            try
            {
                var rule = ruleToValidate.GetModelRule();
                var modelToValidate = model.GetRulesEngineModel();

                // The parse result is discarded; only an exception counts as failure. The two
                // conversions above sit in the same try, so a failure there is reported just like
                // a parse failure, though without a Position.
                _ = ParserStatics.Parse(rule, modelToValidate, RuleType.Message);
            }
            catch (Exception e)
            {
                errors.Add(new ValidationError { ErrorMessage = e.Message, RuleName = ruleToValidate.Name });
            }
            return errors;
        }

        /// <summary>
        /// Validates a rule against a model of the deployment; the model's zip file holds its definition as JSON.
        /// </summary>
        public List<ValidationError> ValidateRule(ModelRuleDTO ruleDefinition, string modelName, ExternalDeploymentKey externalDeploymentKey)
        {
            // Walks from the organisation's external id to its deployments, then to the matching
            // deployment's modules, then to the one module named modelName. No match throws
            // KeyNotFoundException, while two modules with that name make SingleOrDefault throw
            // InvalidOperationException. Include loads the resource files in the same query so the
            // next statement can read them.
            var module = _context.Organizations
                .Where(o => o.ExternalId == externalDeploymentKey.ExtOrgId)
                .SelectMany(o => o.Deployments)
                .Where(d => d.ExternalId == externalDeploymentKey.ExtDeploymentId)
                .SelectMany(d => d.Modules)
                .Include(m => m.ResourceFiles)
                .SingleOrDefault(m => m.Name == modelName)
                ?? throw new KeyNotFoundException("Model '" + modelName + "' does not exist");

            // If the module has several model zips, only the first one returned is used.
            var modelFile = module.ResourceFiles.FirstOrDefault(f => f.ResourceFileType == ResourceFileType.ModelZip)
                ?? throw new KeyNotFoundException("Model '" + modelName + "' has no model file");

            using var zip = new ZipArchive(new MemoryStream(modelFile.FileContents));
            // Takes the first entry whose file name ends in .json, ignoring case, so both
            // "model.json" and "MODEL.JSON" qualify. If there are several, the entry order in the
            // archive decides which one is read.
            var definition = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException("The model file of '" + modelName + "' holds no model definition");
            using var reader = new StreamReader(definition.Open());

            // JSON that cannot be deserialized throws from JsonConvert and leaves this method as
            // an exception, unlike parse problems, which come back as list entries.
            return ValidateRule(ruleDefinition, JsonConvert.DeserializeObject<RulesEngineModelDTO>(reader.ReadToEnd()));
        }

        public List<ValidationError> ValidateModel(RulesEngineModelDTO model)
        {
            var modelToValidate = model.GetRulesEngineModel();

            var errors = new List<ValidationError>();
            var schema = GetSchemaDefinitionForVersion(model.LanguageVersion);
            VerifyBuiltInProperties(modelToValidate, schema, errors);

            VerifyPropertyNames("Instance", modelToValidate.InstancePropertyDefinitions, errors);
            VerifyPropertyNames("Incoming", modelToValidate.MessagePropertiesDefinition.Incoming, errors);

            // Any property error adds one summary error and skips all rule parsing. For example,
            // two missing built-ins give three errors and no rule errors.
            if (errors.Count > 0)
            {
                errors.Add(new ValidationError { ErrorMessage = "Because of errors in the properties definition, we cannot complete the rules validation. Please fix the properties errors first." });
            }
            else
            {
                // Build list of (rules, ruleType) pairs to validate.
                var rulesBatches = new Dictionary<List<ModelRule>, RuleType>();

                if (modelToValidate.MessageRules != null && modelToValidate.MessageRules.Count > 0)
                {
                    rulesBatches.Add(modelToValidate.MessageRules, RuleType.Message);
                }

                if (modelToValidate.SimulationRules != null && modelToValidate.SimulationRules.Count > 0)
                {
                    rulesBatches.Add(modelToValidate.SimulationRules, RuleType.Simulation);
                }

                // Timer rules: every named timer must have at least one rule and all those rules must validate as RuleType.Timer.
                if (modelToValidate.TimerDefinitions?.Count > 0)
                {
                    foreach (var timerDefinition in modelToValidate.TimerDefinitions)
                    {
                        // An empty timer gets an error with no RuleName and is left out of the
                        // batches, while the remaining timers are still checked.
                        if (timerDefinition.Rules.Count == 0)
                        {
                            errors.Add(new ValidationError
                            {
                                ErrorMessage = $"Timer {timerDefinition.Name} has no rules. Every timer needs at least one rule.",
                                Position = 0,
                            });
                            continue;
                        }

                        rulesBatches.Add(timerDefinition.Rules, RuleType.Timer);
                    }
                }

                foreach (var kvp in rulesBatches)
                {
                    foreach (var rule in kvp.Key)
                    {
                        try
                        {
                            // Each rule is parsed against the whole converted model, and the
                            // batch's RuleType decides which kind of rule the parser expects.
                            var parsedRuleInfo = ParserStatics.Parse(rule, modelToValidate, kvp.Value);
                            // A null result counts as a failure at Position 0, just like an
                            // exception.
                            if (parsedRuleInfo == null)
                            {
                                errors.Add(new ValidationError
                                {
                                    ErrorMessage = "Rule could not be parsed correctly.",
                                    RuleName = rule.Name,
                                    Position = 0,
                                });
                            }
                        }
                        catch (ParsingException e)
                        {
                            // ParsingException carries the position inside the rule text, so this
                            // error can point at the faulty spot. This clause must stay before the
                            // general catch below.
                            errors.Add(new ValidationError
                            {
                                ErrorMessage = e.Message,
                                RuleName = rule.Name,
                                Position = e.Position,
                            });
                        }
                        catch (Exception e)
                        {
                            // Other exceptions lose the rule name and position, but the loop
                            // continues with the next rule.
                            errors.Add(new ValidationError
                            {
                                ErrorMessage = $"An error occurred while parsing the model. {e.Message}",
                            });
                        }
                    }
                }
            }

            return errors;
        }

        /// <summary>
        /// Instance is checked before Incoming, which fixes the order of the resulting errors.
        /// </summary>
        private void VerifyBuiltInProperties(RuleBasedModelDefinition modelToValidate, SchemaDefinitionDTO schema, List<ValidationError> errors)
        {
            VerifyBuiltInProperties(modelToValidate, "Instance", schema.BuiltInProperties.InstanceProperties, errors);
            VerifyBuiltInProperties(modelToValidate, "Incoming", schema.BuiltInProperties.IncomingProperties, errors);
        }

        /// <summary>
        /// A built-in counts as present only if a model property matches both its name and its
        /// type. A property with the right name but a different type is reported as missing. Extra
        /// model properties are never checked here. The default branch is not reached from the
        /// caller above, which passes only the two known literals.
        /// </summary>
        private void VerifyBuiltInProperties(RuleBasedModelDefinition modelToValidate, string propertyType, List<ModelPropertyDefinition> builtInProperties, List<ValidationError> errors)
        {
            List<ModelPropertyDefinition> propertyDefinitions = null;
            switch (propertyType)
            {
                case "Instance":
                    propertyDefinitions = modelToValidate.InstancePropertyDefinitions;
                    break;
                case "Incoming":
                    propertyDefinitions = modelToValidate.MessagePropertiesDefinition.Incoming;
                    break;
                default:
                    throw new Exception("Unsupported property type");
            }
            foreach (var prop in builtInProperties)
            {
                if (!propertyDefinitions.Any(p => p.Name == prop.Name && p.Type == prop.Type))
                {
                    errors.Add(new ValidationError
                    {
                        ErrorMessage = $"Missing built-in {propertyType} property: the model should have a property '{prop.Name}' of type '{prop.Type}'",
                    });
                }
            }
        }

        private static void VerifyPropertyNames(string propertyType, List<ModelPropertyDefinition> properties, List<ValidationError> errors)
        {
            // Compares the count of distinct names with the total count, using case-sensitive
            // equality. Names ["a", "b", "a"] give 2 < 3, which produces one error no matter how
            // many names repeat, and "a" and "A" do not clash.
            if (properties.Select(p => p.Name).Distinct().Count() < properties.Count)
            {
                errors.Add(new ValidationError
                {
                    ErrorMessage = propertyType + " properties must have a unique name.",
                });
            }
        }

        /// <summary>
        /// Returns null when the parser has no schema for the version; otherwise it wraps the
        /// schema in a DTO.
        /// </summary>
        public SchemaDefinitionDTO GetSchemaDefinitionForVersion(string version)
        {
            var schemaDefinition = ParserStatics.GetSchemaDefinition(version);
            return schemaDefinition == null ? null : SchemaDefinitionDTO.GetDTOFromSchemaDefinition(schemaDefinition);
        }
    }
}
