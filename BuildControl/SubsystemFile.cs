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

        internal override void Read(IBuildControlReporter reporter)
        {
            var element = Load(reporter);
            if (element != null)
                Modules.AddRange(ReadChildren<ModuleFile>(element, "Module", reporter));
        }

        internal override IEnumerable<ComponentFile> AllComponents() => Modules.SelectMany(m => m.AllComponents());
    }
}
