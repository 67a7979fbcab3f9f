/*
 * Enumerates the project hierarchies of a Visual Studio solution, by default only the loaded ones,
 * by fetching them one at a time from the solution's enumerator.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.Shell.Interop;

namespace Garvotia.MelraVia.AutoBuildExtension
{

    /// <summary>
    /// Useful extension methods to help with tricky Visual Studio Integration.
    /// </summary>
    public static class VisualStudioExtensionMethods
    {
        public static bool HasProjects(this IVsSolution sln)
        {
            return GetProjects(sln).Any();
        }

        public static IEnumerable<IVsHierarchy> GetProjects(this IVsSolution sln)
        {
            return GetProjects(sln, __VSENUMPROJFLAGS.EPF_LOADEDINSOLUTION);
        }

        public static IEnumerable<IVsHierarchy> GetProjects(this IVsSolution sln, __VSENUMPROJFLAGS flags)
        {
            // Because this is an iterator, nothing runs until enumeration starts, and a null
            // solution or enumerator yields no projects.
            if (sln == null)
                yield break;

            var guid = System.Guid.Empty;
            sln.GetProjectEnum((uint)flags, ref guid, out var enumHierarchies);

            if (enumHierarchies == null)
                yield break;

            var hierarchy = new IVsHierarchy[1];

            // Stops at the first call that does not return S_OK with exactly one hierarchy; null
            // entries are skipped.
            while (enumHierarchies.Next(1, hierarchy, out uint fetched) == Microsoft.VisualStudio.VSConstants.S_OK && fetched == 1)
            {
                if (hierarchy.Length > 0 && hierarchy[0] != null)
                    yield return hierarchy[0];
            }
        }
    }
}
