/*
 * Parses a Visual Studio solution file line by line into its projects and its two configuration
 * lists. Project lines become SolutionProject entries whose path is resolved against the
 * solution's folder; lines inside the SolutionConfigurationPlatforms and
 * ProjectConfigurationPlatforms global sections fill the matching lists. The only state carried
 * between lines is the name of the current section, and Read clears all three lists first, so a
 * second call replaces rather than appends.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvotia.MelraVia.BuildControl.Solution
{
    /// <summary>
    /// Reads the projects and the configurations of a Visual Studio solution file.
    /// </summary>
    public class SolutionReader
    {
        /// <summary>
        /// Captures the four quoted values of a line like Project("{T}") = "App",
        /// "src\App\App.csproj", "{G}"; Guids keep their braces as written.
        /// </summary>
        private static readonly Regex s_projectRegex = new Regex(
            @"^Project\(""(?<type>[^""]*)""\)\s*=\s*""(?<name>[^""]*)""\s*,\s*""(?<path>[^""]*)""\s*,\s*""(?<guid>[^""]*)""");
        private static readonly Regex s_sectionRegex = new Regex(@"^GlobalSection\((?<name>\w+)\)");

        public SolutionReader(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }

        public List<SolutionProject> Projects { get; } = new List<SolutionProject>();

        public List<ConfigurationPlatform> SolutionConfigurationPlatforms { get; } = new List<ConfigurationPlatform>();

        /// <summary>
        /// The lines of the ProjectConfigurationPlatforms section as they stand, such as
        /// {GUID}.Debug|Any CPU.ActiveCfg = Debug|Any CPU.
        /// </summary>
        public List<string> ProjectConfigurationPlatforms { get; } = new List<string>();

        /// <summary>
        /// Throws when the file can't be read.
        /// </summary>
        public void Read()
        {
            Projects.Clear();
            SolutionConfigurationPlatforms.Clear();
            ProjectConfigurationPlatforms.Clear();
            // The full path makes a relative FileName still resolve project paths against the
            // solution's own folder.
            var folder = Path.GetDirectoryName(Path.GetFullPath(FileName));
            string section = null;
            foreach (var rawLine in File.ReadAllLines(FileName))
            {
                // Trimming lets indented section lines match the anchored patterns and the exact
                // comparisons below.
                var line = rawLine.Trim();
                var project = s_projectRegex.Match(line);
                var sectionStart = s_sectionRegex.Match(line);
                if (project.Success)
                {
                    var path = project.Groups["path"].Value;
                    Projects.Add(new SolutionProject
                    {
                        TypeGuid = project.Groups["type"].Value,
                        Name = project.Groups["name"].Value,
                        RelativePath = path,
                        FullPath = Path.GetFullPath(Path.Combine(folder, BuildControlUnit.ToLocalSeparators(path))),
                        ProjectGuid = project.Groups["guid"].Value
                    });
                }
                else if (sectionStart.Success)
                {
                    section = sectionStart.Groups["name"].Value;
                }
                else if (line == "EndGlobalSection")
                {
                    // Clearing the section keeps lines after EndGlobalSection out of both
                    // configuration lists.
                    section = null;
                }
                else if (section == "SolutionConfigurationPlatforms" && line.Contains("="))
                {
                    // Only the left side counts: "Debug|Any CPU = Debug|Any CPU" gives Debug and
                    // "Any CPU"; with no | the platform is empty.
                    var parts = line.Split('=')[0].Trim().Split('|');
                    SolutionConfigurationPlatforms.Add(new ConfigurationPlatform(parts[0], parts.ElementAtOrDefault(1) ?? ""));
                }
                else if (section == "ProjectConfigurationPlatforms" && line.Length > 0)
                {
                    // Every non-empty line of this section is kept whole and unparsed.
                    ProjectConfigurationPlatforms.Add(line);
                }
            }
        }
    }
}
