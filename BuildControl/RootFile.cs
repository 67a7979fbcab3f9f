using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// The root build file of a tree, in the base folder, with its Subsystem entries.
    /// </summary>
    public partial class RootFile : SolutionGeneratingBuildUnit
    {
        public List<SubsystemFile> Subsystems { get; } = new List<SubsystemFile>();

        /// <summary>The installer source (.wxs) relative to BasePath, null when none is declared.</summary>
        public string Installer { get; private set; }

        /// <summary>BasePath/Name.sln.</summary>
        public override string SolutionFile => Path.Combine(BasePath, Name + ".sln");

        /// <summary>
        /// Reads the root file <paramref name="fileName"/> in <paramref name="basePath"/> and every
        /// unit below it. A file that can't be read is reported and the others are still read.
        /// </summary>
        public void Read(string basePath, string fileName, IBuildControlReporter reporter)
        {
            basePath = Path.GetFullPath(basePath);
            Name = Path.GetFileNameWithoutExtension(fileName);
            SetLocation(basePath, "", Path.Combine(basePath, fileName));
            Read(reporter);
        }

        internal override void Read(IBuildControlReporter reporter)
        {
            var element = Load(reporter);
            if (element == null) return;
            Installer = (string)element.Attribute("Installer");
            Subsystems.AddRange(ReadChildren<SubsystemFile>(element, "Subsystem", reporter));
        }

        /// <summary>
        /// Reads each loaded component's Dependency entries again and resolves them by component
        /// name into ComponentFile.Dependencies. True when the graph can be built: an unresolved
        /// name is a warning, a dependency after its dependent in tree order is an error unless
        /// AllowOutOfOrderBuildDependencies, and a cycle is an error.
        /// </summary>
        public bool ReadAndAnalyzeDependencies(TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter, IProgressReporter progress)
        {
            var all = AllComponents().ToList();
            var loaded = all.Where(c => c.LoadedCorrectly).ToList();
            progress.Reset("Analyzing dependencies", loaded.Count);
            bool ok = true;
            for (int i = 0; i < loaded.Count; i++)
            {
                var component = loaded[i];
                component.Dependencies.Clear();
                var element = component.LoadElement(reporter);
                ok &= element != null;
                foreach (var name in element == null ? new string[0] : ChildNames(element, "Dependency"))
                {
                    var dependency = all.FirstOrDefault(c => c.Name == name);
                    if (dependency == null)
                    {
                        reporter.ReportWarning("Unable to resolve dependency {0} of {1}", name, component.Name);
                        continue;
                    }
                    component.Dependencies.Add(dependency);
                    if (all.IndexOf(dependency) <= all.IndexOf(component)) continue;
                    var message = $"Dependency {dependency.Name} of {component.Name} comes after it in the build order";
                    if (args.AllowOutOfOrderBuildDependencies)
                    {
                        reporter.ReportWarning("{0}", message);
                        continue;
                    }
                    reporter.ReportError("{0}", message);
                    progress.AddError(message);
                    ok = false;
                }
                progress.SetProgress(i + 1);
            }

            var cycle = DependencyGraphUtils.FindCycle(loaded);
            if (cycle != null)
            {
                reporter.ReportError("Dependency cycle: {0}", string.Join(" -> ", cycle.Select(c => c.Name)));
                return false;
            }
            return ok;
        }

        internal override IEnumerable<ComponentFile> AllComponents() => Subsystems.SelectMany(s => s.AllComponents());
    }
}
