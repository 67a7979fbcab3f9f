using System.Collections.Generic;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// Works on the graph that ComponentFile.Dependencies make.
    /// </summary>
    public static class DependencyGraphUtils
    {
        /// <summary>
        /// Sets DependingOnThisMaxPathLength of each given component: 0 when none of them depends
        /// on it, else 1 + the largest value among those that do. The graph must have no cycle.
        /// </summary>
        public static void CalcPathLengths(IList<ComponentFile> components)
        {
            var lengths = new Dictionary<ComponentFile, int>();
            int Length(ComponentFile component)
            {
                if (lengths.TryGetValue(component, out var length)) return length;
                var dependents = components.Where(c => c.Dependencies.Contains(component)).ToList();
                length = dependents.Count == 0 ? 0 : 1 + dependents.Max(Length);
                lengths[component] = length;
                return length;
            }

            foreach (var component in components)
            {
                component.DependingOnThisMaxPathLength = Length(component);
            }
        }

        /// <summary>
        /// A chain of dependencies that comes back to where it began, such as A, B, A; null when
        /// there is none.
        /// </summary>
        internal static List<ComponentFile> FindCycle(IEnumerable<ComponentFile> components)
        {
            var done = new HashSet<ComponentFile>();
            var path = new List<ComponentFile>();
            List<ComponentFile> Visit(ComponentFile component)
            {
                if (path.Contains(component))
                    return path.Skip(path.IndexOf(component)).Concat(new[] { component }).ToList();
                if (!done.Add(component)) return null;
                path.Add(component);
                var cycle = component.Dependencies.Select(Visit).FirstOrDefault(c => c != null);
                path.RemoveAt(path.Count - 1);
                return cycle;
            }

            return components.Select(Visit).FirstOrDefault(c => c != null);
        }
    }
}
