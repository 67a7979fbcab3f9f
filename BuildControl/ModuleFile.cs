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

        internal void Read(IBuildControlReporter reporter)
        {
            var element = Load(reporter);
            if (element == null) return;
            foreach (var name in ChildNames(element, "Component"))
            {
                var component = new ComponentFile();
                PlaceChild(component, name);
                component.Read(reporter);
                Components.Add(component);
            }
        }

        internal override IEnumerable<ComponentFile> AllComponents() => Components;
    }
}
