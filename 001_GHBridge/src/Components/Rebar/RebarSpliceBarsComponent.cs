/*
 * Cuts reinforcing bars that are longer than a maximum length into overlapping pieces, keeping the
 * input tree's branch paths. The token list is parsed once, and each qualifying bar's length is
 * turned by RebarSpliceTokens.Resolve into piece ranges measured along the bar. Each range is then
 * trimmed out of the bar's polyline. Items that are not bars, are too short, or are excluded by
 * the Marks filter pass through untouched. Hooks survive only on pieces that reach the bar's real
 * ends, swapped when a piece is flipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using GH_Bridge.Classes.Rebar;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
namespace GH_Bridge.Components.Rebar {
public class RebarSpliceBarsComponent : GH_Component {
	public RebarSpliceBarsComponent() : base("Splice Bars", "RbSplBar", "Laps Rebar Bars longer than the commercial length into pieces (F@/R@ pattern or P@ fixed positions), keeping Mark and diameter", "Bridge", "7. Tools") { }

	protected override void RegisterInputParams(GH_InputParamManager pManager) {
		pManager.AddGenericParameter("Bars", "Bars", "Rebar Bars, any tree shape", GH_ParamAccess.tree);
		pManager.AddTextParameter("Tokens", "Tok", "Piece pattern: e.g. \"R@9.0\" (fill with 9 m pieces), \"F@6\",\"R@9\", or fixed lap centers \"P@0.5\"", GH_ParamAccess.list, "R@9.0");
		pManager.AddNumberParameter("Lap", "Lap", "Lap length, in model units", GH_ParamAccess.item);
		pManager.AddBooleanParameter("Symmetric", "Sym", "Mirror all but the last token at both ends (F@/R@ only)", GH_ParamAccess.item, false);
		pManager.AddNumberParameter("Max Length", "MaxL", "Only bars longer than this are spliced, in model units", GH_ParamAccess.item, 9.0);
		pManager.AddTextParameter("Marks", "Mk", "Optional: only these Marks are spliced", GH_ParamAccess.list);
		this.Params.Input[1].Optional = true;
		this.Params.Input[3].Optional = true;
		this.Params.Input[4].Optional = true;
		this.Params.Input[5].Optional = true;
	}

	// v0.1.2 order had max length at 3 and marks at 4: restoring it keeps loaded scripts intact.
	private static readonly int[] Legacy = { 0, 1, 2, 4, 5, 3 };
	/// <summary>
	/// Read and Write both go through PortLayout with the same value 2, so a change to one needs
	/// the matching change to the other.
	/// </summary>
	public override bool Read(GH_IO.Serialization.GH_IReader reader)   => PortLayout.Read(this, reader, 2, Legacy, base.Read);
	public override bool Write(GH_IO.Serialization.GH_IWriter writer)  => PortLayout.Write(writer, 2, base.Write);

	protected override void RegisterOutputParams(GH_OutputParamManager pManager) {
		pManager.AddGenericParameter("Bars", "Bars", "Bars after splicing (one item per piece), same tree as the input", GH_ParamAccess.tree);
		pManager.AddIntegerParameter("Spliced", "N", "How many bars were spliced", GH_ParamAccess.item);
	}

	protected override void SolveInstance(IGH_DataAccess DA) {
		GH_Structure<IGH_Goo> tree;
		if (!DA.GetDataTree(0, out tree)) return;
		List<string> tokens = new List<string>();
		double lap = 0.0, maxLen = 9.0;
		List<string> marks = new List<string>();
		bool symmetric = false;
		DA.GetDataList(1, tokens);
		if (!DA.GetData(2, ref lap)) return;
		DA.GetData(3, ref symmetric);
		DA.GetData(4, ref maxLen);
		DA.GetDataList(5, marks);
		// Blank marks are removed, so a list holding only blanks means no mark filter at all.
		marks.RemoveAll(string.IsNullOrWhiteSpace);

		List<(char Kind, double Value)> parsed;
		// Only FormatException is turned into an error message; any other exception from parsing
		// propagates.
		try { parsed = RebarSpliceTokens.Parse(tokens); }
		catch (FormatException ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); return; }
		bool positional = RebarSpliceTokens.IsPositional(parsed);
		// An empty token list is rejected, and so is a list that contains P tokens but is not
		// treated as positional.
		if (parsed.Count == 0 || (!positional && parsed.Any(t => t.Kind == 'P')))
			{ AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Tokens: give an F@/R@ pattern, or P@ positions only."); return; }
		// A lap of zero is allowed and gives butting pieces.
		if (lap < 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Lap must be >= 0."); return; }

		var results = new GH_Structure<IGH_Goo>();
		// spliced counts every bar sent to Resolve, including those that did not fit exactly.
		// unfit counts only the latter, whose pieces are still output.
		int spliced = 0, unfit = 0;
		foreach (var path in tree.Paths) {
			foreach (IGH_Goo goo in tree.get_Branch(path)) {
				var bar = goo?.ScriptVariable() as RebarBar;
				// The length test has a 1e-9 tolerance, so with MaxL 9 a bar of 9.0000000005 is
				// kept whole. Mark comparison trims the entered mark and ignores case.
				bool keep = bar?.Geometry == null || bar.Geometry.Count < 2 || bar.Geometry.Length <= maxLen + 1e-9
					|| (marks.Count > 0 && !marks.Any(m => string.Equals(m.Trim(), bar.Mark, StringComparison.OrdinalIgnoreCase)));
				// The original goo is appended, not a copy.
				if (keep) { results.Append(goo, path); continue; }

				var crv = new PolylineCurve(bar.Geometry);
				double len = crv.GetLength();
				var res = RebarSpliceTokens.Resolve(len, parsed, lap, symmetric);
				if (res.HasError) unfit++;
				spliced++;
				foreach (var p in res.Pieces) {
					Curve seg = SubcurveByLength(crv, p.S0, p.S1);
					// A piece whose range collapses or cannot become a polyline is silently
					// dropped.
					if (seg == null || !seg.TryGetPolyline(out var piece)) continue;
					if (p.Flip) piece.Reverse();
					// Only the bar's true ends keep a hook: a lap cut inherits no hook from the other side.
					RebarHook sh = p.S0 <= 1e-9 ? bar.StartHook : null;
					// For a 20 m bar cut into [0, 9.5] and [8.5, 20], the first piece keeps only
					// the start hook and the second keeps only the end hook.
					RebarHook eh = p.S1 >= len - 1e-9 ? bar.EndHook : null;
					var b = bar.With(piece);
					// A flipped piece runs backwards, so its start and end hooks are swapped to
					// stay on the matching physical ends.
					b.StartHook = p.Flip ? eh : sh;
					b.EndHook = p.Flip ? sh : eh;
					results.Append(new GH_ObjectWrapper(b), path);
				}
			}
		}
		DA.SetDataTree(0, results);
		DA.SetData(1, spliced);
		if (unfit > 0)
			AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, $"{unfit} bar(s): the pattern didn't fit exactly - check the tokens against their length.");
	}

	/// <summary>
	/// Takes the part of the curve between two arc lengths. Both are clamped into [0, length], so
	/// s0 = -0.5 and s1 = 9.5 on a 20-unit curve become 0 and 9.5. It returns null for an empty
	/// range or when a length cannot be mapped to a curve parameter.
	/// </summary>
	private static Curve SubcurveByLength(Curve crv, double s0, double s1) {
		double len = crv.GetLength();
		s0 = Math.Max(0, Math.Min(s0, len));
		s1 = Math.Max(0, Math.Min(s1, len));
		if (s1 <= s0 + 1e-9) return null;
		if (!crv.LengthParameter(s0, out double t0) || !crv.LengthParameter(s1, out double t1)) return null;
		return crv.Trim(t0, t1);
	}

	protected override Bitmap Icon => Resources.Icons.Get("RbSplice");
	public override GH_Exposure Exposure => GH_Exposure.tertiary;
	/// <summary>
	/// Saved documents identify the component by this Guid.
	/// </summary>
	public override Guid ComponentGuid => new Guid("ecc67f71-8f57-4af9-aa42-c7417bb5f440");
}
}
