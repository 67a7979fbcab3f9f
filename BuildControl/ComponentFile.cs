using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// A component: a folder under its module holding build.abc, with the solution it builds, the
    /// components it depends on and the files it installs.
    /// </summary>
    public class ComponentFile : BuildControlUnit
    {
        private static readonly Regex s_versionRegex = new Regex(@"(Assembly(?:File)?Version\s*\(\s*""\d+\.\d+\.\d+\.)[^""]*("")");

        private List<KeyValuePair<string, string>> m_installs = new List<KeyValuePair<string, string>>();

        /// <summary>The full path of the declared solution, null when none is declared.</summary>
        public string SolutionFile { get; private set; }

        /// <summary>The components this one depends on, as the last dependency analysis found them.</summary>
        public List<ComponentFile> Dependencies { get; } = new List<ComponentFile>();

        /// <summary>The longest chain of components that depend on this one; see DependencyGraphUtils.</summary>
        public int DependingOnThisMaxPathLength { get; set; }

        /// <summary>The warnings and errors of the last build that collected them; null before that.</summary>
        public WarningStats WarningStatistics { get; private set; }

        internal override void Read(IBuildControlReporter reporter)
        {
            var element = Load(reporter);
            if (element == null) return;
            var solution = (string)element.Attribute("Solution");
            if (solution != null)
            {
                SolutionFile = Path.GetFullPath(Path.Combine(Folder, ToLocalSeparators(solution)));
                if (!File.Exists(SolutionFile))
                    ErrorReason = $"Solution file {SolutionFile} not found";
            }
            m_installs = element.Elements("Install")
                .Select(e => new KeyValuePair<string, string>((string)e.Attribute("File"), (string)e.Attribute("To") ?? ""))
                .ToList();
        }

        /// <summary>
        /// Runs the requested steps in the order IncrementRevisionToUse, Build, Install, Publish.
        /// After a failed step AbortOnError skips the rest. True only when every step run
        /// succeeded. Cancelling args.CancellationToken throws OperationCanceledException.
        /// </summary>
        public bool ProcessUnit(ProcessCommands commands, string targetDir, string configuration, BuildControlArguments args, IBuildControlReporter reporter)
        {
            var steps = new List<Tuple<ProcessCommands, Func<bool>>>
            {
                Tuple.Create(ProcessCommands.IncrementRevisionToUse, (Func<bool>)(() => IncrementRevision(reporter))),
                Tuple.Create(ProcessCommands.Build, (Func<bool>)(() => Build(configuration, args, reporter))),
                Tuple.Create(ProcessCommands.Install, (Func<bool>)(() => Install(targetDir, configuration, args, reporter))),
                Tuple.Create(ProcessCommands.Publish, (Func<bool>)(() => CopyInstallFiles(Path.Combine(BasePath, "Publish"), configuration, args, reporter)))
            };
            bool ok = true;
            foreach (var step in steps.Where(s => commands.HasFlag(s.Item1)))
            {
                args.CancellationToken.ThrowIfCancellationRequested();
                if (step.Item2()) continue;
                ok = false;
                if (args.AbortOnError) break;
            }
            return ok;
        }

        /// <summary>
        /// The fourth part of AssemblyVersion and AssemblyFileVersion in every AssemblyInfo.cs under
        /// the component's folder becomes VersionHelper.Revision.
        /// </summary>
        private bool IncrementRevision(IBuildControlReporter reporter)
        {
            try
            {
                foreach (var file in Directory.GetFiles(Folder, "AssemblyInfo.cs", SearchOption.AllDirectories))
                {
                    var text = File.ReadAllText(file);
                    var updated = s_versionRegex.Replace(text, m => m.Groups[1].Value + VersionHelper.Revision + m.Groups[2].Value);
                    if (updated == text) continue;
                    TfsWorkspace.MakeWritable(file);
                    File.WriteAllText(file, updated, Encoding.UTF8);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                reporter.ReportError("Unable to update the version of {0}: {1}", Name, ex.Message);
                return false;
            }
        }

        private bool Build(string configuration, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (SolutionFile == null)
            {
                reporter.ReportError("Component {0} has no solution to build", Name);
                return false;
            }
            var verbosity = args.IsVeryVerbose ? "detailed" : args.IsVerbose ? "normal" : "minimal";
            var arguments = $"\"{SolutionFile}\" -restore -nologo -nodeReuse:false -t:{(args.ForceRebuild ? "Rebuild" : "Build")} " +
                $"\"-p:Configuration={configuration}\" -p:VisualStudioVersion={args.ToolsVersion}.0 -v:{verbosity}";
            var stats = new WarningStats(Name);
            var msbuild = ToolRunner.MSBuildPath;
            int exitCode;
            try
            {
                exitCode = ToolRunner.Run(msbuild, arguments, Folder, line =>
                {
                    var entry = stats.Add(line);
                    if (entry?.Severity == WarningStats.Error)
                        reporter.ReportError("{0}", line);
                    else if (entry != null)
                        reporter.ReportWarning("{0}", line);
                    else if (args.IsVerbose)
                        reporter.Report("{0}", line);
                }, args.CancellationToken);
            }
            catch (Win32Exception ex)
            {
                reporter.ReportError("Unable to start {0}: {1}", msbuild, ex.Message);
                return false;
            }
            if (args.CollectWarningStats)
                WarningStatistics = stats;
            return exitCode == 0;
        }

        private bool Install(string targetDir, string configuration, BuildControlArguments args, IBuildControlReporter reporter)
        {
            if (targetDir == null)
            {
                reporter.ReportWarning("No target folder for {0}: nothing is installed", Name);
                return true;
            }
            return CopyInstallFiles(targetDir, configuration, args, reporter);
        }

        /// <summary>
        /// Copies each declared Install File, relative to the component's folder, into
        /// destination/To. $(Configuration) is replaced and the file name may hold wildcards.
        /// </summary>
        private bool CopyInstallFiles(string destination, string configuration, BuildControlArguments args, IBuildControlReporter reporter)
        {
            foreach (var install in m_installs)
            {
                var pattern = Path.Combine(Folder, ToLocalSeparators(install.Key.Replace("$(Configuration)", configuration)));
                var folder = Path.GetDirectoryName(pattern);
                var files = Directory.Exists(folder) ? Directory.GetFiles(folder, Path.GetFileName(pattern)) : new string[0];
                if (files.Length == 0)
                {
                    reporter.ReportError("Component {0}: no file matches {1}", Name, pattern);
                    return false;
                }
                var targetFolder = Path.Combine(destination, ToLocalSeparators(install.Value));
                Directory.CreateDirectory(targetFolder);
                foreach (var file in files)
                {
                    var target = Path.Combine(targetFolder, Path.GetFileName(file));
                    if (!CopyFile(file, target, args, reporter)) return false;
                    if (args.IsVerbose) reporter.Report("Copied {0} to {1}", file, target);
                }
            }
            return true;
        }

        /// <summary>
        /// A target that can't be overwritten is moved aside first when ForceMoveLockedFiles is
        /// set; otherwise, or when that fails too, the copy fails.
        /// </summary>
        private static bool CopyFile(string source, string target, BuildControlArguments args, IBuildControlReporter reporter)
        {
            try
            {
                try
                {
                    File.Copy(source, target, true);
                }
                catch (Exception) when (args.ForceMoveLockedFiles && File.Exists(target))
                {
                    File.Move(target, $"{target}.{DateTime.Now.Ticks}.old");
                    File.Copy(source, target);
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                reporter.ReportError("Unable to copy {0} to {1}: {2}", source, target, ex.Message);
                return false;
            }
        }
    }
}
