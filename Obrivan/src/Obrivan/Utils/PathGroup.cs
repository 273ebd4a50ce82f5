namespace Obrivan.Utils 
{
    using System.Collections.Generic;
    using System.Linq;

    internal class PathGroupItemWrapper<T>
    {
        public string[] Path { get; set; }
        public T Item { get; set; }
    }

    /// <summary>
    /// Items and Subgroups are deferred LINQ queries. Each enumeration re-filters and builds new
    /// child groups.
    /// </summary>
    public class PathGroup<T>
    {
        public string Path { get; internal set; }
        public string Name { get; internal set; }

        /// <summary>
        /// Items whose path ends at this level
        /// </summary>
        public IEnumerable<T> Items { get; internal set; }

        /// <summary>
        /// Sub directories. cant have the same name
        /// </summary>
        public IEnumerable<PathGroup<T>> Subgroups { get; internal set; }

        public string SubPath { get; internal set; }

        internal PathGroup(int depth, IEnumerable<PathGroupItemWrapper<T>> items, string separator)
        {
            SubPath = items.FirstOrDefault().IfNotNull(a => a.Path.Take(depth).Aggregate(separator));

            // pick out the path that Pathlength is the same as depth
            this.Items = items.Where(a => a.Path.Length == depth || (a.Path.FirstOrDefault() != null && string.IsNullOrEmpty(a.Path.FirstOrDefault()))).Select(a => a.Item);

            // An item whose first segment is empty counts as an item of this level, never as a
            // subgroup.
            var subgroups = items.Where(i => i.Path.Length > depth);
            var pathGroups = subgroups.Where(i => i.Path.FirstOrDefault() != null && !string.IsNullOrEmpty(i.Path.FirstOrDefault()));

            // By grouping path[depth], all the rest of the path are put one level deeper
            var p = pathGroups.GroupBy(i => i.Path[depth]);

            // Items sharing a segment at depth form one child. For a/b and a/c at depth 0 that is
            // one child "a", whose Path and Name hold only that segment.
            Subgroups = p.Select(g => new PathGroup<T>(depth + 1, g, separator) { Path = g.Key, Name = g.Key });
        }
    }
}
