/*
 * Stand-in for the maker's rules engine library (Aldator.Modules.DigitalTwin.RulesEngine): a small
 * tokenizer and recursive-descent parser that checks a rule's syntax and the properties it names
 * (the grammar is described in ParserStatics.cs). It checks the rule; it does not run it.
 */
using Aldator.Modules.DigitalTwin.RulesEngine.Common.DataModel;

namespace Aldator.Modules.DigitalTwin.RulesEngine.ModelParser.Parser;

/// <summary>
/// A syntax error or an unknown name in a rule, at a 1-based position of the rule text.
/// </summary>
public class ParsingException : Exception
{
    public ParsingException(string message, int position) : base(message)
    {
        Position = position;
    }

    public int Position { get; }
}

internal class RuleParser
{
    private enum TokenKind { Identifier, Number, String, Symbol, End }

    private readonly record struct Token(TokenKind Kind, string Text, int Position);

    private static readonly string[] s_symbols = { "==", "!=", "<=", ">=", "<", ">", "=", "+", "-", "*", "/", "%", "(", ")", ",", ".", ";" };

    private readonly List<Token> _tokens;
    private readonly RuleBasedModelDefinition _model;
    private readonly RuleType _ruleType;
    private int _index;

    internal RuleParser(string text, RuleBasedModelDefinition model, RuleType ruleType)
    {
        _tokens = Tokenize(text ?? string.Empty);
        _model = model;
        _ruleType = ruleType;
    }

    private Token Current => _tokens[_index];

    internal void ParseRule()
    {
        ParseStatements();

        if (Current.Kind != TokenKind.End)
        {
            throw Unexpected("a statement");
        }
    }

    private void ParseStatements()
    {
        do
        {
            ParseStatement();
        }
        while (Current.Kind != TokenKind.End && !IsKeyword("ELSE") && !IsKeyword("END"));
    }

    private void ParseStatement()
    {
        if (IsKeyword("IF"))
        {
            _index++;
            ParseExpression();
            Expect("THEN");
            ParseStatements();
            if (IsKeyword("ELSE"))
            {
                _index++;
                ParseStatements();
            }
            Expect("END");
        }
        else if (Current.Kind == TokenKind.Identifier && _tokens[_index + 1].Text == "(")
        {
            var action = Current;
            if (!ParserStatics.Actions.Contains(action.Text, StringComparer.OrdinalIgnoreCase))
            {
                throw new ParsingException($"Unknown action '{action.Text}'.", action.Position);
            }
            _index += 2;
            if (!IsSymbol(")"))
            {
                do
                {
                    ParseExpression();
                }
                while (Accept(","));
            }
            Expect(")");
        }
        else if (Current.Kind != TokenKind.Identifier || IsReserved())
        {
            throw Unexpected("a statement");
        }
        else
        {
            var target = Current;
            if (ParseProperty() != "Instance")
            {
                throw new ParsingException("Only instance properties can be assigned.", target.Position);
            }
            Expect("=");
            ParseExpression();
        }

        Accept(";");
    }

    private void ParseExpression()
    {
        ParseAnd();
        while (IsKeyword("OR"))
        {
            _index++;
            ParseAnd();
        }
    }

    private void ParseAnd()
    {
        ParseNot();
        while (IsKeyword("AND"))
        {
            _index++;
            ParseNot();
        }
    }

    private void ParseNot()
    {
        if (IsKeyword("NOT"))
        {
            _index++;
            ParseNot();
            return;
        }

        ParseAdditive();
        if (Current.Kind == TokenKind.Symbol && ParserStatics.ComparisonOperators.Contains(Current.Text))
        {
            _index++;
            ParseAdditive();
        }
    }

    private void ParseAdditive()
    {
        ParseTerm();
        while (IsSymbol("+") || IsSymbol("-"))
        {
            _index++;
            ParseTerm();
        }
    }

    private void ParseTerm()
    {
        ParseUnary();
        while (IsSymbol("*") || IsSymbol("/") || IsSymbol("%"))
        {
            _index++;
            ParseUnary();
        }
    }

