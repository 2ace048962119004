/*
 * Converts between parametric section JSON and the Section model using System.Text.Json nodes.
 * Read parses the text and hands the root object to ReadSection, which builds points, loops,
 * circles and thin-walled segments through the matching per-element readers. Every property lookup
 * goes through GetProp, so names match case-insensitively, and a missing or mistyped property
 * falls back to a default instead of failing. Write goes the other way: WriteSection calls the
 * per-element writers and leaves out most optional fields when they hold their default.
 * Coordinates and sizes pass through ReadExpr and WriteExpr, so a literal stays a JSON number and
 * an expression stays a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GH_Bridge.Classes.Section;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GH_Bridge.Classes.Serialization;

/// <summary>
/// Parametric section JSON: Points, Loops, Circles and thin-walled segments whose
/// coordinates are numeric literals OR algebraic expressions over named variables.
/// </summary>
public static class SectionParametricJson
{
	public static Section.Section Read(string json)
	{
		// JsonNode.Parse returns null for a document that is just the JSON literal null, and that
		// case becomes a FormatException. A root that is valid JSON but not an object makes
		// AsObject throw instead.
		var root = (JsonNode.Parse(json) ?? throw new FormatException("Empty JSON document.")).AsObject();
		return ReadSection(root);
	}


	/// <summary>Serializes <paramref name="section"/> as parametric JSON.</summary>
	public static string Write(Section.Section section, bool indented = true)
		=> WriteSection(section).ToJsonString(new JsonSerializerOptions { WriteIndented = indented });


	private static Section.Section ReadSection(JsonObject obj)
	{
		// A missing Id reads as 0, a missing Name as empty and a missing Unit as "m". Descriptions
		// are accepted under either "VariableDescriptions" or "Variable Descriptions".
		var section = new Section.Section
		{
			Id = GetInt(obj, "Id") ?? 0,
			Name = GetString(obj, "Name") ?? String.Empty,
			Unit = GetString(obj, "Unit") ?? "m",
			Variables = ReadVariables(GetProp(obj, "Variables")),
			VariableDescriptions = ReadStringMap(GetProp(obj, "VariableDescriptions", "Variable Descriptions")),
		};

		// A missing or non-array property yields no items, and entries that are not objects are
		// skipped, so a malformed list shrinks without raising an error.
		foreach (var pointObj in AsObjectArray(GetProp(obj, "Points")))
			section.Points.Add(ReadPoint(pointObj));

		foreach (var loopObj in AsObjectArray(GetProp(obj, "Loops")))
			section.Loops.Add(ReadLoop(loopObj));

		foreach (var circleObj in AsObjectArray(GetProp(obj, "Circles")))
			section.Circles.Add(ReadCircle(circleObj));

		foreach (var segmentObj in AsObjectArray(GetProp(obj, "ThinWalledSegments")))
			section.ThinWalledSegments.Add(ReadThinWalledSegment(segmentObj));

		return section;
	}


	private static SectionPoint ReadPoint(JsonObject obj)
	{
		// Coord is read as [Y, Z]. Missing entries become literal 0 and extra entries are ignored,
		// so "Coord": [1.5] gives Y = 1.5 and Z = 0.
		var coord = AsArray(GetProp(obj, "Coord"));
		var point = new SectionPoint
		{
			Id = GetString(obj, "Id") ?? String.Empty,
			Y = coord.Count > 0 ? ReadExpr(coord[0]) : Expr.FromLiteral(0),
			Z = coord.Count > 1 ? ReadExpr(coord[1]) : Expr.FromLiteral(0),
			Type = ReadReferenceType(GetString(obj, "Type", "ReferenceType")),
			MaterialId = GetString(obj, "MaterialId"),
			ConstructionStage = GetString(obj, "ConstructionStage"),
		};

		// Reference entries that are not strings are dropped.
		foreach (var node in AsArray(GetProp(obj, "Reference")))
		{
			if (node is JsonValue jv && jv.TryGetValue<string>(out var referenceValue))
				point.Reference.Add(referenceValue);
		}

		// R and F are assigned only when the property is present and not JSON null, so otherwise
		// they keep their initial value and the writer's HasValue checks leave them out again.
		var rNode = GetProp(obj, "R");
		if (rNode is not null)
			point.R = ReadExpr(rNode);

		var fNode = GetProp(obj, "F");
		if (fNode is not null)
			point.F = ReadExpr(fNode);

		return point;
	}


	private static SectionLoop ReadLoop(JsonObject obj)
	{
		// Any Type other than "Inner" in any case, including a missing one, reads as Outer.
		// Circles follow the same rule.
		var loop = new SectionLoop
		{
			Id = GetString(obj, "Id"),
			Type = String.Equals(GetString(obj, "Type"), "Inner", StringComparison.OrdinalIgnoreCase)
						? LoopType.Inner
						: LoopType.Outer,
			MaterialId = GetString(obj, "MaterialId"),
			ConstructionStage = GetString(obj, "ConstructionStage"),
		};

		foreach (var pointObj in AsObjectArray(GetProp(obj, "Points")))
			loop.Points.Add(ReadPoint(pointObj));

		return loop;
	}


	private static SectionCircle ReadCircle(JsonObject obj)
	{
		// A circle with no "Point" object gets a fresh SectionPoint as its centre, so Point is
		// never null after reading.
		var pointNode = GetProp(obj, "Point");
		var circle = new SectionCircle
		{
			Id = GetString(obj, "Id"),
			Type = String.Equals(GetString(obj, "Type"), "Inner", StringComparison.OrdinalIgnoreCase)
						? LoopType.Inner
						: LoopType.Outer,
			MaterialId = GetString(obj, "MaterialId"),
			ConstructionStage = GetString(obj, "ConstructionStage"),
			Radius = ReadExpr(GetProp(obj, "Radius")),
			Point = pointNode is JsonObject pointObj ? ReadPoint(pointObj) : new SectionPoint(),
		};

		// A centre point without an id takes one from the circle: a circle "C1" gives "C1.C", and
		// a circle without an id gives "Circle.C".
		if (String.IsNullOrEmpty(circle.Point.Id))
			circle.Point.Id = (circle.Id ?? "Circle") + ".C";

		return circle;
	}


	private static SectionThinWalledSegment ReadThinWalledSegment(JsonObject obj)
	{
		// Only "Weld" in any letter case reads as Weld; everything else, including the writer's
		// "PLAT", reads as Platband.
		var segment = new SectionThinWalledSegment
		{
			Id = GetString(obj, "Id"),
			Type = String.Equals(GetString(obj, "Type"), "Weld", StringComparison.OrdinalIgnoreCase)
						? ThinWalledSegmentType.Weld
						: ThinWalledSegmentType.Platband,
			Thickness = ReadExpr(GetProp(obj, "Thickness")),
			MaterialId = GetString(obj, "MaterialId"),
			ConstructionStage = GetString(obj, "ConstructionStage"),
			ClampStart = ReadClamp(GetString(obj, "ClampStart")),
			ClampEnd = ReadClamp(GetString(obj, "ClampEnd")),
		};

		// PointStart and PointEnd are replaced only when an object is present; otherwise they keep
		// whatever value the new segment starts with.
		if (GetProp(obj, "PointStart") is JsonObject ps)
			segment.PointStart = ReadPoint(ps);
		if (GetProp(obj, "PointEnd") is JsonObject pe)
			segment.PointEnd = ReadPoint(pe);

		var cs = GetProp(obj, "ClampStartValue");
		if (cs is not null)
			segment.ClampStartValue = ReadExpr(cs);
		var ce = GetProp(obj, "ClampEndValue");
		if (ce is not null)
			segment.ClampEndValue = ReadExpr(ce);

		return segment;
	}


	/// <summary>
	/// Input is trimmed and upper-cased before matching. Anything unrecognised or missing reads as
	/// Free, which pairs with the writer leaving Free clamps out.
	/// </summary>
	private static ThinWalledClamp ReadClamp(string? text)
	{
		switch ((text ?? String.Empty).Trim().ToUpperInvariant())
		{
			case "FIX": return ThinWalledClamp.Fix;
			case "SUPP INNER": return ThinWalledClamp.SupportInner;
			case "SUPP OUTER": return ThinWalledClamp.SupportOuter;
			case "OFF": return ThinWalledClamp.Off;
			default: return ThinWalledClamp.Free;
		}
	}


	// ---- string-enum helpers ------------------------------------------------
	private static PointReferenceType ReadReferenceType(string? text)
	{
		// Unlike clamps, an unknown reference type throws a FormatException. A missing or empty
		// value, and the spellings "Euclidean", "Cartesian" and "Carthesian", all read as
		// Euclidean.
		switch ((text ?? String.Empty).Trim().ToUpperInvariant())
		{
			case "POLAR": return PointReferenceType.Polar;
			case "CY": return PointReferenceType.CY;
			case "CZ": return PointReferenceType.CZ;
			case "EUCLIDEAN":
			case "CARTESIAN":
			case "CARTHESIAN":
			case "":
				return PointReferenceType.Euclidean;
			default:
				throw new FormatException($"Unknown point reference type \"{text}\".");
		}
	}

	// ---- expression node helper ----------------------------------------------
	/// <summary>
	/// A coordinate may be a JSON number (literal) or a JSON string that is an
	/// algebraic expression.
	/// </summary>
	private static Expr ReadExpr(JsonNode? node)
	{
		// A JSON number becomes a literal. A string that parses as an invariant-culture number
		// ("2.5") also becomes a literal, while any other string, such as "b/2" or "2,5", is kept
		// as an expression.
		if (node is JsonValue jv)
		{
			if (jv.TryGetValue<double>(out var num))
				return Expr.FromLiteral(num);
			if (jv.TryGetValue<string>(out var text))
			{
				if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var literal))
					return Expr.FromLiteral(literal);
				return Expr.FromExpression(text);
			}
		}
		// Null, objects, arrays and booleans all reach this fallback.
		return Expr.FromLiteral(0); // unreadable coordinate defaults to 0
	}

	/// <summary>JSON object of variable name -> literal value.</summary>
	private static Dictionary<string, double> ReadVariables(JsonNode? node)
	{
		// Names compare case-insensitively, so "H" and "h" collapse into one entry and the later
		// one wins. Values that are not numbers are dropped.
		var variables = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
		if (node is JsonObject obj)
		{
			foreach (var kvp in obj)
			{
				if (kvp.Value is JsonValue jv && jv.TryGetValue<double>(out var value))
					variables[kvp.Key] = value;
			}
		}
		return variables;
	}

	/// <summary>JSON object of name -> human-readable text (equation, unit, note).</summary>
	private static Dictionary<string, string> ReadStringMap(JsonNode? node)
	{
		// The same case-insensitive collapsing applies here, and only string values are kept.
		var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (node is JsonObject obj)
		{
			foreach (var kvp in obj)
			{
				if (kvp.Value is JsonValue jv && jv.TryGetValue<string>(out var value))
					map[kvp.Key] = value;
			}
		}
		return map;
	}

	// ---- writing --------------------------------------------------------------
	private static JsonObject WriteSection(Section.Section section)
	{
		// Id, Name and Unit are always written, even when they hold their read-side defaults.
		var obj = new JsonObject
		{
			["Id"] = section.Id,
			["Name"] = section.Name,
			["Unit"] = section.Unit,
		};

		if (section.Points.Count > 0)
		{
			obj["Points"] = new JsonArray(section.Points.Select(p => (JsonNode?)WritePoint(p)).ToArray());
		}

		// Loops is always written, even when empty. Points, Circles, ThinWalledSegments and the
		// two maps appear only when they have entries, and the reader treats an absent one the
		// same as an empty one.
		obj["Loops"] = new JsonArray(section.Loops.Select(l => (JsonNode?)WriteLoop(l)).ToArray());

		if (section.Circles.Count > 0)
		{
			obj["Circles"] = new JsonArray(section.Circles.Select(c => (JsonNode?)WriteCircle(c)).ToArray());
		}

		if (section.ThinWalledSegments.Count > 0)
		{
			obj["ThinWalledSegments"] = new JsonArray(
				section.ThinWalledSegments.Select(t => (JsonNode?)WriteThinWalledSegment(t)).ToArray());
		}

		if (section.Variables.Count > 0)
		{
			var variablesObj = new JsonObject();
			foreach (var kvp in section.Variables)
				variablesObj[kvp.Key] = kvp.Value;
			obj["Variables"] = variablesObj;
		}
		if (section.VariableDescriptions.Count > 0)
		{
			var descObj = new JsonObject();
			foreach (var kvp in section.VariableDescriptions)
				descObj[kvp.Key] = kvp.Value;
			obj["VariableDescriptions"] = descObj;
		}

		return obj;
	}


	private static JsonObject WritePoint(SectionPoint p)
	{
		var obj = new JsonObject
		{
			["Id"] = p.Id,
			["Coord"] = new JsonArray(WriteExpr(p.Y), WriteExpr(p.Z)),
		};

		if (p.Reference.Count > 0)
		{
			obj["Reference"] = new JsonArray(p.Reference.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
		}

		// Type is written as the enum member name, which ReadReferenceType matches after
		// upper-casing. It is left out when it equals the enum's default value.
		if (p.Type != default(PointReferenceType))
			obj["Type"] = p.Type.ToString();

		if (p.R.HasValue)
			obj["R"] = WriteExpr(p.R.Value);

		if (p.F.HasValue)
			obj["F"] = WriteExpr(p.F.Value);

		if (!String.IsNullOrEmpty(p.MaterialId))
			obj["MaterialId"] = p.MaterialId;
		if (!String.IsNullOrEmpty(p.ConstructionStage))
			obj["ConstructionStage"] = p.ConstructionStage;

		return obj;
	}


	private static JsonObject WriteLoop(SectionLoop l)
	{
		var obj = new JsonObject
		{
			["Type"] = l.Type.ToString(),
		};
		if (!String.IsNullOrEmpty(l.Id))
			obj["Id"] = l.Id;
		if (!String.IsNullOrEmpty(l.MaterialId))
			obj["MaterialId"] = l.MaterialId;
		if (!String.IsNullOrEmpty(l.ConstructionStage))
			obj["ConstructionStage"] = l.ConstructionStage;

		obj["Points"] = new JsonArray(l.Points.Select(p => (JsonNode?)WritePoint(p)).ToArray());

		return obj;
	}


	private static JsonObject WriteCircle(SectionCircle c)
	{
		var obj = new JsonObject
		{
			["Type"] = c.Type.ToString(),
			["Radius"] = WriteExpr(c.Radius),
			["Point"] = WritePoint(c.Point),
		};
		if (!String.IsNullOrEmpty(c.Id))
			obj["Id"] = c.Id;
		if (!String.IsNullOrEmpty(c.MaterialId))
			obj["MaterialId"] = c.MaterialId;
		if (!String.IsNullOrEmpty(c.ConstructionStage))
			obj["ConstructionStage"] = c.ConstructionStage;

		return obj;
	}


	private static JsonObject WriteThinWalledSegment(SectionThinWalledSegment t)
	{
		var obj = new JsonObject
		{
			["Type"] = t.Type == ThinWalledSegmentType.Weld ? "WELD" : "PLAT",
			["Thickness"] = WriteExpr(t.Thickness),
			["PointStart"] = WritePoint(t.PointStart),
			["PointEnd"] = WritePoint(t.PointEnd),
		};
		if (!String.IsNullOrEmpty(t.Id)) obj["Id"] = t.Id;
		if (!String.IsNullOrEmpty(t.MaterialId)) obj["MaterialId"] = t.MaterialId;
		if (!String.IsNullOrEmpty(t.ConstructionStage)) obj["ConstructionStage"] = t.ConstructionStage;
		// Free clamps are left out, because a missing clamp reads back as Free.
		if (t.ClampStart != ThinWalledClamp.Free) obj["ClampStart"] = WriteClamp(t.ClampStart);
		if (t.ClampEnd != ThinWalledClamp.Free) obj["ClampEnd"] = WriteClamp(t.ClampEnd);
		if (t.ClampStartValue.HasValue) obj["ClampStartValue"] = WriteExpr(t.ClampStartValue.Value);
		if (t.ClampEndValue.HasValue) obj["ClampEndValue"] = WriteExpr(t.ClampEndValue.Value);
		return obj;
	}


	/// <summary>
	/// Each string here is the one ReadClamp maps back to the same member. "FREE" reaches Free
	/// through ReadClamp's default branch.
	/// </summary>
	private static string WriteClamp(ThinWalledClamp clamp)
	{
		switch (clamp)
		{
			case ThinWalledClamp.Fix: return "FIX";
			case ThinWalledClamp.SupportInner: return "SUPP INNER";
			case ThinWalledClamp.SupportOuter: return "SUPP OUTER";
			case ThinWalledClamp.Off: return "OFF";
			default: return "FREE";
		}
	}


	/// <summary>
	/// A literal round-trips as a JSON number; an expression as its JSON string.
	/// </summary>
	private static JsonNode WriteExpr(Expr e)
	{
		// A literal goes out as a JSON number, so a value written as 3 reads back through
		// ReadExpr's number branch.
		if (!e.IsExpression)
			return JsonValue.Create(e.Literal.GetValueOrDefault())!;
		return JsonValue.Create(e.Expression)!;
	}

	// ---- json accessors -------------------------------------------------------

	/// <summary>
	/// Returns the first property whose name matches any of the candidate names,
	/// compared case-insensitively.
	/// </summary>
	private static JsonNode? GetProp(JsonObject? obj, params string[] candidateNames)
	{
		// A null object acts as one with no properties. A property whose value is JSON null
		// returns null, just as a missing property does.
		if (obj is null)
			return null;
		// The outer loop runs over the properties in document order, so when both "Type" and
		// "ReferenceType" are present, whichever comes first in the JSON wins, not the first
		// candidate name.
		foreach (var kvp in obj)
		{
			foreach (var name in candidateNames)
			{
				if (String.Equals(kvp.Key, name, StringComparison.OrdinalIgnoreCase))
					return kvp.Value;
			}
		}
		return null;
	}

	/// <summary>
	/// A value that is not a string gives null, so a numeric "Id": 5 on a point reads as an empty
	/// id.
	/// </summary>
	private static string? GetString(JsonObject? obj, params string[] candidateNames)
		=> GetProp(obj, candidateNames) is JsonValue jv && jv.TryGetValue<string>(out var text) ? text : null;


	/// <summary>
	/// A value that cannot be read as an int gives null, and ReadSection turns that into 0.
	/// </summary>
	private static int? GetInt(JsonObject? obj, params string[] candidateNames)
		=> GetProp(obj, candidateNames) is JsonValue jv && jv.TryGetValue(out int value) ? value : null;


	/// <summary>
	/// A missing or non-array node gives a new empty array, so callers can loop over it without
	/// checking for null.
	/// </summary>
	private static JsonArray AsArray(JsonNode? node) => node as JsonArray ?? new JsonArray();


	private static IEnumerable<JsonObject> AsObjectArray(JsonNode? node)
		=> AsArray(node).OfType<JsonObject>();
}
