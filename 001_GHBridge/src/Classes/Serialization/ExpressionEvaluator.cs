/*
 * Evaluates an arithmetic string to a double by recursive descent. Evaluate builds a Parser over
 * the text and a variable lookup, then ParseExpression consumes as much as it can, and ExpectEnd
 * rejects any leftover text. Precedence comes from how the calls nest: ParseExpression handles +
 * and -, ParseTerm handles * and /, ParsePower handles ^, ParseUnary handles signs, and
 * ParsePrimary reads numbers, names and parentheses. All levels share one cursor, _pos, which only
 * moves forward. Syntax errors raise FormatException, a zero divisor raises DivideByZeroException,
 * and a name the lookup cannot resolve raises KeyNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GH_Bridge.Classes.Serialization;

/// <summary>
/// Minimal, dependency-free recursive-descent evaluator for arithmetic strings such as "1.2*bw" or "1.5*d",
/// with bare, case-insensitive variable names; pure numbers with no variable are also accepted. Supports
/// +, -, *, /, ^ and parentheses with standard precedence, so "0.5*(bw+2)" and "rs/2 + ts/2 - 1.5" also evaluate.
/// </summary>
public static class ExpressionEvaluator
{
    /// <summary>
    /// Resolves variable names for the parser, which calls TryGet once for each name it reads;
    /// returning false makes the evaluation throw KeyNotFoundException.
    /// </summary>
    public interface IVariableLookup
    {
        bool TryGet(string name, out double value);
    }

    public sealed class DictionaryLookup : IVariableLookup
    {
        private readonly Dictionary<string, double> _values;

        /// <summary>
        /// Copies the entries into a case-insensitive dictionary, so "BW" and "bw" resolve to the
        /// same value. A null argument gives an empty lookup, so only expressions without names
        /// evaluate. Keys that differ only by case collapse, and the one enumerated last wins.
        /// </summary>
        public DictionaryLookup(IDictionary<string, double> values)
        {
            _values = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            if (values != null)
            {
                foreach (var kv in values)
                    _values[kv.Key] = kv.Value;
            }
        }

        public bool TryGet(string name, out double value) => _values.TryGetValue(name, out value);
    }

    /// <summary>
    /// Wraps the dictionary in a DictionaryLookup, so a null dictionary still evaluates pure
    /// numbers such as "2*3".
    /// </summary>
    public static double Evaluate(string expression, IDictionary<string, double> variables) => Evaluate(expression, new DictionaryLookup(variables));

    public static double Evaluate(string expression, IVariableLookup variables)
    {
        // Blank input is rejected up front with its own message, rather than failing deeper inside
        // ParsePrimary.
        if (string.IsNullOrWhiteSpace(expression))
            throw new FormatException("Empty expression.");

        var parser = new Parser(expression, variables);
        double value = parser.ParseExpression();
        // Without this check, "2 3" would silently return 2, because parsing stops at the first
        // token that fits no rule.
        parser.ExpectEnd();
        return value;
    }

    private sealed class Parser
    {
        private readonly string _text;
        private readonly IVariableLookup _variables;
        /// <summary>
        /// This is the shared cursor. Each Parse method leaves it just past the text it consumed,
        /// and the callers rely on that when they Peek.
        /// </summary>
        private int _pos;

        public Parser(string text, IVariableLookup variables)
        {
            _text = text;
            _variables = variables;
            _pos = 0;
        }

        public void ExpectEnd()
        {
            SkipWhitespace();
            if (_pos != _text.Length)
                throw new FormatException($"Unexpected character '{_text[_pos]}' at position {_pos} in expression \"{_text}\".");
        }

        /// <summary>
        /// The loop makes + and - left-associative: "10-3-2" becomes (10-3)-2 = 5.
        /// </summary>
        public double ParseExpression()
        {
            double value = ParseTerm();
            while (true)
            {
                SkipWhitespace();
                // At the end of the text, Peek returns '\0'. That matches no operator, so the loop
                // exits cleanly.
                char op = Peek();
                if (op == '+')
                {
                    _pos++;
                    value += ParseTerm();
                }
                else if (op == '-')
                {
                    _pos++;
                    value -= ParseTerm();
                }
                else
                {
                    break;
                }
            }
            return value;
        }

        /// <summary>
        /// This is also left-associative: "8/4/2" becomes (8/4)/2 = 1.
        /// </summary>
        private double ParseTerm()
        {
            double value = ParsePower();
            while (true)
            {
                SkipWhitespace();
                char op = Peek();
                if (op == '*')
                {
                    _pos++;
                    value *= ParsePower();
                }
                else if (op == '/')
                {
                    _pos++;
                    double divisor = ParsePower();
                    // Only an exact zero throws, for example "1/(2-2)". A tiny non-zero divisor
                    // passes through.
                    if (divisor == 0)
                        throw new DivideByZeroException($"Division by zero in expression \"{_text}\".");
                    value /= divisor;
                }
                else
                {
                    break;
                }
            }
            return value;
        }

        // Exponentiation binds tighter than '*' and '/', so e.g. "2*2^3" parses as 2*(2^3) = 16
        // rather than (2*2)^3 = 64.
        private double ParsePower()
        {
            // Because the base comes from ParseUnary, a leading sign binds tighter than '^'. So
            // "-2^2" evaluates as (-2)^2 = 4, and "2^-1" gives 0.5.
            double value = ParseUnary();
            SkipWhitespace();
            if (Peek() == '^')
            {
                _pos++;
                // Recursing into ParsePower (this same level) makes chained exponentiation right-associative
                // naturally, e.g. "2^3^2" = 2^(3^2) = 512, not (2^3)^2 = 64.
                double exponent = ParsePower();
                value = Math.Pow(value, exponent);
            }
            return value;
        }

        /// <summary>
        /// Signs can stack, and each '-' negates the result: "--3" = 3 and "-+3" = -3.
        /// </summary>
        private double ParseUnary()
        {
            SkipWhitespace();
            if (Peek() == '+')
            {
                _pos++;
                return ParseUnary();
            }
            if (Peek() == '-')
            {
                _pos++;
                return -ParseUnary();
            }
            return ParsePrimary();
        }

        private double ParsePrimary()
        {
            SkipWhitespace();

            // This is reached when an operator has no operand, for example "2+" or "(".
            if (_pos >= _text.Length)
                throw new FormatException($"Unexpected end of expression \"{_text}\".");

            char c = _text[_pos];

            // A parenthesis restarts at the lowest precedence level, so "0.5*(bw+2)" adds first.
            // Nesting depth is limited only by recursion.
            if (c == '(')
            {
                _pos++;
                double value = ParseExpression();
                SkipWhitespace();
                if (Peek() != ')')
                    throw new FormatException($"Missing closing parenthesis in expression \"{_text}\".");
                _pos++;
                return value;
            }

            // Numbers may start with a dot, as in ".5". Digits and dots are gathered greedily, so
            // "1.2.3" is collected whole and then rejected by TryParse.
            if (char.IsDigit(c) || c == '.')
                return ParseNumber();

            // A name starts with a letter or underscore and may then contain digits, so "bw2" is
            // read as one name.
            if (char.IsLetter(c) || c == '_')
                return ParseVariable();

            throw new FormatException($"Unexpected character '{c}' at position {_pos} in expression \"{_text}\".");
        }

        private double ParseNumber()
        {
            int start = _pos;
            while (_pos < _text.Length && (char.IsDigit(_text[_pos]) || _text[_pos] == '.'))
                _pos++;

            // Scientific notation: "1e3", "5.5E-04", "2E+6". Consumed as part of the same (unsigned) literal —
            // distinct from the '-' UNARY operator handled in ParseUnary, which applies to the finished value.
            if (_pos < _text.Length && (_text[_pos] == 'e' || _text[_pos] == 'E'))
            {
                // Remembers where the exponent starts, so a malformed exponent can be undone.
                int expStart = _pos;
                _pos++;
                if (_pos < _text.Length && (_text[_pos] == '+' || _text[_pos] == '-'))
                    _pos++;
                if (_pos < _text.Length && char.IsDigit(_text[_pos]))
                {
                    while (_pos < _text.Length && char.IsDigit(_text[_pos]))
                        _pos++;
                }
                else
                {
                    // Malformed exponent (e.g. "1e", "2e+"): back out so the parser reports the offending character
                    // instead of swallowing it into the literal.
                    _pos = expStart;
                }
            }

            string literal = _text.Substring(start, _pos - start);
            // InvariantCulture keeps '.' as the decimal separator on every machine locale. Without
            // it, "1.5" could fail or misread under a comma-decimal culture.
            if (!double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                throw new FormatException($"Invalid number \"{literal}\" in expression \"{_text}\".");

            return value;
        }

        private double ParseVariable()
        {
            int start = _pos;
            while (_pos < _text.Length && (char.IsLetterOrDigit(_text[_pos]) || _text[_pos] == '_'))
                _pos++;

            string name = _text.Substring(start, _pos - start);
            // A null lookup makes every name unknown.
            if (_variables == null || !_variables.TryGet(name, out double value))
                throw new KeyNotFoundException($"Unknown variable \"{name}\" in expression \"{_text}\".");

            return value;
        }

        /// <summary>
        /// '\0' serves as the end-of-text sentinel, which saves a bounds check in every caller.
        /// </summary>
        private char Peek() => _pos < _text.Length ? _text[_pos] : '\0';

        private void SkipWhitespace()
        {
            while (_pos < _text.Length && char.IsWhiteSpace(_text[_pos]))
                _pos++;
        }
    }
}
