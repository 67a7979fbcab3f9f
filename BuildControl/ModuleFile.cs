using System.Collections.Generic;
using System.IO;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// A module: a folder under its subsystem holding build.abc with its Component entries.
    /// </summary>
    public class ModuleFile : SolutionGeneratingBuildUnit
    {
        public List<ComponentFile> Components { get; } = new List<ComponentFile>();

        /// <summary>The module's folder/Name.sln.</summary>
        public override string SolutionFile => Path.Combine(Folder, Name + ".sln");

        internal override void Read(IBuildControlReporter reporter)
        {
            var element = Load(reporter);
            if (element != null)
                Components.AddRange(ReadChildren<ComponentFile>(element, "Component", reporter));
        }

        internal override IEnumerable<ComponentFile> AllComponents() => Components;
    }
}
