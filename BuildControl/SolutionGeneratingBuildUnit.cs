using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Garvotia.MelraVia.BuildControl.Solution;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// A unit above the components (root, subsystem, module), whose solution is generated from the
    /// solutions of the components below it.
    /// </summary>
    public abstract class SolutionGeneratingBuildUnit : BuildControlUnit
    {
        /// <summary>The full path of the generated solution.</summary>
        public abstract string SolutionFile { get; }

        /// <summary>Every component below the unit, in tree order.</summary>
        internal abstract IEnumerable<ComponentFile> AllComponents();

        /// <summary>
        /// Writes SolutionFile with every project of every loaded component below the unit, each
        /// once, when its content differs from the file's. True when the solution is in place,
        /// written or already current; false, reported, when it can't be written.
        /// </summary>
        public bool WriteSolutionFile(TfsWorkspace tfs, BuildControlArguments args, IBuildControlReporter reporter)
        {
            var solution = SolutionFile;
            try
            {
                var content = GenerateSolution(Path.GetDirectoryName(solution));
                if (File.Exists(solution))
                {
                    if (File.ReadAllText(solution) == content) return true;
                    (tfs ?? new TfsWorkspace()).PendEdit(solution);
                }
                File.WriteAllText(solution, content);
                if (args.IsVerbose) reporter.Report("Wrote {0}", solution);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                reporter.ReportError("Unable to write the solution {0}: {1}", solution, ex.Message);
                return false;
            }
        }

        private string GenerateSolution(string folder)
        {
            var projects = new List<SolutionProject>();
            var configurations = new List<string>();
            var projectConfigurations = new List<string>();
            foreach (var component in AllComponents().Where(c => c.LoadedCorrectly && c.SolutionFile != null))
            {
                var reader = new SolutionReader(component.SolutionFile);
                reader.Read();
                foreach (var project in reader.Projects.Where(p => !projects.Any(q => string.Equals(q.ProjectGuid, p.ProjectGuid, StringComparison.OrdinalIgnoreCase))))
                {
                    projects.Add(project);
                    projectConfigurations.AddRange(reader.ProjectConfigurationPlatforms.Where(l => l.StartsWith(project.ProjectGuid + ".", StringComparison.OrdinalIgnoreCase)));
                }
                configurations.AddRange(reader.SolutionConfigurationPlatforms.Select(c => c.ToString()));
            }

            var text = new StringBuilder();
            text.Append("\r\nMicrosoft Visual Studio Solution File, Format Version 12.00\r\n# Visual Studio Version 17\r\n");
            foreach (var project in projects)
            {
                text.Append($"Project(\"{project.TypeGuid}\") = \"{project.Name}\", \"{RelativePath(folder, project.FullPath)}\", \"{project.ProjectGuid}\"\r\nEndProject\r\n");
            }
            text.Append("Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n");
            foreach (var configuration in configurations.Distinct())
            {
                text.Append($"\t\t{configuration} = {configuration}\r\n");
            }
            text.Append("\tEndGlobalSection\r\n\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\r\n");
            foreach (var line in projectConfigurations)
            {
                text.Append($"\t\t{line}\r\n");
            }
            text.Append("\tEndGlobalSection\r\nEndGlobal\r\n");
            return text.ToString();
        }

        /// <summary>
        /// The path relative to the folder, with the backslashes that solution files use.
        /// </summary>
        private static string RelativePath(string folder, string path)
        {
            var relative = new Uri(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).MakeRelativeUri(new Uri(path));
            return Uri.UnescapeDataString(relative.ToString()).Replace('/', '\\');
        }
    }
}
