/*
 * Carries a parser SchemaDefinition in settable transfer form: its language version, operator,
 * action and keyword lists, and its built-in properties. GetDTOFromSchemaDefinition stores
 * whatever the schema's getters return, with no copying done here. The public parameterless
 * constructor lets that method and serializers create instances.
 */
using System.Collections.Generic;
using Aldator.Modules.DigitalTwin.RulesEngine.ModelParser;
using BuiltInProperties = Aldator.Modules.DigitalTwin.RulesEngine.ModelParser.BuiltInProperties;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public class SchemaDefinitionDTO
    {
        public SchemaDefinitionDTO()
        {

        }

        /// <summary>
        /// There is no null check; RulesEngineService.GetSchemaDefinitionForVersion checks for null
        /// before calling this.
        /// </summary>
        public static SchemaDefinitionDTO GetDTOFromSchemaDefinition(SchemaDefinition schemaDefinition)
        {
            var dto = new SchemaDefinitionDTO()
            {
                LanguageVersion = schemaDefinition.LanguageVersion,
                Actions = schemaDefinition.Actions,
                ArithmeticOperators = schemaDefinition.ArithmeticOperators,
                ComparisonOperators = schemaDefinition.ComparisonOperators,
                Keywords = schemaDefinition.Keywords,
                BuiltInProperties = schemaDefinition.BuiltInProperties
            };
            return dto;
        }

        public string LanguageVersion { get; set; }
        public List<string> ComparisonOperators { get; set; }
        public List<string> ArithmeticOperators { get; set; }
        public List<string> Actions { get; set; }
        public List<string> Keywords { get; set; }
        public BuiltInProperties BuiltInProperties { get; set; }
    }
}
