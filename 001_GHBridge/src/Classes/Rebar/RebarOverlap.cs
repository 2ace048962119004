using Rhino.Geometry;
using GH_Bridge.Classes.Section;

namespace GH_Bridge.Classes.Rebar
{
    /// <summary>
    /// Bar-to-bar overlap: whether two bars' curves come within the
    /// sum of their radii, and by how much.
    /// </summary>
    internal sealed class RebarOverlap
    {
        /// <summary>One bar's curve with its radius, plus the bounding box that
        /// <see cref="Hits"/> uses to select candidates cheaply via the RTree.</summary>
        public readonly struct Item
        {
            public Item(String mark, Curve curve, Double radius)
            {
                Mark = mark;
                Curve = curve;
                Radius = radius;
                // The box is computed once here. Hits relies on it matching the curve.
                Box = curve.GetBoundingBox(false);
            }

            public String Mark { get; }
            public Curve Curve { get; }
            public Double Radius { get; }

            public BoundingBox Box { get; }
        }
        private readonly List<Item> _items;
        private readonly RTree _tree = new RTree();
        private readonly Double _maxRadius;

        /// <summary>
        /// The tree stores list indices, so the list's order must stay as it was at construction.
        /// </summary>
        public RebarOverlap(List<Item> obstacles)
        {
            _items = obstacles;
            for (Int32 i = 0; i < obstacles.Count; i++)
            {
                _tree.Insert(obstacles[i].Box, i);
                // Keeping the largest radius lets Hits inflate a single query box wide enough for
                // any obstacle.
                _maxRadius = Math.Max(_maxRadius, obstacles[i].Radius);
            }
        }

        public IReadOnlyList<Item> Items => _items;

        public static Item FromBar(RebarBar bar, Double mmToModel)
            => new Item(
                String.IsNullOrWhiteSpace(bar.Mark) ? "(no mark)" : bar.Mark,
                new PolylineCurve(bar.Geometry),
                0.5 * RebarColors.DiameterMm(bar.Diameter) * mmToModel);

        /// <summary>Every obstacle within <paramref name="radius"/> of the curve (plus its
        /// own), with how deep they dig in and the centreline midpoint of their closest
        /// approach - <c>overlap = radius + obstacle.Radius - gap</c>, always &gt; 0.</summary>
        public List<(Int32 Index, Double Overlap, Point3d MidPoint)> Hits(Curve curve, Double radius,
            Func<Int32, Boolean>? skip = null)
        {
            var hits = new List<(Int32, Double, Point3d)>();
            BoundingBox box = curve.GetBoundingBox(false);
            // A curve within radius + other.Radius of this curve lies inside this inflated box.
            box.Inflate(radius + _maxRadius);
            var candidates = new List<Int32>();
            _tree.Search(box, (_, e) => candidates.Add(e.Id));
            foreach (Int32 i in candidates)
            {
                // If the query curve is itself an obstacle, it is reported as a hit unless skip
                // excludes its index.
                if (skip != null && skip(i)) continue;
                Item other = _items[i];
                // Pairs with no closest-point result are skipped rather than counted.
                if (!curve.ClosestPoints(other.Curve, out Point3d ptA, out Point3d ptB)) continue;
                // Example: radii 6 and 8 with a centreline gap of 10 give an overlap of 4.
                Double overlap = radius + other.Radius - ptA.DistanceTo(ptB);
                if (overlap > 1e-9) hits.Add((i, overlap, 0.5 * (ptA + ptB)));
            }
            return hits;
        }

        public Double MaxOverlap(Curve curve, Double radius, Func<Int32, Boolean>? skip = null)
        {
            // Returns 0 when nothing overlaps.
            Double worst = 0.0;
            foreach (var (_, overlap, _) in Hits(curve, radius, skip)) worst = Math.Max(worst, overlap);
            return worst;
        }
    }
}
