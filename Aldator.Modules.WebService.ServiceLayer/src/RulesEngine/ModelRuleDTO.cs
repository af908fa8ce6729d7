/*
 * Data-transfer classes for rule-engine input: a message definition holding four lists of named,
 * typed properties, a single property, and a named rule with its text. Each class has a conversion
 * method that copies its values into the matching data-model type. The message definition builds
 * its result by passing every Incoming entry through the property's own conversion.
 */
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;

namespace Aldator.Modules.WebService.ServiceLayer.RulesEngine
{
    public class MessageDefinitionDTO
    {
        /// <summary>
        /// Each list starts empty rather than null, so converting a DTO whose lists were never
        /// assigned yields an empty list instead of failing.
        /// </summary>
        public List<ModelPropertyDTO> Incoming { get; set; } = new List<ModelPropertyDTO>();

        public List<ModelPropertyDTO> SendToSource { get; set; } = new List<ModelPropertyDTO>();

        public List<ModelPropertyDTO> LogMessage { get; set; } = new List<ModelPropertyDTO>();

        public List<ModelPropertyDTO> SendToTwin { get; set; } = new List<ModelPropertyDTO>();

        #region Private Methods

        /// <summary>
        /// Builds a MessagePropertiesDefinition whose Incoming list holds one
        /// ModelPropertyDefinition per Incoming entry, in the same order.
        /// </summary>
        internal MessagePropertiesDefinition GetMessageDefinition()
        {
            return new MessagePropertiesDefinition()
            {
                Incoming = Incoming.Select(p => p.GetModelProperty()).ToList()
            };
        }

        #endregion
    }

    public class ModelPropertyDTO
    {
        public ModelPropertyDTO()
        {

        }
        public string Name { get; set; }

        public ModelPropertyType Type { get; set; }

        #region Private Methods

        /// <summary>
        /// Copies Name and Type unchanged, with no validation, so a null Name passes through as
        /// null.
        /// </summary>
        internal ModelPropertyDefinition GetModelProperty()
        {
            return new ModelPropertyDefinition()
            {
                Name = Name,
                Type = Type
            };
        }

        #endregion

    }

    public class ModelRuleDTO
    {
        public ModelRuleDTO()
        {

        }
        public string Name { get; set; }

        public string Text { get; set; }

        #region Private Methods

        /// <summary>
        /// Copies Name and Text into a new ModelRule as they are; nothing checks for null or empty
        /// text.
        /// </summary>
        public ModelRule GetModelRule()
        {
            return new ModelRule()
            {
                Name = Name,
                Text = Text
            };
        }

        #endregion

    }

    
}
