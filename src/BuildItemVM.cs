/*
 * View model for one node of a WPF build tree; each node wraps a build unit, its parent node and
 * the build tool that runs commands. Configurations flow upward: available and selected
 * configurations are computed from the children. A configuration chosen on a node is pushed down
 * its subtree, and then the ancestors are recomputed. A build status change makes the parent take
 * the highest child status, and the cached warning count is invalidated up to the root. Search,
 * expansion and warning export walk the subtree with DepthFirst, while the commands hand work to
 * the build tool or Visual Studio services.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using EnvDTE;

using EnvDTE80;

using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;

using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    internal abstract class BuildItemVM : ViewModelBase
    {
        #region Constructors

        public const string ConfigurationMix = "*";
        protected readonly BuildControlUnit m_unit;
        protected readonly BuildItemVM m_parent;
        protected readonly IBuildTool m_tool;

        protected string m_selectedConfiguration;
        private bool m_isExpanded;
        /// <summary>
        /// File write time taken at construction; IsUpToDate compares the file's current time with
        /// it.
        /// </summary>
        protected DateTime m_originalSourceTimestamp;
        private string m_warningMessage;
        /// <summary>
        /// Null means the sum over the children hasn't been computed yet or was invalidated.
        /// </summary>
        private int? m_buildWarningCount;
        private bool m_isSelected;
        private bool m_hasMixedConfigurations;

        /// <summary>
        /// Loads an image from the package's Resources folder through a pack URI; any failure gives
        /// null instead of an exception. Freezing makes the bitmap read-only, so it can be shared
        /// across threads.
        /// </summary>
        public static ImageSource LoadIcon(string iconName)
        {
            try
            {
                BitmapImage bmp = new BitmapImage(new Uri("pack://application:,,,/AlneNex;component/Resources/" + iconName));
                bmp.Freeze();
                return bmp;
            }
            catch
            {
                return null;
            }
        }

        protected BuildItemVM(BuildControlUnit unit, BuildItemVM parent, IBuildTool tool)
        {
            m_unit = unit;
            m_parent = parent;
            m_tool = tool;

            m_originalSourceTimestamp = File.GetLastWriteTimeUtc(unit.FileName);

            // A unit that failed to load shows its reason as a warning, and this node and every
            // ancestor are expanded. Children isn't assigned yet, but ExpandToRoot only walks
            // upward.
            if (unit.HasErrors)
            {
                WarningMessage = unit.ErrorReason;
                ExpandToRoot();
            }

            Children = new ObservableCollection<BuildItemVM>();
            DisplayName = unit.Name;
        }

        #endregion

        #region Configurations

        public List<string> Configurations { get; set; }

        /// <summary>
        /// Calculate recursively the configurations that all children with configurations under this item have in common.
        /// Eg. if all it's children has "Release" as configuration it will return a list with Release in it. 
        /// </summary>
        protected void CalculateAvailableConfigurations()
        {
	        try
	        {
		        // A leaf keeps the Configurations it was given; only inner nodes are recomputed.
		        if (Children == null || Children.Count == 0) return;

		        // Children are computed first, so each inner child already holds its own
		        // intersection when it is read below.
		        foreach (var child in Children)
		        {
			        child.CalculateAvailableConfigurations();
		        }

		        var allPossibleConfigurations = Children.Where(y => y.HasConfigurations)
			        .SelectMany(x => x.Configurations)
			        .Distinct();

		        var childrenWithConfigurations = Children.Where(y => y.HasConfigurations).ToList();

		        // Example: children offering {Debug, Release}, {Release} and nothing give the
		        // candidates Debug and Release, but only Release is in both children that have
		        // configurations, so the result is [Release]. If no child has configurations, the
		        // result is an empty list.
		        Configurations = (from cfg in allPossibleConfigurations
			        where childrenWithConfigurations.TrueForAll(child => child.HasConfiguration(cfg))
			        select cfg).ToList();
	        }
	        catch (Exception ex)
	        {
		        // On failure the error is only shown, and this node keeps its previous
		        // Configurations.
		        MessageBox.Show("Failed to calculate available configurations:" + Environment.NewLine + ex.Message);
	        }
        }

        /// <summary>
        /// Calculate the configuration recursively under this item.
        /// Get the config from children and set it to parents. If more than one configuration are encountered set parent to mix
        /// </summary>
        protected void CalculateSelectedConfiguration()
        {
            if (Children == null || Children.Count == 0)
                return;

            // Null counts as a value of its own. "Debug", "Debug" selects Debug. "Debug",
            // "Release" or "Debug", null gives a null selection and sets HasMixedConfigurations,
            // and so does any child that is itself mixed.
            var distinctChildren = Children.Select(x => x.SelectedConfiguration).Distinct().ToList();
            Debug.Assert(distinctChildren.Count > 0);

            HasMixedConfigurations = distinctChildren.Count > 1 || Children.Any(c => c.HasMixedConfigurations);
            if (HasMixedConfigurations)
            {
                m_selectedConfiguration = null;
            }
            else
            {
                m_selectedConfiguration = distinctChildren.FirstOrDefault();
            }

            OnPropertyChanged(() => SelectedConfiguration);
        }

        private bool HasConfiguration(string config)
        {
            if (!HasConfigurations)
                return false;

            return Configurations.Contains(config);
        }

        public bool HasConfigurations => Configurations != null && Configurations.Count > 0;

        public bool IsConfigurationVisible => Configurations != null && Configurations.Count > 0;

        public string SelectedConfiguration
        {
            get
            {
                return m_selectedConfiguration;
            }
            set
            {
                if (m_selectedConfiguration == value)
                   return;

                // The whole subtree gets the value first; then each ancestor, nearest first,
                // rebuilds its selection from its children and may become mixed.
                SetConfigurationRecursively(value);

                RecalculateParentsConfiguration();
            }
        }

        /// <summary>
        /// Children are set before this node recalculates, so CalculateSelectedConfiguration sees
        /// their new values. Every node in the subtree raises SelectedConfigurationChanged, leaves
        /// included.
        /// </summary>
        private void SetConfigurationRecursively(string newConfiguration)
        {
            m_selectedConfiguration = newConfiguration;

            foreach (var child in Children)
            {
                child.SetConfigurationRecursively(newConfiguration);
            }

            CalculateSelectedConfiguration();

            OnPropertyChanged(() => SelectedConfiguration);
            OnSelectedConfigurationChanged();
        }

        private void RecalculateParentsConfiguration()
        {
            for (var parent = Parent; parent != null; parent = parent.Parent)
            {
                parent.CalculateSelectedConfiguration();
            }
        }

        public bool HasMixedConfigurations
        {
            get { return m_hasMixedConfigurations; }
            private set
            {
                if (value.Equals(m_hasMixedConfigurations)) return;
                m_hasMixedConfigurations = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler SelectedConfigurationChanged;

        /// <summary>
        /// Removes this unit's entry, keyed by LocalPath, from the shared settings in memory only;
        /// nothing is written to the registry and SettingsChanged is not raised.
        /// </summary>
        protected void ClearSavedSelectedConfiguration()
        {
            if (AutoBuildSettings.Settings.ProjectsConfigurations.ContainsKey(m_unit.LocalPath))
            {
                AutoBuildSettings.Settings.ProjectsConfigurations.Remove(m_unit.LocalPath);
            }
        }

        #endregion

        #region Build status

        private BuildStatus m_buildStatus = BuildStatus.None;

        public BuildStatus BuildStatus
        {
            get
            {
                return m_buildStatus;
            }
            set
            {
                if (m_buildStatus == value)
                    return;

                m_buildStatus = value;
                // The parent recomputes from its children, and its own setter then updates its
                // parent, so a change climbs until a level's status stays the same.
                if (Parent != null)
                    Parent.UpdateBuildStatusFromChildren();

                OnPropertyChanged();
            }
        }

        public bool LoadedCorrectly => m_unit.LoadedCorrectly;

        public string Description { get; protected set; }

        /// <summary>
        /// True only if every file in the subtree still has the write time captured at
        /// construction; the check stops at the first changed file.
        /// </summary>
        public bool IsUpToDateRecursively()
        {
            if (!IsUpToDate())
                return false;

            return Children.All(child => child.IsUpToDateRecursively());
        }

        protected bool IsUpToDate()
        {
            return File.GetLastWriteTimeUtc(m_unit.FileName) == m_originalSourceTimestamp;
        }
        #endregion

        #region Search

        public string DisplayName { get; protected set; }

        private bool m_highlightFindings = false;
        public bool HighlightFindings
        {
            get
            {
                return m_highlightFindings;
            }
            set
            {
                if (m_highlightFindings != value)
                {
                    m_highlightFindings = value;
                    OnPropertyChanged();
                }
            }
        }

        public ObservableCollection<BuildItemVM> Children { get; }

        public int Index { get; internal set; }

        /// <summary>
        /// The pattern isn't anchored, so "Core*" becomes "Core.*" and also matches "MyCoreLib".
        /// Parents are visited first, so a non-matching parent collapsed here is opened again when
        /// a matching descendant calls ExpandToRoot. The root is never collapsed.
        /// </summary>
        public void DoSearch(string searchText)
        {
            var regex = new Regex(WildcardToRegex(searchText), RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
            foreach (var child in DepthFirst())
            {
                if (regex.IsMatch(child.DisplayName))
                {
                    child.HighlightFindings = true;
                    child.IsExpanded = true;
                    child.ExpandToRoot();
                }
                else
                {
                    child.HighlightFindings = false;

                    if (child.Parent != null)
                    {
                        child.IsExpanded = false;
                    }
                }
            }
        }

        /// <summary>
        /// Escapes every regex character, then turns the escaped * into .* and ? into ., so "a?b*"
        /// gives "a.b.*".
        /// </summary>
        public static string WildcardToRegex(string pattern)
        {
            return Regex.Escape(pattern).
             Replace("\\*", ".*").
             Replace("\\?", ".");
        }

        /// <summary>
        /// Unlike DoSearch, this collapses the root as well, because DepthFirst yields this node
        /// first.
        /// </summary>
        public void CollapseAll()
        {
            HighlightFindings = false;
            foreach (var child in DepthFirst())
            {
                child.IsExpanded = false;
                child.HighlightFindings = false;
            }
        }

        #endregion

        #region Treeview properties

        public bool IsSelected
        {
            get
            {
                return m_isSelected;
            }
            set
            {
                if (value.Equals(m_isSelected))
                    return;

                m_isSelected = value;
                OnPropertyChanged();
            }
        }

        public bool IsExpanded
        {
            get
            {
                return m_isExpanded;
            }
            set
            {
                if (value.Equals(m_isExpanded))
                    return;

                m_isExpanded = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Tree node info


        public virtual int BuildWarningCount
        {
            get
            {
                // The sum over the children is computed once and cached; a node without children
                // gets 0 unless a subclass overrides this.
                if (!m_buildWarningCount.HasValue)
                {
                    m_buildWarningCount = Children.Sum(child => child.BuildWarningCount);
                }

                return m_buildWarningCount.Value;
            }
        }

        /// <summary>
        /// Clears the cache here and on every ancestor, because each ancestor's sum includes this
        /// node; the Icon binding is refreshed too.
        /// </summary>
        protected internal void InvalidateBuildWarningCount()
        {
            m_buildWarningCount = null;
            if (Parent != null)
            {
                Parent.InvalidateBuildWarningCount();
            }

            OnPropertyChanged(() => BuildWarningCount);
            OnPropertyChanged(() => Icon);
        }

        public bool HasWarnings => !string.IsNullOrEmpty(WarningMessage);

        public string WarningMessage
        {
            get
            {
                return m_warningMessage;
            }
            protected set
            {
                if (value == m_warningMessage)
                    return;

                m_warningMessage = value;

                OnPropertyChanged();
                OnPropertyChanged(() => HasWarnings);
            }
        }

        #endregion

        #region UI bindings

        public bool HasSolutionFile => !string.IsNullOrEmpty(SolutionFile);

        public virtual ImageSource Icon => null;

        public string BuildAbcFile => m_unit.FileName;

        private void OpenBuildAbcFile()
        {
            DTE dte = m_tool.GetVsService<SDTE, DTE>();
            if (dte == null)
            {
                MessageBox.Show("Can't open file because the visual studio DTE automation object couldn't be found", "Failed to open file", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                dte.ItemOperations.OpenFile(m_unit.FileName, EnvDTE.Constants.vsViewKindPrimary);
            }
        }

        public virtual string SolutionFile => null;

        protected virtual bool PrepareSolution()
        {
            return true;
        }

        protected bool IsSolutionOpen()
        {
            DTE dte = m_tool.GetVsService<SDTE, DTE>();
            // A solution that isn't open, or has no path, counts as not open.
            if (string.IsNullOrWhiteSpace(dte.Solution?.FullName)) return false;

            // Both paths are made full and compared ignoring case, so relative and differently
            // cased paths to the same file are equal.
            string fullName = Path.GetFullPath(dte.Solution.FullName);
            string solutionFile = Path.GetFullPath(SolutionFile);

            return string.Equals(fullName, solutionFile, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The checks run in order: the subclass prepares the solution, the file must exist, and
        /// the solution service must be available. With skipIfAlreadyOpen, a matching open solution
        /// then ends the call.
        /// </summary>
        protected void OpenSolution(bool skipIfAlreadyOpen = false)
        {
            if (!PrepareSolution())
            {
                MessageBox.Show("Unable to prepare the solution.");
                return;
            }

            if (!File.Exists(SolutionFile))
            {
                MessageBox.Show("The solution file for this item couldn't be found:\n" + SolutionFile, "Failed to open solution", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            IVsSolution solution = m_tool.GetVsService<SVsSolution, IVsSolution>();
            if (solution == null) return;

            if (skipIfAlreadyOpen && IsSolutionOpen()) return;

            solution.OpenSolutionFile((uint)__VSSLNOPENOPTIONS.SLNOPENOPT_Silent, SolutionFile);
            DTE dte = m_tool.GetVsService<SDTE, DTE>();
            Debug.Assert(dte.Solution != null);

            // Picks a configuration named like SelectedConfiguration and prefers the Any CPU
            // platform: Release|x64 and Release|Any CPU give Release|Any CPU. If nothing matches,
            // for example with the null selection of a mixed node, the active configuration is
            // left unchanged.
            var configurations = dte.Solution.SolutionBuild.SolutionConfigurations.Cast<SolutionConfiguration2>().Where(cfg => cfg.Name == SelectedConfiguration).ToArray();
            var config = configurations.FirstOrDefault(cfg => cfg.PlatformName == "Any CPU");
            if (config == null)
            {
                config = configurations.FirstOrDefault();
            }

            if (config == null) return;
            config.Activate();
        }

        private void OpenInExplorer()
        {
            try
            {
                string path = Path.GetDirectoryName(BuildAbcFile);
                Debug.Assert(path != null);

                // Starting a directory path opens it in the shell's file browser.
                System.Diagnostics.Process.Start(path);
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format("Failed to launch windows explorer for the location [{0}]\n{1}", Path.GetDirectoryName(BuildAbcFile), ex.Message), "Failed to open location", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Takes the highest BuildStatus value among the children, so the enum order decides which
        /// status wins. Assigning it runs the setter, which carries the change further up.
        /// </summary>
        protected void UpdateBuildStatusFromChildren()
        {
            BuildStatus = Children.Max(c => c.BuildStatus);
        }
        #endregion

        #region ICommands

        public RelayCommand OpenBuildAbcFileCommand => new RelayCommand(OpenBuildAbcFile);
        public RelayCommand OpenSolutionCommand
        {
            get
            {
                // Each access creates a new command, which is enabled only when SolutionFile
                // returns a path.
                return new RelayCommand(() => OpenSolution(false), () => HasSolutionFile);
            }
        }

        public RelayCommand OpenInExplorerCommand => new RelayCommand(OpenInExplorer);

        /// <summary>
        /// Parsing ignores case, so "build" and "Build" give the same member. Text that doesn't
        /// parse gives 0, which leaves the build commands disabled.
        /// </summary>
        private ProcessCommands ParseProcessCommandString(string value)
        {
            if (Enum.TryParse(value, true, out ProcessCommands result))
                return result;
            return 0;
        }

        public RelayCommand<string> BuildCommand
        {
            get
            {
                // The parameter names a ProcessCommands member; the command is enabled only when
                // that name parses and the tool can begin a build.
                return new RelayCommand<string>(
                    s => m_tool.BeginBuild(this, ParseProcessCommandString(s)),
                    s => ParseProcessCommandString(s) != 0 && m_tool.CanBeginBuild);
            }
        }

        public RelayCommand<string> BuildToEndCommand
        {
            get
            {
                return new RelayCommand<string>(
                    s => m_tool.BeginBuildToEnd(this, ParseProcessCommandString(s)),
                    s => ParseProcessCommandString(s) != 0 && m_tool.CanBeginBuild);
            }
        }

        public RelayCommand CopyWarningStatsCommand => new RelayCommand(CopyWarningStatsToClipboard);
        public RelayCommand ShowBuildWarningsCommand => new RelayCommand(ShowBuildWarnings);

        /// <summary>
        /// Expand all nodes that has build warnings
        /// </summary>
        protected virtual void ShowBuildWarnings()
        {
            // Only expands nodes: ancestors of each ComponentVM with build warnings are opened,
            // and nothing is collapsed.
            foreach (BuildItemVM child in DepthFirst())
            {
                if (child is ComponentVM component && component.HasBuildWarnings)
                {
                    child.ExpandToRoot();
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Lazy pre-order walk that yields this node, then each child's subtree in Children order.
        /// </summary>
        public IEnumerable<BuildItemVM> DepthFirst()
        {
            yield return this;

            foreach (BuildItemVM child in Children)
            {
                foreach (BuildItemVM nestedChild in child.DepthFirst())
                {
                    yield return nestedChild;
                }
            }
        }

        /// <summary>
        /// Only leaves are reset, and only from Ok to None. Inner nodes follow through the
        /// BuildStatus setter, which recomputes each parent from its children.
        /// </summary>
        public void ClearCompletedFlagRecursively()
        {
            if (Children.Any())
            {

                foreach (var child in Children)
                {
                    child.ClearCompletedFlagRecursively();
                }
            }
            else
            {
                if (BuildStatus == BuildStatus.Ok)
                {
                    BuildStatus = BuildStatus.None;
                }
            }
        }
        #endregion

        #region Properties

        public BuildItemVM Parent => m_parent;

        #endregion

        /// <summary>
        /// By default returns the components of the descendants; this node itself is added only if
        /// a subclass overrides this.
        /// </summary>
        public virtual IEnumerable<ComponentVM> GetComponents()
        {
            return Children.SelectMany(c => c.GetComponents());
        }

        public virtual string TypeString => GetType().Name;

        public RelayCommand ReloadRootFileCommand
        {
            get
            {
                return new RelayCommand(() => m_tool.ReloadRootFile(), () => IsRoot);
            }
        }

        public RelayCommand<bool> CreateInstallerCommand
        {
            get
            {
                return new RelayCommand<bool>(b => m_tool.BeginCreateInstaller(b), b => m_tool.CanBeginBuild);
            }
        }

        /// <summary>
        /// True only when the unit is a RootFile whose CanBuildInstallationKit returns true.
        /// </summary>
        public bool EnableInstallerBuilder
        {
            get
            {
                RootFile root = m_unit as RootFile;
                return root?.CanBuildInstallationKit() == true;
            }
        }

        /// <summary>
        /// Exact type test, so a type derived from RootVM doesn't count as root.
        /// </summary>
        public bool IsRoot => GetType() == typeof(RootVM);

        /// <summary>
        /// Compares by reference. Passing this node returns its Parent, a direct child returns
        /// this, and otherwise each child's subtree is searched in turn. Null means the node isn't
        /// in this subtree.
        /// </summary>
        public virtual BuildItemVM FindParent(BuildItemVM child)
        {
            if (child == this)
                return Parent;

            if (Children.Any(c => c == child))
                return this;

            foreach (var c in Children)
            {
                var parent = c.FindParent(child);
                if (parent != null)
                    return parent;
            }

            return null;
        }

        public void ExpandToRoot()
        {
            for (var parent = this; parent != null; parent = parent.Parent)
            {
                parent.IsExpanded = true;
            }
        }

        public string GetAllWarningsAsCsvRecursively()
        {
            var writer = new StringWriter();
            bool first = true;
            // first is passed as true until a component's export returns true, and as false after
            // that.
            foreach (var item in DepthFirst().OfType<ComponentVM>())
            {
                if (item.ExportWarningStatsCsv(writer, first))
                {
                    first = false;
                }
            }

            return writer.ToString();
        }

        private void CopyWarningStatsToClipboard()
        {
            try
            {
                string stats = GetAllWarningsAsCsvRecursively();
                // An empty string means no component exported anything.
                if (stats.Length == 0)
                {
                    MessageBox.Show("There was no warning statistics available. Make sure you have statistics generation enabled and that you have (re)built the relevant components", "No stats available", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Both formats are placed in one data object so programs that only accept plain
                // text can paste too.
                var data = new DataObject();
                data.SetText(stats, TextDataFormat.CommaSeparatedValue);
                data.SetText(stats, TextDataFormat.Text);
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(data, true);
                MessageBox.Show("Warning stats successfully copied to clipboard");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to copy statistics: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        protected virtual void OnSelectedConfigurationChanged()
        {
            SelectedConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
