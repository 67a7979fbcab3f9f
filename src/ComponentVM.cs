/*
 * View model for one component in the build tree, wrapping a ComponentFile. On construction it
 * reads the warning stats, loads configuration names from the component's solution (or Debug and
 * Release when there is none), and picks the selected configuration from saved per-path settings,
 * else Debug, else the first name. Build runs the unit through ProcessUnit with the configuration
 * found up the parent chain, tracks BuildStatus and reports the outcome to the tool. Warning stats
 * drive the icon and counts and are pushed up to the parent, and a changed configuration is
 * written back to AutoBuildSettings and saved.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Media;
    using BuildControl;
    using BuildControl.Solution;

    using ConfigurationPlatform = BuildControl.Solution.ConfigurationPlatform;

    [DebuggerDisplay("Component: {DisplayName}")]
    internal class ComponentVM : BuildItemVM
    {
        /// <summary>
        /// Cached from the warning stats; UpdateWarningStats is its only writer.
        /// </summary>
        private int m_buildWarningCount = 0;

        /// <summary>
        /// Lazy so each icon image is loaded once, on first use, and shared by all instances.
        /// </summary>
        private static readonly Lazy<ImageSource> s_icon = new Lazy<ImageSource>(() => LoadIcon("icnCo.png"));
        private static readonly Lazy<ImageSource> s_warnIcon = new Lazy<ImageSource>(() => LoadIcon("icnCoWarnings.png"));

        public ComponentVM(ComponentFile component, ModuleVM parent, IBuildTool tool)
            : base(component, parent, tool)
        {
            this.Description = component.Description;
            this.UpdateWarningStats();
            // Counts every ComponentVM constructed; nothing here ever decrements it.
            Count++;

            // The configurations are loaded first because the default selection falls back to
            // picking from them.
            this.LoadAvailableConfigurations();
            this.SetSelectedDefaultConfiguration();
        }

        private void SetSelectedDefaultConfiguration()
        {
            // A configuration saved for this unit's local path takes precedence over the defaults.
            if (AutoBuildSettings.Settings.ProjectsConfigurations.ContainsKey(m_unit.LocalPath))
            {
                this.m_selectedConfiguration = AutoBuildSettings.Settings.ProjectsConfigurations[m_unit.LocalPath];
            }
            if (string.IsNullOrEmpty(this.m_selectedConfiguration))
            {
                // For example, ["Release","Debug"] picks Debug, ["Retail"] picks Retail, and a
                // null list leaves the selection null.
                this.m_selectedConfiguration = this.Configurations?.FirstOrDefault(c => c == "Debug") ??
                                   this.Configurations?.FirstOrDefault();
            }
        }

        private void LoadAvailableConfigurations()
        {
            // Any failure while reading the solution is swallowed, leaving Configurations as it
            // was.
            try
            {
                if (!string.IsNullOrWhiteSpace(ComponentFile.SolutionFile))
                {
                    var sol = new SolutionReader(ComponentFile.SolutionFile);
                    sol.Read();
                    // A solution lists each configuration once per platform, so Debug|x86 and
                    // Debug|x64 collapse into a single Debug.
                    this.Configurations = sol.SolutionConfigurationPlatforms.Select(c => c.Configuration).Distinct().ToList();
                }
                else
                {
                    this.Configurations = new List<string> { "Debug", "Release" };
                }
            }
            catch
            {
            }
        }

        public ComponentFile ComponentFile => (ComponentFile)m_unit;

        /// <summary>
        /// Returns whether ProcessUnit succeeded. A cancellation resets the status to Waiting and
        /// rethrows, and any other exception sets Error and rethrows.
        /// </summary>
        public bool Build(ProcessCommands commands, CancellationToken cancellationToken)
        {
            try
            {
                this.BuildStatus = BuildStatus.Building;

                var args = this.m_tool.GetBuildControlArguments(this);
                args.CancellationToken = cancellationToken;

                // Release is used only when neither this item nor any ancestor has a non-blank
                // configuration.
                var config = "Release";
                var selConfig = this.GetConfiguration(this);
                if (!string.IsNullOrWhiteSpace(selConfig))
                {
                    config = selConfig;
                }

                if (m_tool.Settings.VerboseLevel > 0)
                {
                    this.m_tool.Log.AppendLine("Building component {0} [{1}]...",
                        this.DisplayName,
                        config);
                }

                if (m_tool.Settings.UpdateAssemblyVersion)
                {
                    // The flag is added only to this call's local copy of the commands.
                    commands |= ProcessCommands.IncrementRevisionToUse;
                }

                // A cancellation requested before processing stops here, before anything is built
                // or reported.
                cancellationToken.ThrowIfCancellationRequested();

                Thread.Sleep(4);
                var succeeded = ComponentFile.ProcessUnit(
                    commands,
                    GetTargetDir(Path.GetDirectoryName(this.m_unit.FileName)),
                    config,
                    args,
                    this.m_tool.BuildControlReporter);

                // No completion report is sent when cancellation arrived during processing.
                if (!cancellationToken.IsCancellationRequested) this.m_tool.ReportBuildDone(this, succeeded);

                if (args.CollectWarningStats)
                {
                    this.UpdateWarningStats();
                }

                // Cancellation after processing still throws, so the catch returns the status to
                // Waiting instead of Ok or Error.
                cancellationToken.ThrowIfCancellationRequested();
                if (succeeded)
                {
                    this.BuildStatus = BuildStatus.Ok;
                    return true;
                }

                this.BuildStatus = BuildStatus.Error;
                // A failed component expands the tree down to itself. Its solution is opened only
                // when both StopOnError and OpenSolutionOnBuildFailed are set.
                this.ExpandToRoot();

                if (this.m_tool.Settings.StopOnError && this.m_tool.Settings.OpenSolutionOnBuildFailed)
                {
                    this.OpenSolution(true);
                }

                return false;
            }
            catch (OperationCanceledException)
            {
                Debug.Assert(this.BuildStatus == BuildStatus.Building);
                this.BuildStatus = BuildStatus.Waiting;
                throw;
            }
            catch (Exception)
            {
                this.BuildStatus = BuildStatus.Error;
                throw;
            }
        }

        /// <summary>
        /// Walks up the Parent chain and returns the first non-blank selection. For example, a
        /// blank component under a module set to "Debug" yields "Debug", and a chain with no
        /// selection yields empty, which makes Build use Release.
        /// </summary>
        private string GetConfiguration(BuildItemVM item)
        {
            if (item == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(item.SelectedConfiguration)) return item.SelectedConfiguration;
            if (item.Parent != null) return GetConfiguration(item.Parent);
            return string.Empty;
        }

        public bool HasBuildWarnings => this.BuildWarningCount > 0;

        public override int BuildWarningCount => m_buildWarningCount;

        protected override void ShowBuildWarnings()
        {
            var s = ComponentFile.WarningStatistics;
            var w = new BuildWarningDialog(this.DisplayName, s);
            w.Show();
        }

        private void UpdateWarningStats()
        {
            var s = ComponentFile.WarningStatistics;
            if (s == null)
            {
                this.m_buildWarningCount = 0;
            }
            else
            {
                this.m_buildWarningCount = s.Count;
            }

            // Notifications are raised in both cases, so a component whose stats are gone stops
            // showing its old count.
            this.OnPropertyChanged(() => this.BuildWarningCount);
            // The notifications are raised whether or not stats exist, so a component whose stats
            // are gone stops showing its old count.
            this.OnPropertyChanged(() => this.Icon);
            this.OnPropertyChanged(() => this.HasBuildWarnings);
            this.OnPropertyChanged(() => this.TopBuildWarnings);

            // Lets the parent recompute its aggregate count. Parent must be non-null, because the
            // constructor calls this method.
            this.Parent.InvalidateBuildWarningCount();
        }

        public IEnumerable<string> TopBuildWarnings
        {
            get
            {
                var s = ComponentFile.WarningStatistics;
                if (s == null)
                {
                    return new string[0];
                }

                // Orders by severity, then keeps the messages of the first 8 entries.
                return s.Warnings.OrderBy(WarningStats.BySeverity).Select(w=>w.Message).Take(8);
            }
        }

        public override IEnumerable<ComponentVM> GetComponents()
        {
            yield return this;
        }

        /// <summary>
        /// Returns false without writing anything when the component has no stats.
        /// </summary>
        public bool ExportWarningStatsCsv(TextWriter writer, bool includeHeaders)
        {
            var s = ComponentFile.WarningStatistics;
            if (s != null)
            {
                s.ExportEntries(writer, includeHeaders);
                return true;
            }

            return false;
        }

        public override ImageSource Icon
        {
            get { return this.BuildWarningCount > 0 ? s_warnIcon.Value : s_icon.Value; }
        }

        public override string TypeString => "Component";

        public override string SolutionFile
        {
            get
            {
                return ComponentFile.SolutionFile;
            }
        }

        protected override void OnSelectedConfigurationChanged()
        {
            // Each selection is persisted immediately, keyed by the unit's local path, which
            // SetSelectedDefaultConfiguration reads back.
            AutoBuildSettings.Settings.ProjectsConfigurations[m_unit.LocalPath] = this.m_selectedConfiguration;
            this.m_tool.Package.SaveSettings();

            base.OnSelectedConfigurationChanged();
        }

        /// <summary>
        /// Takes the directory of RootFile, requires its parent to end in "SDK" (case-insensitive),
        /// and returns that parent with those three letters removed. For example,
        /// C:\Work\SDK\src\root.xml gives C:\Work\SDK\src, then C:\Work\SDK, then C:\Work\. An
        /// empty RootFile yields null, and a RootFile that GetDirectoryName rejects falls back to
        /// BaseSrcPath.
        /// </summary>
        private static string GetTargetDir(string startDir)
        {
            string buildRootDir = null;
            if (!string.IsNullOrEmpty(AutoBuildSettings.Settings.RootFile))
            {
                try
                {
                    buildRootDir = Path.GetDirectoryName(AutoBuildSettings.Settings.RootFile);
                }
                catch (Exception)
                {
                    buildRootDir = BaseSrcPath(startDir);
                }
            }

            if (buildRootDir == null) return null;

            var sdkdir = Path.GetDirectoryName(buildRootDir);
            // A directory shorter than 4 characters, such as a bare "SDK", has nothing left to
            // return and yields null.
            if (sdkdir == null || sdkdir.Length < 4) return null;
            if (!StrEq(sdkdir.Substring(sdkdir.Length - 3), "SDK")) return null;
            return sdkdir.Substring(0, sdkdir.Length - 3);
        }

        /// <summary>
        /// Walks up from startDir to a directory ending in "SDK" whose child on the path is "src",
        /// and returns that src path. For example, C:\W\XSDK\src\lib steps to src, then to
        /// C:\W\XSDK, and returns C:\W\XSDK\src. Reaching the root returns null.
        /// </summary>
        private static string BaseSrcPath(string startDir)
        {
            var dir = startDir;
            var previousWasSrc = StrEq(Path.GetFileName(startDir), "src");
            while (true)
            {
                if (previousWasSrc && dir.Length > 3 && StrEq(dir.Substring(dir.Length - 3), "SDK"))
                    return Path.Combine(dir, "src");
                previousWasSrc = StrEq(Path.GetFileName(dir), "src");
                dir = Path.GetDirectoryName(dir);
                if (dir == null) return null;
            }
        }

        /// <summary>
        /// Equality that accepts nulls and ignores case, using ordinal comparison.
        /// </summary>
        private static bool StrEq(string s1, string s2)
        {
            if (s1 == s2) return true;
            if (s1 == null || s2 == null) return false;
            return string.Compare(s1, s2, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static int Count = 0;
    }
}
