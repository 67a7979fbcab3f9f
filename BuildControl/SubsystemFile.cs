using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// A subsystem: a folder under the root holding build.abc with its Module entries.
    /// </summary>
    public class SubsystemFile : SolutionGeneratingBuildUnit
    {
        public List<ModuleFile> Modules { get; } = new List<ModuleFile>();

        /// <summary>BasePath/LocalPath/LocalPath.sln.</summary>
        public override string SolutionFile => Path.Combine(BasePath, LocalPath, LocalPath + ".sln");

        internal void Read(IBuildControlReporter reporter)
        {
            var element = Load(reporter);
            if (element == null) return;
            foreach (var name in ChildNames(element, "Module"))
            {
                var module = new ModuleFile();
                PlaceChild(module, name);
                module.Read(reporter);
                Modules.Add(module);
            }
        }

        internal override IEnumerable<ComponentFile> AllComponents() => Modules.SelectMany(m => m.AllComponents());
    }
}
