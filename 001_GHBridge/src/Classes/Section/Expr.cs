using System.Globalization;
using GH_Bridge.Classes.Serialization;

namespace GH_Bridge.Classes.Section;

/// <summary>
/// A section coordinate/dimension that is either a literal number or an algebraic
/// expression over named variables.
///
/// The implicit conversion lets <c>Expr expr = 3.2;</c> read as a literal, while an
/// expression string is wrapped with <c>Expr.FromExpression(...)</c>, keeping call sites
/// that set a literal unchanged.
/// </summary>
public readonly struct Expr
{
	/// <summary>
	/// The factories set exactly one of Literal and Expression. default(Expr) sets neither and
	/// behaves as literal 0.
	/// </summary>
	public double? Literal { get; }
	public string? Expression { get; }


	public bool IsExpression => this.Expression is not null;


	private Expr(double? literal, string? expression)
	{
		this.Literal = literal;
		this.Expression = expression;
	}

	public static Expr FromLiteral(double value) => new(value, null);

	public static Expr FromExpression(string expression) => new(null, expression);

	public static implicit operator Expr(double value) => FromLiteral(value);

	/// <summary>Resolves the expression against the section's variables.</summary>
	public double Resolve(ExpressionEvaluator.IVariableLookup? variables)
	{
		if (!this.IsExpression)
			return this.Literal.GetValueOrDefault();

		return ExpressionEvaluator.Evaluate(this.Expression, variables);
	}

	/// <summary>
	/// The JSON-ready value: a plain number for a literal, otherwise the expression
	/// string.
	/// </summary>
	public object ToJsonValue()
	{
		if (!this.IsExpression)
			return this.Literal.GetValueOrDefault();

		return this.Expression!;
	}


	/// <summary>
	/// Only a boxed double is a number. A boxed int such as 5, or null, gives literal 0.
	/// </summary>
	public static Expr FromJsonValue(object? value)
	{
		if (value is double d)
			return FromLiteral(d);

		if (value is string text) // a numeral is a literal; anything else is an expression
		{
			// Invariant culture: "3.5" is a literal, while "3,5" stays an expression.
			if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var rd))
				return FromLiteral(rd);
			return FromExpression(text);
		}

		return FromLiteral(0);
	}

	public override string ToString()
	{
		if (!this.IsExpression)
			return this.Literal.GetValueOrDefault().ToString(CultureInfo.InvariantCulture);

		return this.Expression!;
	}
}
