/*
 * Helpers shared by the tests. TestTree owns a unique temporary folder: it writes files into it by
 * relative path, produces solution and MSBuild project text, lays out a whole one-subsystem,
 * one-module product and reads it back with RootFile, then deletes the folder on Dispose.
 * RecordingReporter stands in for both the build reporter and the progress reporter, storing each
 * call as formatted text in lists the tests inspect.
 */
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
            // A GUID in "N" format, 32 hex digits with no dashes, gives each test its own folder,
            // so tests running in parallel never share files.
            BasePath = Path.Combine(Path.GetTempPath(), "abc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(BasePath);
        }

        public string BasePath { get; }

        /// <summary>
        /// Tests always use forward slashes; they are turned into the platform separator so one
        /// relative path works on every system.
        /// </summary>
        public string PathOf(string relative) => Path.Combine(BasePath, relative.Replace('/', Path.DirectorySeparatorChar));

        public string Write(string relative, string content)
        {
            var path = PathOf(relative);
            // Missing parent folders are created first, so any depth of path can be written in one
            // call.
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
            // Lines end in CRLF, as solution files do.
            var text = "Microsoft Visual Studio Solution File, Format Version 12.00\r\n";
            var configurations = "";
            foreach (var project in projects)
            {
                // Backslashes are turned into slashes before the name is taken, so on systems
                // where backslash is not a separator "src\\A.csproj" still gives the name "A".
                text += $"Project(\"{{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}}\") = \"{System.IO.Path.GetFileNameWithoutExtension(project.Path.Replace('\\', '/'))}\", \"{project.Path}\", \"{project.Guid}\"\r\nEndProject\r\n";
                foreach (var cfg in new[] { "Debug", "Release" })
                {
                    // Each project gets an ActiveCfg and a Build.0 line for both configurations,
                    // so n projects give 4n lines; with no projects the section is empty.
                    configurations += $"\t\t{project.Guid}.{cfg}|Any CPU.ActiveCfg = {cfg}|Any CPU\r\n\t\t{project.Guid}.{cfg}|Any CPU.Build.0 = {cfg}|Any CPU\r\n";
                }
            }
            return text + "Global\r\n\tGlobalSection(SolutionConfigurationPlatforms) = preSolution\r\n" +
                "\t\tDebug|Any CPU = Debug|Any CPU\r\n\t\tRelease|Any CPU = Release|Any CPU\r\n\tEndGlobalSection\r\n" +
                "\tGlobalSection(ProjectConfigurationPlatforms) = postSolution\r\n" + configurations +
                "\tEndGlobalSection\r\nEndGlobal\r\n";
        }

        /// <summary>
        /// An MSBuild project that needs no package: its Build target writes
        /// bin/$(Configuration)/{name}.dll and warns AB0001, with the extra tasks given.
        /// </summary>
        public static string Project(string name, string extraTasks = "")
        {
            // The Warning runs first and the extra tasks run before the DLL is written, so an
            // Error task passed in stops the build with no output; Rebuild only runs Build.
            return "<Project DefaultTargets='Build'>\n" +
                "  <Target Name='Build'>\n" +
                "    <Warning Text='Something odd, really' Code='AB0001' File='" + name + ".cs' />\n" + extraTasks +
                "    <MakeDir Directories='bin/$(Configuration)' />\n" +
                "    <WriteLinesToFile File='bin/$(Configuration)/" + name + ".dll' Lines='$(Configuration)' Overwrite='true' />\n" +
                "  </Target>\n" +
                "  <Target Name='Rebuild' DependsOnTargets='Build' />\n" +
                "</Project>\n";
        }

        /// <summary>
        /// Product.abc with one subsystem S and one module M holding the given components; each
        /// gets its build.abc with the given inner XML, a solution and a project from Project().
        /// </summary>
        public RootFile WriteProduct(IBuildControlReporter reporter, params (string Name, string Inner, string ExtraTasks)[] components)
        {
            // The root always holds the single subsystem S, whose file lists the single module M.
            Write("Product.abc", "<Root Installer='Installer/Product.wxs'><Subsystem Name='S' /></Root>");
            Write("S/build.abc", "<Subsystem><Module Name='M' /></Subsystem>");
            var module = "";
            for (int i = 0; i < components.Length; i++)
            {
                var (name, inner, extraTasks) = components[i];
                module += $"<Component Name='{name}' />";
                Write($"S/M/{name}/build.abc", $"<Component Solution='{name}.sln'>{inner}</Component>");
                // i + 1 ends the project GUID, so the first component's GUID ends in 1 and the
                // second's in 2.
                Write($"S/M/{name}/{name}.sln", Solution(($"src\\{name}.proj", $"{{00000000-0000-0000-0000-00000000000{i + 1}}}")));
                Write($"S/M/{name}/src/{name}.proj", Project(name, extraTasks));
            }
            // The module file is written after the loop, listing the components in the order
            // given.
            Write("S/M/build.abc", $"<Module>{module}</Module>");
            var root = new RootFile();
            // Reading is done through the caller's reporter, so load failures are recorded where
            // the test can see them.
            root.Read(BasePath, "Product.abc", reporter);
            return root;
        }

        public void Dispose()
        {
            try
            {
                // The folder is deleted recursively; an IOException from files still in use is
                // ignored, so cleanup never fails a test.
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

        /// <summary>
        /// Each method stores the text already formatted with string.Format, so tests match on the
        /// final message.
        /// </summary>
        public void FailedToLoadFile(string fileName) => FailedFiles.Add(fileName);
        public void Report(string format, params object[] args) => Messages.Add(string.Format(format, args));
        public void ReportError(string format, params object[] args) => Errors.Add(string.Format(format, args));
        public void ReportWarning(string format, params object[] args) => Warnings.Add(string.Format(format, args));

        /// <summary>
        /// A reset is logged as "name 0/total" and every later progress value as a bare number, all
        /// in one list in call order.
        /// </summary>
        public void Reset(string workName, int totalCount) => Progress.Add($"{workName} 0/{totalCount}");
        public void SetProgress(int progress) => Progress.Add(progress.ToString());
        public void AddError(string error) => ProgressErrors.Add(error);
    }
}
