/*
 * Stand-in for the maker's rules engine library (Aldator.Modules.DigitalTwin.RulesEngine): the
 * definition of a rule-based digital twin model, as the web service hands it to the parser.
 */
namespace Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;

/// <summary>
/// A rule-based model: its properties, its message, simulation and timer rules.
/// </summary>
public class RuleBasedModelDefinition
{
    public string ModelName { get; set; }

    public string LanguageVersion { get; set; }

    public List<ModelPropertyDefinition> InstancePropertyDefinitions { get; set; } = new();

    public MessagePropertiesDefinition MessagePropertiesDefinition { get; set; } = new();

    public List<ModelRule> MessageRules { get; set; } = new();

    public List<ModelRule> SimulationRules { get; set; } = new();

    public List<RulesEngineTimerDefinition> TimerDefinitions { get; set; } = new();
}

/// <summary>
/// The properties of the messages a model receives.
/// </summary>
public class MessagePropertiesDefinition
{
    public List<ModelPropertyDefinition> Incoming { get; set; } = new();
}

public class ModelPropertyDefinition
{
    public string Name { get; set; }

    public ModelPropertyType Type { get; set; }
}

public enum ModelPropertyType
{
    String,
    Integer,
    Double,
    Boolean,
    DateTime
}

/// <summary>
/// A named rule and its text in the rule language.
/// </summary>
public class ModelRule
{
    public string Name { get; set; }

    public string Text { get; set; }
}

public class RulesEngineTimerDefinition
{
    public string Name { get; set; }

    public TimerType TimerType { get; set; }

    public int IntervalInSeconds { get; set; }

    public bool AutoStart { get; set; }

    public List<ModelRule> Rules { get; set; } = new();
}

public enum TimerType
{
    OneShot,
    Periodic
}
