/*
 * Stand-in for the maker's rules engine library (Aldator.Modules.DigitalTwin.RulesEngine): the
 * parser's entry points, the rule types, the validation error and the schema of the rule language.
 * The language of this stand-in (version "1.0"), one or more statements separated by blanks or ';':
 *   IF condition THEN statements [ELSE statements] END
 *   Instance.Property = expression            (a bare name is an instance property)
 *   Action(expression, ...)                   (SendToSource, SendToTwin, LogMessage, StartTimer, StopTimer)
 * Expressions: OR, AND, NOT, == != < <= > >=, + - * / %, unary -, parentheses, numbers, "strings"
 * or 'strings', TRUE, FALSE, Instance.Name and Incoming.Name (message rules only).
 */
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;
using Aldator.Modules.DigitalTwin.RulesEngine.ModelParser.Parser;

namespace Aldator.Modules.DigitalTwin.RulesEngine.ModelParser;

public enum RuleType
{
    Message,
    Simulation,
    Timer
}

/// <summary>
/// An error found in a model or in one of its rules; Position is 1-based in the rule text (0 = none).
/// </summary>
public class ValidationError
{
    public string RuleName { get; set; }

    public int Position { get; set; }

    public string ErrorMessage { get; set; }
}

/// <summary>
/// A rule that parsed.
/// </summary>
public class ParsedRule
{
    public ModelRule Rule { get; set; }

    public RuleType RuleType { get; set; }
}

public class BuiltInProperties
{
    public List<ModelPropertyDefinition> InstanceProperties { get; set; } = new();

    public List<ModelPropertyDefinition> IncomingProperties { get; set; } = new();
}

/// <summary>
/// What a version of the rule language offers.
/// </summary>
public class SchemaDefinition
{
    public string LanguageVersion { get; set; }

    public List<string> ComparisonOperators { get; set; }

    public List<string> ArithmeticOperators { get; set; }

    public List<string> Actions { get; set; }

    public List<string> Keywords { get; set; }

    public BuiltInProperties BuiltInProperties { get; set; }
}

public static class ParserStatics
{
    internal static readonly string[] Keywords = { "IF", "THEN", "ELSE", "END", "AND", "OR", "NOT", "TRUE", "FALSE", "Instance", "Incoming" };

    internal static readonly string[] Actions = { "SendToSource", "SendToTwin", "LogMessage", "StartTimer", "StopTimer" };

    internal static readonly string[] ComparisonOperators = { "==", "!=", "<", "<=", ">", ">=" };

    internal static readonly string[] ArithmeticOperators = { "+", "-", "*", "/", "%" };

    /// <summary>
    /// Parses a rule of the given type against the model's properties; throws ParsingException with
    /// the position of the first error.
    /// </summary>
    public static ParsedRule Parse(ModelRule rule, RuleBasedModelDefinition model, RuleType ruleType)
    {
        ArgumentNullException.ThrowIfNull(rule);
        ArgumentNullException.ThrowIfNull(model);

        new RuleParser(rule.Text, model, ruleType).ParseRule();
        return new ParsedRule { Rule = rule, RuleType = ruleType };
    }

    /// <summary>
    /// The schema of a language version, or null for a version that does not exist.
    /// </summary>
    public static SchemaDefinition GetSchemaDefinition(string version)
    {
        ArgumentNullException.ThrowIfNull(version);

        if (version != "1.0")
        {
            return null;
        }

        return new SchemaDefinition
        {
            LanguageVersion = version,
            ComparisonOperators = ComparisonOperators.ToList(),
            ArithmeticOperators = ArithmeticOperators.ToList(),
            Actions = Actions.ToList(),
            Keywords = Keywords.ToList(),
            BuiltInProperties = new BuiltInProperties
            {
                InstanceProperties = { new ModelPropertyDefinition { Name = "Id", Type = ModelPropertyType.String } },
                IncomingProperties = { new ModelPropertyDefinition { Name = "Id", Type = ModelPropertyType.String } }
            }
        };
    }
}
