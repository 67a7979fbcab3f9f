using System;
using System.Collections.Generic;
using System.IO;

namespace Garvotia.MelraVia.BuildControl.Tests
{
    /// <summary>
    /// A folder of its own under the temp folder, where a test writes its build files.
    /// </summary>
    public sealed class TestTree : IDisposable
    {
        public TestTree()
        {
            BasePath = Path.Combine(Path.GetTempPath(), "abc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(BasePath);
        }

        public string BasePath { get; }

        public string PathOf(string relative) => Path.Combine(BasePath, relative.Replace('/', Path.DirectorySeparatorChar));

        public string Write(string relative, string content)
        {
            var path = PathOf(relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A solution with one C# project entry per (name, guid), its Debug and Release
        /// configurations and their ProjectConfigurationPlatforms lines.
        /// </summary>
        public static string Solution(params (string Path, string Guid)[] projects)
        {
            var text = "Microsoft Visual Studio Solution File, Format Version 12.00\r\n";
            var configurations = "";
            foreach (var project in projects)
            {
                text += $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{System.IO.Path.GetFileNameWithoutExtension(project.Path.Replace('\\', '/'))}\", \"{project.Path}\", \"{project.Guid}\"\r\nEndProject\r\n";
                foreach (var cfg in new[] { "Debug", "Release" })
                {
                    configurations += $"\t\t{project.Guid}.{cfg}|Any CPU.ActiveCfg = {cfg}|Any CPU\r\n\t\t{project.Guid}.{cfg}|Any CPU.Build.0 = {cfg}|Any CPU\r\n";
                }
            }
            return text + "Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n" +
                "\t\tDebug|Any CPU = Debug|Any CPU\r\n\t\tRelease|Any CPU = Release|Any CPU\r\n\tEndGlobalSection\r\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\r\n" + configurations +
                "\tEndGlobalSection\r\nEndGlobal\r\n";
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(BasePath, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Keeps what BuildControl reports and the progress it gives, formatted.
    /// </summary>
    public class RecordingReporter : IBuildControlReporter, Utils.IProgressReporter
    {
        public List<string> FailedFiles { get; } = new List<string>();
        public List<string> Messages { get; } = new List<string>();
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> ProgressErrors { get; } = new List<string>();
        public List<string> Progress { get; } = new List<string>();

        public void FailedToLoadFile(string fileName) => FailedFiles.Add(fileName);
        public void Report(string format, params object[] args) => Messages.Add(string.Format(format, args));
        public void ReportError(string format, params object[] args) => Errors.Add(string.Format(format, args));
        public void ReportWarning(string format, params object[] args) => Warnings.Add(string.Format(format, args));

        public void Reset(string workName, int totalCount) => Progress.Add($"{workName} 0/{totalCount}");
        public void SetProgress(int progress) => Progress.Add(progress.ToString());
        public void AddError(string error) => ProgressErrors.Add(error);
    }
}
