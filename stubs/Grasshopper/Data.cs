// Stand-in for Grasshopper's data trees (Grasshopper.Kernel.Data.GH_Path / GH_Structure and
// Grasshopper.DataTree): branches of items addressed by integer paths such as {0;1}.
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Data
{
    public class GH_Path : IComparable<GH_Path>
    {
        public GH_Path(params int[] indices) => Indices = indices.Length == 0 ? new[] { 0 } : (int[])indices.Clone();

        public int[] Indices { get; }
        public int Length => Indices.Length;
        public int this[int index] => Indices[index];

        public GH_Path AppendElement(int index) => new(Indices.Append(index).ToArray());

        public int CompareTo(GH_Path? other)
        {
            if (other is null) return 1;
            for (int i = 0; i < Math.Min(Length, other.Length); i++)
                if (Indices[i] != other.Indices[i]) return Indices[i].CompareTo(other.Indices[i]);
            return Length.CompareTo(other.Length);
        }

        public override bool Equals(object? obj) => obj is GH_Path p && p.Indices.SequenceEqual(Indices);
        public override int GetHashCode() => Indices.Aggregate(17, (h, i) => h * 31 + i);
        public override string ToString() => "{" + string.Join(";", Indices) + "}";
    }

    /// <summary>A tree whose branches can be read without knowing the item type.</summary>
    public interface IGH_Structure
    {
        IList<GH_Path> Paths { get; }
        int PathCount { get; }
        int DataCount { get; }
        IList<IGH_Goo> GetGooBranch(GH_Path path);
        void EnsureBranch(GH_Path path);
    }

    public class GH_Structure<T> : IGH_Structure where T : IGH_Goo
    {
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new();

        public IList<GH_Path> Paths => _branches.Keys.ToList();
        public IList<List<T>> Branches => _branches.Values.ToList();
        public int PathCount => _branches.Count;
        public int DataCount => _branches.Values.Sum(b => b.Count);

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches[path] = branch = new List<T>();
            return branch;
        }

        public List<T>? get_Branch(GH_Path path) => _branches.TryGetValue(path, out var b) ? b : null;
        public void Append(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void AppendRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public IEnumerable<T> AllData(bool skipNulls) => _branches.Values.SelectMany(b => b).Where(x => !skipNulls || x is not null);
        public IList<IGH_Goo> GetGooBranch(GH_Path path) => get_Branch(path)?.Cast<IGH_Goo>().ToList() ?? new List<IGH_Goo>();
        public void EnsureBranch(GH_Path path) => EnsurePath(path);
        public void Clear() => _branches.Clear();
        public override string ToString() => $"{PathCount} branches, {DataCount} items";
    }
}

namespace Grasshopper
{
    using Grasshopper.Kernel.Data;

    /// <summary>A tree whose branches can be read without knowing the item type.</summary>
    public interface IGH_DataTree
    {
        IEnumerable<(GH_Path Path, System.Collections.IList Items)> EnumerateBranches();
    }

    /// <summary>A tree of plain values; outputs convert its items to goo.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        /// <summary>
        /// Unlike Grasshopper's DataTree&lt;T&gt;, this stub has no public Paths, Branches or
        /// BranchCount members.
        /// </summary>
        private readonly SortedDictionary<GH_Path, List<T>> _branches = new();

        public List<T> EnsurePath(GH_Path path)
        {
            if (!_branches.TryGetValue(path, out var branch)) _branches[path] = branch = new List<T>();
            return branch;
        }

        public void Add(T item, GH_Path path) => EnsurePath(path).Add(item);
        public void AddRange(IEnumerable<T> items, GH_Path path) => EnsurePath(path).AddRange(items);
        public IEnumerable<(GH_Path Path, System.Collections.IList Items)> EnumerateBranches()
            => _branches.Select(kv => (kv.Key, (System.Collections.IList)kv.Value));
    }
}
