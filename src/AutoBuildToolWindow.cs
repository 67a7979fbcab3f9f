/*
 * Hosts the build tool window: it shows a ToolWindowView bound to a ToolWindowVM and turns toolbar
 * commands into build, install, cancel and navigate requests on that view model. The constructor
 * sets up the pane and the static Instance. Initialize creates and binds the view model.
 * OnToolWindowCreated then registers each command, and most have a BeforeQueryStatus handler that
 * enables it from the view model's state. The package's menu handlers call BuildCurrentSolution,
 * BuildCurrentComponent, NavigateToCurrentComponent and BuildToEnd on this pane. Components are
 * matched to Visual Studio projects by comparing their solution file paths, ignoring case, with a
 * project path whose extension is swapped for ".sln".
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// This class implements the tool window exposed by this package and hosts a user control.
    ///
    /// In Visual Studio tool windows are composed of a frame (implemented by the shell) and a pane, 
    /// usually implemented by the package implementer.
    ///
    /// This class derives from the ToolWindowPane class provided from the MPF in order to use its 
    /// implementation of the IVsWindowPane interface.
    /// </summary>
    [Guid(GuidList.guidToolWindowPersistanceString)]
    public class AutoBuildToolWindow : Microsoft.VisualStudio.Shell.ToolWindowPane
    {
        /// <summary>
        /// Set only in Initialize; every status handler treats null as "disabled".
        /// </summary>
        ToolWindowVM m_vm;
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed pane.
        /// </summary>
        internal static AutoBuildToolWindow Instance { get; private set; }

        /// <summary>
        /// Standard constructor for the tool window.
        /// </summary>
        public AutoBuildToolWindow() :
            base(null)
        {
            // Set the window title reading it from the resources.
            this.Caption = Resources.ToolWindowTitle;
            // Set the image that will appear on the tab of the window frame
            // when docked with an other window
            // The resource ID correspond to the one defined in the resx file
            // while the Index is the offset in the bitmap strip. Each image in
            // the strip being 16x16.
            this.BitmapResourceID = 301;
            this.BitmapIndex = 1;

            // The toolbar is looked up in the package's command set, and the shell places it at
            // the top of the frame.
            this.ToolBar = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.autobuildToolbar);
            this.ToolBarLocation = (int)Microsoft.VisualStudio.Shell.Interop.VSTWT_LOCATION.VSTWT_TOP;
            // Initialize, BuildCurrentComponent and NavigateToCurrentComponent all cast Content
            // back to ToolWindowView, so Content must stay of that type.
            this.Content = new ToolWindowView();
            Instance = this;
        }

        /// <summary>
        /// This method creates the command handlers for the package.
        /// </summary>
        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();

            // If the service is missing or is not an OleMenuCommandService, the `as` cast yields
            // null and no command of this window is registered.
            var mcs = GetService(typeof(IMenuCommandService)) as Microsoft.VisualStudio.Shell.OleMenuCommandService;
            if (mcs != null)
            {
                // This is a plain MenuCommand with no status handler, so it is always enabled; it
                // opens the package's single config window.
                var showConfigWindowCommandID = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.showConfigWindow);
                var showConfigWindowCommand = new MenuCommand(ShowConfigWindow, showConfigWindowCommandID);
                mcs.AddCommand(showConfigWindowCommand);

                var buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.buildSelected);
                var buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(BuildSelected, buildCommandId);
                // Build and install share one status handler, which needs an idle view model with
                // a selected item.
                buildCommand.BeforeQueryStatus += buildCommand_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);

                // The variables are reused, but each command was already handed to AddCommand, so
                // reassigning them does not affect earlier registrations.
                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.resumeBuild);
                buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(ResumeBuild, buildCommandId);
                buildCommand.BeforeQueryStatus += resumeBuildCommand_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.installSelected);
                buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(InstallSelected, buildCommandId);
                buildCommand.BeforeQueryStatus += buildCommand_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.cancelBuild);
                buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(CancelBuild, buildCommandId);
                buildCommand.BeforeQueryStatus += cancelCommand_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.buildCurrentSolution);
                buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(BuildCurrentSolution, buildCommandId);
                buildCommand.BeforeQueryStatus += buildCurrentSolution_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.buildCurrentComponent);
                buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(BuildCurrentComponent, buildCommandId);
                buildCommand.BeforeQueryStatus += buildCurrentComponent_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.selectCurrentComponent);
                buildCommand = new Microsoft.VisualStudio.Shell.OleMenuCommand(NavigateToCurrentComponent, buildCommandId);
                buildCommand.BeforeQueryStatus += navigateToCurrentComponent_BeforeQueryStatus;
                mcs.AddCommand(buildCommand);
            }
        }

		/// <summary>
		/// Collects every component from Root.GetComponents whose status is Waiting or Error,
		/// keeping that order, and builds and installs them. For example, components A (succeeded),
		/// B (Error) and C (Waiting) give the list [B, C].
		/// </summary>
		private void ResumeBuild(object sender, EventArgs e)
		{
			//build everything that didn't successfully build by last time
			var buildList = m_vm.Root.GetComponents().Where(c => c.BuildStatus == BuildStatus.Waiting || c.BuildStatus == BuildStatus.Error)
								.Cast<BuildItemVM>().ToList();
			m_vm.BeginBuild(buildList, ProcessCommands.Build | ProcessCommands.Install);
		}

		/// <summary>
		/// Resume is offered only while idle and when the root's own status is Waiting or Error.
		/// </summary>
		private void resumeBuildCommand_BeforeQueryStatus(object sender, EventArgs e)
		{
			var cmd = (Microsoft.VisualStudio.Shell.OleMenuCommand)sender;
			cmd.Enabled = m_vm != null && !m_vm.IsBuilding && m_vm.Root != null && (m_vm.Root.BuildStatus == BuildStatus.Waiting || m_vm.Root.BuildStatus == BuildStatus.Error);
		}

		protected override void Initialize()
        {
            try
            {
                // A failure is shown and the window still opens, so m_vm can stay null; the status
                // handlers check it, while several command handlers do not.
                m_vm = new ToolWindowVM(this, AutoBuildSettings.Settings);
                ((ToolWindowView)Content).DataContext = m_vm;
                // The DataContext is assigned before Initialize, so bindings already listen to any
                // property changes raised during it.
                m_vm.Initialize();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to initialize the tool window: " + ex.Message, "AutoBuild", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            // Runs even after a failure, so the pane finishes initializing.
            base.Initialize();
        }

        /// <summary>
        /// Exposes the protected GetService to other types.
        /// </summary>
        internal object GetVsService(Type service)
        {
            return GetService(service);
        }

        internal GarvotiaAutoBuildPackage GarvotiaPackage
        {
            // Package is the package that created this pane; the cast throws if that is not a
            // GarvotiaAutoBuildPackage.
            get { return (GarvotiaAutoBuildPackage)Package; }
        }

        private void buildCommand_BeforeQueryStatus(object sender, EventArgs e)
        {
            var cmd = (Microsoft.VisualStudio.Shell.OleMenuCommand)sender;
            cmd.Enabled = m_vm != null && !m_vm.IsBuilding && m_vm.SelectedItem != null;
        }

        private void cancelCommand_BeforeQueryStatus(object sender, EventArgs e)
        {
            var cmd = (Microsoft.VisualStudio.Shell.OleMenuCommand)sender;
            // Cancel is the one command that is enabled only while a build is running.
            cmd.Enabled = m_vm != null && m_vm.IsBuilding;
        }

        private void buildCurrentSolution_BeforeQueryStatus(object sender, EventArgs e)
        {
            var cmd = (Microsoft.VisualStudio.Shell.OleMenuCommand)sender;
            cmd.Enabled = GarvotiaPackage.HasSolutionLoaded && m_vm != null && !m_vm.IsBuilding;
        }

        private void buildCurrentComponent_BeforeQueryStatus(object sender, EventArgs e)
        {
            var cmd = (Microsoft.VisualStudio.Shell.OleMenuCommand)sender;
            cmd.Enabled = GarvotiaPackage.HasSolutionLoaded && m_vm != null && !m_vm.IsBuilding;
        }

        /// <summary>
        /// Enabled needs a loaded solution, a view model with a root and a DTE with a Solution. No
        /// active document is required, so GrabCurrentComponent may still find nothing and only log
        /// it.
        /// </summary>
        private void navigateToCurrentComponent_BeforeQueryStatus(object sender, EventArgs e)
        {
            var cmd = (Microsoft.VisualStudio.Shell.OleMenuCommand)sender;
            cmd.Enabled = false;
            if (!GarvotiaPackage.HasSolutionLoaded)
                return;
            if (m_vm == null)
                return;
            if (m_vm.Root == null)
                return;

            var dte = GarvotiaPackage.GetDTE();
            if (dte == null || dte.Solution == null)
                return;

            cmd.Enabled = true;
        }

        /// <summary>
        /// Follows the chain DTE, active document, project item, containing project. It returns the
        /// project's full path, or null at the first missing link, such as no open document or a
        /// document outside any project.
        /// </summary>
        private string GetProjectFileForCurrentItem()
        {
            var dte = GarvotiaPackage.GetDTE();
            if (dte == null)
                return null;
            var doc = dte.ActiveDocument;
            if (doc == null)
                return null;
            var item = doc.ProjectItem;
            if (item == null)
                return null;
            var proj = item.ContainingProject;
            if (proj == null)
                return null;

            return proj.FullName;
        }

        private void BuildCurrentSolution(object sender, EventArgs e)
        {
            // Acts on the Enabled state last set by the status handler, so a disabled command does
            // nothing.
            if (!((Microsoft.VisualStudio.Shell.OleMenuCommand)sender).Enabled)
                return;
            BuildCurrentSolution();
        }

        private void BuildCurrentComponent(object sender, EventArgs e)
        {
            if (!((Microsoft.VisualStudio.Shell.OleMenuCommand)sender).Enabled)
                return;
            BuildCurrentComponent();
        }

        private void NavigateToCurrentComponent(object sender, EventArgs e)
        {
            if (!((Microsoft.VisualStudio.Shell.OleMenuCommand)sender).Enabled)
                return;
            NavigateToCurrentComponent();
        }

        private void CancelBuild(object sender, EventArgs e)
        {
            m_vm.CancelBuild();
        }

        private void InstallSelected(object sender, EventArgs e)
        {
            // Passes only the Install flag, so the selected item is installed without being built.
            m_vm.BeginBuild(m_vm.SelectedItem, ProcessCommands.Install);
        }

        private void BuildSelected(object sender, EventArgs e)
        {
            m_vm.BeginBuild(m_vm.SelectedItem, ProcessCommands.Build | ProcessCommands.Install);
        }

        public void BuildToEnd()
        {
            // Passes the current selection unchecked, together with the same Build and Install
            // flags.
            m_vm.BeginBuildToEnd(m_vm.SelectedItem, ProcessCommands.Build | ProcessCommands.Install);
        }

        /// <summary>
        /// For each project, a sibling .sln with the project's base name is looked for. Every
        /// component whose SolutionFile matches it is queued, sorted by Index, and built and
        /// installed.
        /// </summary>
        internal void BuildCurrentSolution()
        {
            try
            {
                var dte = GarvotiaPackage.GetDTE();
                var toBuild = new List<BuildItemVM>();

                foreach (var proj in GetAllProjects(dte.Solution))
                {
                    var fileName = Path.ChangeExtension(proj.FullName, ".sln");
                    if (!File.Exists(fileName))
                    {
                        continue;
                    }

                    // Searches the whole tree depth-first and keeps only ComponentVM nodes.
                    foreach (var comp in m_vm.Root.DepthFirst().OfType<ComponentVM>())
                    {
                        if (!comp.HasSolutionFile)
                            continue;

                        if (string.Equals(comp.SolutionFile, fileName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            toBuild.Add(comp);
                        }
                    }
                }

                // An empty list is reported to the log and the status bar, and no build starts.
                if (toBuild.Count == 0)
                {
                    m_vm.Log.AppendLine(" *** Nothing to build (components not loaded) ***");
                    m_vm.Log.ShowStatusMessage("Nothing to build (components not loaded)");
                    return;
                }

                // Orders the build by component Index rather than by project enumeration order;
                // for example, indices [5, 2] become [2, 5].
                toBuild.Sort((left, right) => left.Index.CompareTo(right.Index));

                m_vm.BeginBuild(toBuild, ProcessCommands.Build | ProcessCommands.Install);
            }
            catch (Exception ex)
            {
                // Any exception raised while collecting or starting the build is shown here
                // instead of reaching the shell.
                MessageBox.Show("Exception while building: " + ex.Message, "Build Failed", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        internal void BuildCurrentComponent()
        {
            // Without a view model or a loaded tree it returns silently, with no log message.
            if (m_vm == null || m_vm.Root == null)
                return;

            var component = GrabCurrentComponent();

            if (component == null)
            {
                m_vm.Log.AppendLine(" *** Nothing to build (component not loaded) ***");
                m_vm.Log.ShowStatusMessage("Nothing to build (component not loaded)");
                return;
            }

            ((ToolWindowView)Content).ShowInTree(component);

            m_vm.BeginBuild(component, ProcessCommands.Build | ProcessCommands.Install);
        }

        internal void NavigateToCurrentComponent()
        {
            if (m_vm == null || m_vm.Root == null)
                return;

            var component = GrabCurrentComponent();

            if (component == null)
            {
                m_vm.Log.AppendLine(" *** Nothing to locate (component not loaded) ***");
                m_vm.Log.ShowStatusMessage("Nothing to locate (component not loaded)");
                return;
            }

            // Brings the tool window forward before selecting the component; ThrowOnFailure turns
            // a failing HRESULT into an exception.
            ErrorHandler.ThrowOnFailure(((Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame)Frame).Show());
            ((ToolWindowView)Content).ShowInTree(component);
        }

        /// <summary>
        /// Yields projects lazily and skips the miscellaneous-files project. A solution folder is
        /// expanded one level only: a child that is itself a solution folder is yielded as a
        /// Project, not searched.
        /// </summary>
        private IEnumerable<Project> GetAllProjects(Solution solution)
        {
            foreach (Project item in solution.Projects)
            {
                if (item.Kind == EnvDTE.Constants.vsProjectKindMisc)
                {
                    continue;
                }
                else if (item.Kind == ProjectKinds.vsProjectKindSolutionFolder)
                {
                    foreach (ProjectItem child in item.ProjectItems)
                    {
                        if (child.SubProject != null)
                            yield return child.SubProject;
                    }
                }
                else
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Prefers a component whose SolutionFile equals the open solution's path and otherwise
        /// uses one that matches the active project's .sln path. If several components match, the
        /// last one in depth-first order wins. With no active project, currentProj stays null and
        /// only the solution match can apply.
        /// </summary>
        private BuildItemVM GrabCurrentComponent()
        {
            var dte = GarvotiaPackage.GetDTE();
            string openedSolution = null;
            var currentProj = GetProjectFileForCurrentItem();
            currentProj = Path.ChangeExtension(currentProj, ".sln");
            if (dte.Solution != null)
                openedSolution = dte.Solution.FullName;

            BuildItemVM solutionMatch = null;
            BuildItemVM projectMatch = null;

            foreach (var comp in m_vm.Root.DepthFirst().OfType<ComponentVM>())
            {
                if (!comp.HasSolutionFile)
                    continue;

                if (string.Equals(comp.SolutionFile, openedSolution, StringComparison.CurrentCultureIgnoreCase))
                    solutionMatch = comp;

                if (string.Equals(comp.SolutionFile, currentProj, StringComparison.CurrentCultureIgnoreCase))
                    projectMatch = comp;
            }

            // For example, with C:\w\All.sln open and the active document in C:\w\Lib\Lib.csproj,
            // a component for All.sln is returned over one for C:\w\Lib\Lib.sln. The Lib component
            // is returned only if none matches All.sln.
            return solutionMatch ?? projectMatch;
        }

        private void ShowConfigWindow(object sender, EventArgs e)
        {
            // The package keeps one config window and reactivates it if it is already open.
            GarvotiaPackage.ShowConfigWindow();
        }
    }
}