    private void ParseUnary()
    {
        if (Accept("-"))
        {
            ParseUnary();
            return;
        }

        if (Current.Kind is TokenKind.Number or TokenKind.String || IsKeyword("TRUE") || IsKeyword("FALSE"))
        {
            _index++;
        }
        else if (Accept("("))
        {
            ParseExpression();
            Expect(")");
        }
        else if (Current.Kind == TokenKind.Identifier && !IsReserved())
        {
            ParseProperty();
        }
        else
        {
            throw Unexpected("an expression");
        }
    }

    /// <summary>
    /// Reads Instance.Name, Incoming.Name or a bare instance property name; returns the scope.
    /// </summary>
    private string ParseProperty()
    {
        var scope = "Instance";
        if ((IsKeyword("Instance") || IsKeyword("Incoming")) && _tokens[_index + 1].Text == ".")
        {
            scope = IsKeyword("Instance") ? "Instance" : "Incoming";
            if (scope == "Incoming" && _ruleType != RuleType.Message)
            {
                throw new ParsingException("Incoming message properties can only be used in message rules.", Current.Position);
            }
            _index += 2;
        }

        var name = Current;
        if (name.Kind != TokenKind.Identifier)
        {
            throw Unexpected("a property name");
        }

        var properties = scope == "Instance" ? _model.InstancePropertyDefinitions : _model.MessagePropertiesDefinition?.Incoming;
        if (properties?.Any(p => p.Name == name.Text) != true)
        {
            throw new ParsingException($"Unknown {scope.ToLowerInvariant()} property '{name.Text}'.", name.Position);
        }

        _index++;
        return scope;
    }

    private bool IsKeyword(string keyword)
        => Current.Kind == TokenKind.Identifier && string.Equals(Current.Text, keyword, StringComparison.OrdinalIgnoreCase);

    // The keywords other than Instance and Incoming, which start a property.
    private bool IsReserved()
        => ParserStatics.Keywords.Take(9).Contains(Current.Text, StringComparer.OrdinalIgnoreCase);

    private bool IsSymbol(string symbol) => Current.Kind == TokenKind.Symbol && Current.Text == symbol;

    private bool Accept(string symbol)
    {
        if (!IsSymbol(symbol))
        {
            return false;
        }

        _index++;
        return true;
    }

    private void Expect(string text)
    {
        if (!(IsSymbol(text) || IsKeyword(text)))
        {
            throw Unexpected($"'{text}'");
        }

        _index++;
    }

    private ParsingException Unexpected(string expected)
        => new ParsingException($"Expected {expected} but found {(Current.Kind == TokenKind.End ? "the end of the rule" : $"'{Current.Text}'")}.", Current.Position);

    private static List<Token> Tokenize(string text)
    {
        var tokens = new List<Token>();
        var i = 0;

        while (i < text.Length)
        {
            var c = text[i];
            var start = i;

            if (char.IsWhiteSpace(c))
            {
                i++;
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                {
                    i++;
                }
                tokens.Add(new Token(TokenKind.Identifier, text[start..i], start + 1));
            }
            else if (char.IsDigit(c))
            {
                while (i < text.Length && (char.IsDigit(text[i]) || (text[i] == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1]))))
                {
                    i++;
                }
                tokens.Add(new Token(TokenKind.Number, text[start..i], start + 1));
            }
            else if (c == '"' || c == '\'')
            {
                i = text.IndexOf(c, i + 1);
                if (i < 0)
                {
                    throw new ParsingException("Unterminated string.", start + 1);
                }
                i++;
                tokens.Add(new Token(TokenKind.String, text[start..i], start + 1));
            }
            else
            {
                var symbol = s_symbols.FirstOrDefault(s => string.CompareOrdinal(text, i, s, 0, s.Length) == 0)
                    ?? throw new ParsingException($"Unexpected character '{c}'.", start + 1);
                i += symbol.Length;
                tokens.Add(new Token(TokenKind.Symbol, symbol, start + 1));
            }
        }

        // Two end tokens, so that a look-ahead of one token never runs past the list.
        tokens.Add(new Token(TokenKind.End, string.Empty, text.Length + 1));
        tokens.Add(new Token(TokenKind.End, string.Empty, text.Length + 1));
        return tokens;
    }
}
