/*
 * Backs an IDE tool window that shows a build tree read from a root .abc file and runs builds of
 * the tree's components. LoadBuildTree reads the root file named in the settings into a single
 * RootVM, opens a TFS workspace, and points a file watcher at the root's folder so that edits to
 * .abc files trigger a reload on the UI thread. Build requests turn tree items into distinct
 * components and build them on background tasks, either in sequence or in dependency order with up
 * to one task per processor. IsBuilding and the cancellation source, which CancelBuild and
 * GetBuildControlArguments share, exist only for the length of a run. Log lines, progress and
 * errors from the build library come back through the reporter interfaces this class implements,
 * and a throttled search highlights matching nodes and restores the earlier expansion state when
 * it is cleared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Garvotia.MelraVia.BuildControl;
using Garvotia.MelraVia.BuildControl.Utils;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    using System.ComponentModel;
    using System.Windows.Forms;
    using Microsoft.VisualStudio.Shell;
    using Microsoft.VisualStudio.Shell.Interop;

    class ToolWindowVM : ViewModelBase, IBuildControlReporter, IBuildTool, IDisposable, IProgressReporter
    {
        readonly StringBuilder m_logText = new StringBuilder();
        private TfsWorkspace m_tfsWorkspace;
        private readonly AutoBuildToolWindow m_parent;
        readonly AutoBuildSettings m_settings;
        RootVM[] m_treeRoots;
        /// <summary>
        /// Display names of the nodes that were expanded when a search began, used to re-expand
        /// them once the search is cleared.
        /// </summary>
        private readonly List<string> m_treeState = new List<string>();
        /// <summary>
        /// Exists only while a build or installer run is in progress. It is created at the start of
        /// the run and disposed and nulled in its finally block, so CancelBuild does nothing
        /// between runs.
        /// </summary>
        CancellationTokenSource m_cancellation;
        private FileSystemWatcher m_rootFileWatcher;
        private readonly BuildProgressVM m_buildProgress = new BuildProgressVM();

        public ToolWindowVM()
            : this(null, AutoBuildSettings.Settings)
        {
        }

        public ToolWindowVM(AutoBuildToolWindow parent, AutoBuildSettings settings)
        {
            m_parent = parent;
            // The log is owned by this view model, and its text-changed event is forwarded as a
            // LogText property change so bindings refresh.
            Log = new Log(this);
            Log.LogTextChanged += (s, e) => OnPropertyChanged(() => LogText);

            m_settings = settings;
            // In the designer a fixed sample root file is loaded and any failure is written to the
            // design-time text instead of being thrown.
            if (IsInDesignMode)
            {
                UseBuiltinLog = true;
                m_settings.UseVisualStudioOutputLog = false;
                m_settings.RootFile = @"C:\DEV\PSE\PSESDK\SRC\PSERoot.abc";
                try
                {
                    LoadBuildTree();
                    m_logText.AppendFormat("FS: {0}, SM: {1}, Co: {2}\n", SubsystemVM.Count, ModuleVM.Count, ComponentVM.Count);
                }
                catch (Exception ex)
                {
                    m_logText.AppendLine("Failed to load root file: " + ex.Message + "\n" + ex.GetType());
                    if (ex.InnerException != null) m_logText.AppendLine("Inner exception: " + ex.InnerException.Message);
                }
            }
            else
            {
                // The watcher starts disabled because it has no path yet. LoadBuildTree sets its
                // path to the loaded root's base folder and only then enables it. It reacts to
                // last-write changes of any .abc file in that folder or its subfolders.
                m_rootFileWatcher = new FileSystemWatcher()
                {
                    NotifyFilter = NotifyFilters.LastWrite,
                    Filter = "*.abc",
                    IncludeSubdirectories = true,
                    EnableRaisingEvents = false
                };
                m_rootFileWatcher.Changed += OnRootFileChanged;
            }
        }

        /// <summary>
        /// Must be called after construction. It subscribes to settings changes, syncs the log
        /// choice and performs the first tree load.
        /// </summary>
        internal void Initialize()
        {
            m_settings.SettingsChanged += OnSettingsChanged;
            UseBuiltinLog = !m_settings.UseVisualStudioOutputLog;
            LoadBuildTree();
        }

        public TfsWorkspace TfsWorkspace { get { return m_tfsWorkspace; } }

        /// <summary>
        /// Loads or reloads the tree from the settings' root file. It does nothing while a build
        /// runs. When the file is missing, it empties the tree and stops watching. Without force,
        /// it skips the reload when the current root reports that file as already loaded. A read
        /// error is logged, but a RootVM is still built from whatever was read.
        /// </summary>
        private void LoadBuildTree(bool force = false)
        {
            if (m_settings == null || m_isBuilding) return;
            if (!File.Exists(m_settings.RootFile))
            {
                if (TreeRoots.Any())
                {
                    TreeRoots = new RootVM[0];
                }
                m_rootFileWatcher.EnableRaisingEvents = false;
                return;
            }
            if (!force)
            {
                var first = TreeRoots.FirstOrDefault();
                if (first != null)
                {
                    if (first.IsFileAlreadyLoaded(m_settings.RootFile))
                        return;
                }
            }
            Log.Clear();
            Log.AppendLine("Using root file {0}", m_settings.RootFile);
            // These static counters are reported after the tree is built, so they are zeroed
            // before each read to count only this load.
            ComponentVM.Count = SubsystemVM.Count = ModuleVM.Count = 0;
            var root = new RootFile();
            try
            {
                root.Read(Path.GetDirectoryName(m_settings.RootFile), Path.GetFileName(m_settings.RootFile), this);
            }
            catch (Exception ex)
            {
                Log.AppendLine("Error loading root file: {0}", ex.Message);
            }
            TreeRoots = new RootVM[] { new RootVM(root, this) };
            // The watcher follows the folder of the newly loaded root, so a changed root file path
            // moves the watch with it.
            m_rootFileWatcher.Path = root.BasePath;
            m_rootFileWatcher.EnableRaisingEvents = true;
            try
            {
                // TFS workspace failures are only logged. The tree stays usable without a
                // workspace.
                m_tfsWorkspace = new TfsWorkspace();
                if (!m_tfsWorkspace.Init(m_settings.RootFile))
                {
                    Log.AppendLine("Unable to load TFS workspace");
                }
            }
            catch (Exception ex)
            {
                Log.AppendLine("Exception when loading TFS workspace: " + ex.Message);
            }
            Log.AppendLine("Root file successfully loaded.");
            Log.AppendLine("Subsystems: {0}, Modules: {1}, Components: {2}", SubsystemVM.Count, ModuleVM.Count, ComponentVM.Count);
        }



        public void ReloadRootFile()
        {
            LoadBuildTree(force: true);
        }

        /// <summary>
        /// FileSystemWatcher raises events on a worker thread. The reload is posted asynchronously
        /// to the UI thread because it replaces bound tree objects.
        /// </summary>
        private void OnRootFileChanged(object sender, FileSystemEventArgs e)
        {
            if (!ThreadHelper.CheckAccess())
            {
                // Without force, a change to an already loaded root can be ignored, depending on
                // what IsFileAlreadyLoaded reports.
                ThreadHelper.Generic.BeginInvoke(() => LoadBuildTree(force: false));
                return;
            }
            LoadBuildTree(force: false);
        }


        public RootVM Root
        {
            get
            {
                if (m_treeRoots == null || m_treeRoots.Length < 1) return null;
                return m_treeRoots[0];
            }
        }

        public RootVM[] TreeRoots
        {
            get { return m_treeRoots ?? new RootVM[0]; }
            private set
            {
                // Arrays compare by reference here, so any newly built array counts as a change
                // and raises the notifications.
                if (Equals(value, m_treeRoots))
                    return;
                m_treeRoots = value;
                OnPropertyChanged("TreeRoots");
                OnPropertyChanged(() => Root);
                if (Root != null)
                {
                    // ShowInfoBar depends on the root's selected configuration, so the info bar is
                    // re-evaluated whenever that configuration changes.
                    Root.SelectedConfigurationChanged += (s, e) => OnPropertyChanged(() => ShowInfoBar);
                }
            }
        }

        public string LogText { get { return Log.LogText; } }
        public Log Log { get; private set; }

        void IBuildControlReporter.FailedToLoadFile(string fileName)
        {
            Log.AppendLine("Failed to load file {0}", fileName);
        }

        void IBuildControlReporter.Report(string format, params object[] args)
        {
            // A line end is added unless the text already ends in "\n". The call with no arguments
            // is made when args is empty.
            if (!format.EndsWith("\n")) format += "\r\n";
            if (args.Length == 0)
            {
                Log.Append(format);
            }
            else
            {
                Log.Append(format, args);
            }
        }

        void IBuildControlReporter.ReportError(string format, params object[] args)
        {
            if (!format.EndsWith("\n")) format += "\r\n";
            string s = format;
            // The text is formatted only when arguments were given. TrimEnd with an empty
            // character array removes trailing whitespace, including the line end just added,
            // because AppendLine supplies its own.
            if (args.Length > 0) s = string.Format(format, args);
            s = s.TrimEnd(new char[] { });
            Log.AppendLine("ERROR: {0}", s);
        }

        void IBuildControlReporter.ReportWarning(string format, params object[] args)
        {
            if (!format.EndsWith("\n")) format += "\r\n";
            string s = format;
            if (args.Length > 0) s = string.Format(format, args);
            s = s.TrimEnd(new char[] { });
            Log.AppendLine("WARNING: {0}", s);
        }

        /// <summary>
        /// Returns true only when some .abc file changed and the user chose to reload. The reload
        /// replaces every view model in the tree, so callers must look up their items again in the
        /// new tree.
        /// </summary>
        private bool AskShouldReloadRootFile()
        {
            Debug.Assert(Root != null, "Root file not loaded");
            if (!Root.IsUpToDateRecursively())
            {
                DialogResult rc = MessageBox.Show(
                    "One or more build.abc file has changed, it's recommended that you reload the root file. " +
                    Environment.NewLine + Environment.NewLine +
                    "Do you wish to reload the root file before building?",
                    "Reload build definitions?",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);
                if (rc == DialogResult.Yes)
                {
                    ReloadRootFile();
                    return true;
                }
            }
            return false;
        }

        public void BeginBuildToEnd(BuildItemVM item, ProcessCommands commands)
        {
            if (item == null) return;

            // Holding Ctrl clears the Build flag, so the remaining commands run without building.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                commands &= ~ProcessCommands.Build;
            }

            if (AskShouldReloadRootFile())
            {
                // Items from before the reload belong to the discarded tree, so the matching node
                // is found again by its build.abc file.
                var actual = Root.DepthFirst().FirstOrDefault(x => x.BuildAbcFile == item.BuildAbcFile);
                if (actual == null)
                {
                    MessageBox.Show(string.Format(
                        "The item you wanted to build ({0}) is no longer available.", item.DisplayName),
                        "Cannot Build", MessageBoxButtons.OK);
                    return;
                }
                item = actual;
            }

            // Building from the root covers the whole tree in one call.
            if (item == TreeRoots[0])
            {
                BeginBuild(item, commands);
                return;
            }
            // Collects the item, its later siblings, and then the later siblings of each ancestor
            // up to the root. For example, with root children A, B, C and B's children b1, b2, b3,
            // choosing b2 gives [b2, b3] and then [C], so [b2, b3, C] are built.
            var parent = TreeRoots[0].FindParent(item);
            var items = new List<BuildItemVM>();
            items.AddRange(parent.Children.SkipWhile(child => child != item));
            while (parent != TreeRoots[0])
            {
                item = parent;
                parent = TreeRoots[0].FindParent(item);
                items.AddRange(
                    parent.Children.SkipWhile(child => child != item)
                          .Skip(1)
                    );
            }
            BeginBuild(items, commands);
        }

        public bool CanBeginBuild { get { return !IsBuilding; } }

        public void BeginBuild(BuildItemVM item, ProcessCommands commands)
        {

            BeginBuild(new[] { item }, commands);
        }

        public void CancelBuild()
        {
            if (!IsBuilding || m_cancellation == null) return;
            m_cancellation.Cancel();
        }

        /// <summary>
        /// Fire-and-forget entry for UI commands. BeginBuildImpl handles its own failures and
        /// reports the result to the log.
        /// </summary>
        public async void BeginBuild(IList<BuildItemVM> items, ProcessCommands commands)
        {
            await BeginBuildImpl(items, commands);
        }

        /// <summary>
        /// Returns true only when every selected component built. It returns false at once if a
        /// build is already running, if items can no longer be found after a reload, if there is
        /// nothing to build, or after a cancellation or exception. logEndBuild lets a caller leave
        /// out the elapsed-time and result summary.
        /// </summary>
        async Task<bool> BeginBuildImpl(IList<BuildItemVM> items, ProcessCommands commands, bool logEndBuild = true)
        {

            if (IsBuilding)
            {
                return false;
            }

            if (AskShouldReloadRootFile())
            {
                // After a reload, items are matched by their build.abc file. The new list follows
                // depth-first tree order rather than the caller's order, and the build is refused
                // if the count differs.
                var qry = Root
                    .DepthFirst()
                    .Where(item => items.Any(x => x.BuildAbcFile == item.BuildAbcFile));
                var newItems = new List<BuildItemVM>(qry);
                if (newItems.Count != items.Count)
                {
                    MessageBox.Show(
                        "One or more of the items you wanted to build are no longer available",
                        "Cannot Build", MessageBoxButtons.OK);
                    return false;
                }
                items = newItems;
            }

            try
            {
                Log.Clear();

                if (m_settings.SaveFilesBeforeBuild)
                {
                    SaveSolutionFiles();
                }

                // IsBuilding is set inside the try block, so the finally block clears it on every
                // exit, including the early "nothing to build" return.
                IsBuilding = true;
                m_cancellation = new CancellationTokenSource();
                var startTime = DateTime.Now;
                var cancellationToken = m_cancellation.Token;

                // Each selected item expands to its components. Only those that loaded correctly
                // are kept, and Distinct ensures that a component reached through two selected
                // items is built once.
                var componentVMs = items
                    .SelectMany(i => i.GetComponents())
                    .Where(comp => comp.LoadedCorrectly)
                    .Distinct()
                    .ToList();

                if (componentVMs.Count == 0)
                {
                    MessageBox.Show(
                        "No buildable components were selected. There is nothing to do.",
                        "Nothing to build",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return false;
                }

                // Completion flags are cleared across the whole tree, and only the selected
                // components are then marked Waiting.
                foreach (var item in Root.Children)
                {
                    item.ClearCompletedFlagRecursively();
                }
                foreach (var item in componentVMs)
                {
                    item.BuildStatus = BuildStatus.Waiting;
                }

                LogBuildStart(commands, componentVMs);
                var totalComponents = componentVMs.Count;
                Log.ShowStatusMessage("AutoBuild: building {0} components...", totalComponents);

                VersionHelper.RefreshVersion();
                bool ok;
                // Parallel scheduling is used only when enabled and when there are at least two
                // components. A single component always takes the sequential path.
                if (m_settings.ParallelBuild && totalComponents > 1)
                {
                    // Passing the token to Task.Run only stops a task that has not started yet.
                    // Later cancellation is seen by component builds through the same token and
                    // surfaces as OperationCanceledException.
                    ok = await Task.Run(() => BuildParallel(componentVMs, commands), cancellationToken);
                }
                else
                {
                    ok = await Task.Run(() => Build(componentVMs, commands, cancellationToken), cancellationToken);
                    
                }
                BuildProgress.Finish(ok);

                if (logEndBuild)
                {
                    var elapsed = DateTime.Now - startTime;
                    LogBuildEnd(ok, elapsed);
                }
                return ok;
            }
            catch (OperationCanceledException)
            {
                BuildProgress.Finish(false);
                Log.AppendLine(" *** Build Cancelled ***");
                Log.ShowStatusMessage("Build Cancelled");
            }
            catch (Exception ex)
            {
                BuildProgress.Finish(false);
                Log.AppendLine("ERROR: Building stopped due to an exception:" + ex);
                Log.ShowStatusMessage("Build failed");
            }
            finally
            {
                // Disposing and clearing the source ends the run's cancellation scope, so later
                // CancelBuild calls and argument objects get no token.
                if (m_cancellation != null)
                {
                    m_cancellation.Dispose();
                    m_cancellation = null;
                }
                IsBuilding = false;
            }

            return false;
        }

        /// <summary>
        /// The parallel building version.
        /// 
        /// Note!: Since we don't know which components are modified, and so where a build will stop,
        /// We can't rely on build order to determine dependency built order.
        /// So for parallel building we analyze the dependencies first.
        /// </summary>
        private bool BuildParallel(IList<ComponentVM> componentVMs, ProcessCommands commands)
        {
            // The dependencies of all components are read and analysed before scheduling, because
            // the build order alone cannot show what each component needs. The build stops if the
            // analysis fails.
            var args = GetBuildControlArguments();
            Log.AppendLine("Analyzing dependencies...");
            Log.ShowStatusMessage("Analyzing dependencies...");
            var ok = Root.RootFile.ReadAndAnalyzeDependencies(this.TfsWorkspace, args, this, this);
            if (!ok) return false;

            var comps = componentVMs.Select(c => c.ComponentFile).ToList();
            DependencyGraphUtils.CalcPathLengths(comps);

            BuildProgress.Restart(commands.ToString(), componentVMs.Count);
            foreach (var com in componentVMs)
            {
                com.BuildStatus = BuildStatus.Waiting;
            }

            // Concurrency is capped at the processor count. For example, with 8 processors and 3
            // tasks running, up to 5 ready components start in the next pass.
            var maxParallel = Environment.ProcessorCount;
            var tasks = new List<Task<bool>>();

            while (true)
            {
                // A component is ready when it is Waiting and each dependency is either outside
                // the selected set or has status Ok. A component whose dependency failed never
                // becomes ready, so the loop ends once nothing is running or ready.
                var waiting = componentVMs
                    .Where(component => component.BuildStatus == BuildStatus.Waiting)
                    .Where(component => component.ComponentFile.Dependencies
                        .All(dep =>
                        {
                            var file = componentVMs.FirstOrDefault(c => c.ComponentFile == dep);
                            // allow nonbulding items as well here, because they will have status = Ok
                            return file == null || file.BuildStatus == BuildStatus.Ok;
                        }));

                // prio longest path first
                var toBuild = waiting
                    .OrderByDescending(component => component.ComponentFile.DependingOnThisMaxPathLength)
                    .Take(maxParallel - tasks.Count)
                    .ToList();

                // The loop ends only when nothing can start and nothing is running. Otherwise it
                // blocks below until one running task finishes.
                if (toBuild.Count == 0 && tasks.Count == 0)
                {
                    break; // Done
                }

                foreach (var component in toBuild)
                {
                    var componentToBuild = component;
                    componentToBuild.BuildStatus = BuildStatus.Building;
                    // The lambda reads the shared token source when the task runs, so a
                    // cancellation issued in this loop reaches every task started from it.
                    var task = Task.Run(() => componentToBuild.Build(commands, m_cancellation.Token));
                    tasks.Add(task);
                }

                // WaitAny blocks this worker thread until one task finishes. That task's result is
                // handled and it is removed, freeing a slot for the next pass.
                var finishedIndex = Task.WaitAny(tasks.ToArray());
                var finishedTask = tasks[finishedIndex];
                if (finishedTask.Exception != null)
                {
                    // A faulted component task ends the whole parallel build by rethrowing its
                    // first inner exception to BeginBuildImpl.
                    throw finishedTask.Exception.Flatten().InnerException;
                }
                var completedOk = finishedTask.Result;
                if (!completedOk)
                {
                    ok = false;
                    // When StopOnError is set, the shared token is cancelled so running component
                    // builds can stop, no further components start, and the running ones are
                    // waited for, so none outlives the token source or overlaps the next build.
                    // Their cancellation is expected here; any other fault is passed up. Otherwise a
                    // failure only clears ok and the loop continues.
                    if (m_settings.StopOnError)
                    {
                        m_cancellation.Cancel();
                        try
                        {
                            Task.WaitAll(tasks.ToArray());
                        }
                        catch (AggregateException e) when (e.Flatten().InnerExceptions.All(x => x is OperationCanceledException))
                        {
                        }
                        break;
                    }
                }
                tasks.RemoveAt(finishedIndex);
            }

            return ok;
        }

        /// <summary>
        /// Creates the installer, building and publishing the whole tree first when buildFirst is
        /// set, and stops if that build fails. BeginBuildImpl clears IsBuilding and its token
        /// source when it finishes, so this method sets up its own before calling
        /// BuildInstallationKit.
        /// </summary>
        public async void BeginCreateInstaller(bool buildFirst)
        {
            try
            {
                var startTime = DateTime.Now;
                Log.Clear();

                bool ok;
                if (buildFirst)
                {
                    var commands = ProcessCommands.Build | ProcessCommands.Publish;
                    ok = await BeginBuildImpl(new[] { Root }, commands);
                    if (!ok) return;
                }

                IsBuilding = true;
                // The source is created before the arguments are gathered so that the arguments
                // carry its token.
                m_cancellation = new CancellationTokenSource();

                var args = GetBuildControlArguments();

                Log.AppendLine("{0:HH':'mm':'ss} *** Creating installer ***", DateTime.Now);
                // The root's status shows installer progress and is set to Ok or Error on every
                // path that reaches a result.
                Root.BuildStatus = BuildStatus.Building;
                ok = await Task.Run(() => Root.RootFile.BuildInstallationKit(args, this, this));
                var elapsed = DateTime.Now - startTime;
                LogBuildEnd(ok, elapsed);
                BuildProgress.Finish(ok);
                Root.BuildStatus = ok ? BuildStatus.Ok : BuildStatus.Error;
            }
            catch (OperationCanceledException)
            {
                BuildProgress.Finish(false);
                Log.AppendLine(" *** Create Installer Cancelled ***");
                Log.ShowStatusMessage("Create Installer Cancelled");
                Root.BuildStatus = BuildStatus.Error;
            }
            catch (Exception ex)
            {
                Log.AppendLine("ERROR: Failed to create installer due to an exception: " + ex);
                Log.ShowStatusMessage("Create Installer Failed");
                BuildProgress.Finish(false);
                Root.BuildStatus = BuildStatus.Error;
            }

            finally
            {
                if (m_cancellation != null)
                {
                    m_cancellation.Dispose();
                    m_cancellation = null;
                }
                IsBuilding = false;
            }
        }

        private BuildItemVM GetCurrentItem()
        {
            // The selected node is used when there is one, otherwise the root.
            return SelectedItem ?? Root;
        }

        private bool IsInRelease()
        {
            var rootVM = Root;
            // The comparison with "Release" is case-sensitive, so only that exact configuration
            // name turns on the info bar.
            if (rootVM != null && rootVM.SelectedConfiguration == "Release")
            {
                return true;
            }
            return false;
        }

        protected void SaveSolutionFiles()
        {
            // GetVsService returns null when there is no parent window, as in the designer, and
            // saving is then skipped.
            IVsSolution sol = this.GetVsService<SVsSolution, IVsSolution>();
            if (sol == null) return;
            if (!sol.HasProjects()) return;
            // Zero flags, a null hierarchy and a zero document cookie ask Visual Studio to save
            // the whole solution. A nonzero HRESULT is only logged, and the build goes on with
            // whatever was saved.
            int rc = sol.SaveSolutionElement(0, null, 0);
            if (rc != 0)
            {
                // This code means the user dismissed the save prompt, which is reported
                // differently from other failures.
                if (rc == Microsoft.VisualStudio.VSConstants.OLE_E_PROMPTSAVECANCELLED)
                {
                    Log.AppendLine("User cancelled save prompt. There may be modified files not included in the build.");
                }
                else Log.AppendLine("Failed to save all unsaved files - Error Code: {0}", rc);
            }
        }

        public void ShowLog()
        {
            if (m_settings.OpenOutputWindowAutomatically)
            {
                // Make sure we are always showing the build log
                Package.ShowOutputWindow();
            }
        }

        private void LogBuildEnd(bool buildSucceeded, TimeSpan elapsed)
        {
            // The time is omitted when elapsed is zero or negative.
            if (elapsed > TimeSpan.Zero)
            {
                string timeStr;
                // For example, 75 seconds gives TotalMinutes 1.25 and "1m15s", and 1h05m03s gives
                // "65m3s" because hours fold into minutes. Exactly one minute or less prints
                // tenths of a second, such as "42.3s".
                if (elapsed.TotalMinutes > 1)
                {
                    timeStr = string.Format("{0}m{1}s", elapsed.Hours * 60 + elapsed.Minutes, elapsed.Seconds);
                }
                else
                {
                    timeStr = string.Format("{0:0.0}s", elapsed.TotalSeconds);
                }
                Log.AppendLine(" Elapsed time: {0}", timeStr);
            }
            if (buildSucceeded)
            {
                Log.AppendLine("{0:HH':'mm':'ss} *** All Done ***", DateTime.Now);
                Log.ShowStatusMessage("Build completed");
            }
            else
            {
                Log.AppendLine("{0:HH':'mm':'ss} *** Build Failed ***", DateTime.Now);
                Log.ShowStatusMessage("Build failed");
            }
        }

        private void LogBuildStart(ProcessCommands commands, IEnumerable<ComponentVM> componentVMs)
        {
            if (m_settings.OpenOutputWindowAutomatically)
            {
                // Make sure we are always showing the build log
                Package.ShowOutputWindow();
            }
            // Any component not set to "Release" counts as debug, so the label is "mixed" as soon
            // as both kinds are seen. "unknown" occurs only for an empty sequence, which
            // BeginBuildImpl never passes.
            var hasDebug = false;
            var hasRelease = false;
            foreach (var item in componentVMs)
            {
                if (item.SelectedConfiguration == "Release") hasRelease = true;
                else hasDebug = true;
                if (hasDebug & hasRelease)
                {
                    break;
                }
            }
            string configuration;
            if (hasDebug & hasRelease) configuration = "mixed";
            else if (hasDebug) configuration = "debug";
            else if (hasRelease) configuration = "release";
            else configuration = "unknown";
            Log.AppendLine("{0:HH':'mm':'ss} *** Starting {1} build ({2}) ***", DateTime.Now, configuration, commands);
        }

        /// <summary>
        /// Sequential build. ok accumulates failures, so with StopOnError off every component is
        /// still built and the result is false if any failed. With StopOnError on, the build
        /// returns at the first failure.
        /// </summary>
        private bool Build(IEnumerable<ComponentVM> items, ProcessCommands commands, CancellationToken cancellationToken)
        {
            // Count() enumerates items once before the build loop to size the progress bar.
            BuildProgress.Restart(commands.ToString(), items.Count());
            bool ok = true;
            foreach (var item in items)
            {
                ok &= item.Build(commands, cancellationToken);
                if (m_settings.StopOnError && !ok) return false;
            }
            return ok;
        }

        private bool m_isBuilding = false;
        public bool IsBuilding
        {
            get { return m_isBuilding; }
            set
            {
                if (value.Equals(m_isBuilding)) return;
                m_isBuilding = value;
                OnPropertyChanged("IsBuilding");
            }
        }

        /// <summary>
        /// Computed on demand. Its change notifications come from settings changes and the root's
        /// configuration event.
        /// </summary>
        public bool ShowInfoBar { get { return IsInRelease(); } }

        public BuildItemVM SelectedItem { get; set; }

        private bool m_isSearching;
        public bool IsSearching
        {
            get
            {
                return m_isSearching;
            }

            set
            {
                if (value == m_isSearching)
                    return;
                m_isSearching = value;
                OnPropertyChanged("IsSearching");
            }
        }

        public RelayCommand CancelSearchCommand { get { return new RelayCommand(CancelSearch); } }

        private string m_searchString;
        public string SearchString
        {
            get { return m_searchString; }
            // Each change restarts the search timer instead of searching at once.
            set
            {
                if (value == m_searchString) return;
                m_searchString = value;
                StartThrottledSearch();
                OnPropertyChanged("SearchString");
            }
        }

        private DispatcherTimer m_searchThrottleTimer;

        /// <summary>
        /// Debounces searching. The timer is created on the current dispatcher the first time, and
        /// each call restarts it. For example, typing "ab" with 100 ms between keys runs one search
        /// 250 ms after the last key, because DoSearch stops the timer when it fires.
        /// </summary>
        void StartThrottledSearch()
        {
            if (m_searchThrottleTimer == null)
            {
                m_searchThrottleTimer = new DispatcherTimer(
                    TimeSpan.FromMilliseconds(250),
                    DispatcherPriority.Background,
                    (s, ev) => DoSearch(SearchString),
                    Dispatcher.CurrentDispatcher);
            }
            m_searchThrottleTimer.Stop();
            m_searchThrottleTimer.Start();
        }

        void CancelSearch()
        {
            m_searchThrottleTimer?.Stop();
            // Kill the search box directly.
            // This avoids the search typing backspace-throttling.
            m_searchString = "";
            OnPropertyChanged("SearchString");
            DoSearch(null);
        }

        /// <summary>
        /// An empty or whitespace query collapses the tree and restores the expansion state saved
        /// before the search. A single character leaves the current view unchanged. The state is
        /// saved only on the first query of a search, so later queries do not overwrite it with
        /// search-expanded nodes.
        /// </summary>
        public void DoSearch(string searchText)
        {
            // ensure one dose
            m_searchThrottleTimer?.Stop();
            if (Root == null) return;
            if (string.IsNullOrWhiteSpace(searchText))
            {
                Root.CollapseAll();
                if (IsSearching)
                {
                    RestoreState();
                    IsSearching = false;
                }
                return;
            }
            if (searchText.Length < 2) return;
            if (!IsSearching) SaveCurrentState();
            IsSearching = true;
            Root.DoSearch(searchText);
        }

        /// <summary>
        /// Matching is by display name, so every node that shares a saved name is expanded again.
        /// Other nodes stay as CollapseAll left them.
        /// </summary>
        private void RestoreState()
        {
            if (m_treeState == null || m_treeState.Count == 0) return;
            foreach (var item in Root.DepthFirst())
            {
                if (m_treeState.Contains(item.DisplayName))
                {
                    item.IsExpanded = true;
                }
            }
        }

        private void SaveCurrentState()
        {
            m_treeState.Clear();
            m_treeState.AddRange(
                Root.DepthFirst().Where(x => x.IsExpanded).Select(x => x.DisplayName).ToList()
                );
        }

        public IBuildControlReporter BuildControlReporter { get { return this; } }

        public AutoBuildSettings Settings { get { return m_settings; } }

        private bool m_useBuiltinLog;

        public bool UseBuiltinLog
        {
            get { return m_useBuiltinLog; }
            set
            {
                if (value.Equals(m_useBuiltinLog)) return;
                m_useBuiltinLog = value;
                OnPropertyChanged("UseBuiltinLog");
            }
        }

        /// <summary>
        /// Reloads the tree without force, so the reload happens only when the root does not report
        /// the configured file as already loaded. It then refreshes values that depend on settings.
        /// </summary>
        private void OnSettingsChanged(object sender, EventArgs e)
        {
            LoadBuildTree();
            OnPropertyChanged(() => ShowInfoBar);
            UseBuiltinLog = !m_settings.UseVisualStudioOutputLog;
        }

        /// <summary>
        /// Called once for each finished component. It advances the progress count and records
        /// failures by display name.
        /// </summary>
        public void ReportBuildDone(ComponentVM comp, bool ok)
        {
            var bp = BuildProgress;
            if (bp == null) return;
            bp.NumBuilt++;
            if (!ok)
            {
                bp.ReportError(comp.DisplayName);
            }
        }


        public BuildControlArguments GetBuildControlArguments()
        {
            // VerboseLevel maps onto two flags. For example, level 2 sets IsVerbose but not
            // IsVeryVerbose, and level 3 sets both. Target defaults to "Debug", and the overload
            // taking an item replaces it with that item's configuration.
            var result = new BuildControlArguments
            {
                AbortOnError = m_settings.StopOnError,
                IsVerbose = m_settings.VerboseLevel > 1,
                IsVeryVerbose = m_settings.VerboseLevel > 2,
                ForceRebuild = m_settings.ForceRebuild,
                ForceMoveLockedFiles = m_settings.ForceMoveLockedFiles,
                AllowOutOfOrderBuildDependencies = !m_settings.StopOnOutOfOrderBuildDefinition,
                Target = "Debug",
                CollectWarningStats = m_settings.CollectWarningStats
            };
            result.ToolsVersion = GetVisualStudioVersion();
            // A cancellation token is attached only while a run's source exists.
            if (m_cancellation != null)
            {
                result.CancellationToken = m_cancellation.Token;
            }
            return result;
        }

        private int GetVisualStudioVersion()
        {
            var dte = Package.GetDTE();
            var version = dte.Version;
            int iVersion;
            // DTE.Version reads like "17.0"; its major part is the tools version.
            if (int.TryParse(version.Split('.')[0], out iVersion))
            {
                return iVersion;
            }
            // If the major part does not parse as a whole number, 14 is used as the tools version.
            return 14;
        }

        public BuildControlArguments GetBuildControlArguments(BuildItemVM buildItem)
        {
            var result = GetBuildControlArguments();
            // A null item keeps the "Debug" default.
            if (buildItem != null) result.Target = buildItem.SelectedConfiguration;
            return result;
        }

        public GarvotiaAutoBuildPackage Package
        {
            get { return m_parent.GarvotiaPackage; }
        }

        public BuildProgressVM BuildProgress
        {
            get { return m_buildProgress; }
        }

        public void HandleDoubleClick()
        {
            // Only component nodes react to a double click, by opening their solution. Other nodes
            // are ignored.
            var component = SelectedItem as ComponentVM;
            if (component != null)
            {
                component.OpenSolutionCommand.Execute();
            }
        }

        public void SelectFirstSearchResult()
        {
            // Selects the first highlighted node in depth-first order, if a root is loaded.
            var firstResult = Root?.DepthFirst().FirstOrDefault(item => item.HighlightFindings);
            if (firstResult != null)
            {
                firstResult.IsSelected = true;
            }
        }

        public TInterface GetVsService<TService, TInterface>() where TInterface : class
        {
            if (m_parent != null)
            {
                return m_parent.GetVsService(typeof(TService)) as TInterface;
            }
            return null;
        }

        /// <summary>
        /// The handler is detached before disposal and the field is nulled, so a second Dispose
        /// does nothing.
        /// </summary>
        public void Dispose()
        {
            if (m_rootFileWatcher != null)
            {
                m_rootFileWatcher.Changed -= OnRootFileChanged;
                m_rootFileWatcher.Dispose();
                m_rootFileWatcher = null;
            }
        }

        /// <summary>
        /// The build library may call these methods from background tasks. Updates are marshalled
        /// synchronously to the UI thread with Invoke, so the caller waits until the progress view
        /// model has changed.
        /// </summary>
        void IProgressReporter.Reset(string workName, int totalCount)
        {
            Action action = () => BuildProgress.Restart(workName, totalCount);
            if (!ThreadHelper.CheckAccess())
                ThreadHelper.Generic.Invoke(action);
            else
                action();
        }

        void IProgressReporter.SetProgress(int progress)
        {
            Action action = () =>
            {
                // Sets an absolute count rather than incrementing, unlike ReportBuildDone.
                BuildProgress.NumBuilt = progress;
            };
            if (!ThreadHelper.CheckAccess())
                ThreadHelper.Generic.Invoke(action);
            else action();
        }

        void IProgressReporter.AddError(string error)
        {
            Action action = () => BuildProgress.ReportError(error);
            if (!ThreadHelper.CheckAccess())
                ThreadHelper.Generic.Invoke(action);
            else
                action();
        }
    }
}
