using System;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.Win32;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    /// <summary>
    /// This is the class that implements the package exposed by this assembly.
    ///
    /// The minimum requirement for a class to be considered a valid package for Visual Studio
    /// is to implement the IVsPackage interface and register itself with the shell.
    /// This package uses the helper classes defined inside the Managed Package Framework (MPF)
    /// to do it: it derives from the Package class that provides the implementation of the 
    /// IVsPackage interface and uses the registration attributes defined in the framework to
    /// register itself and its components with the shell.
    /// </summary>
    // This attribute tells the PkgDef creation utility (CreatePkgDef.exe) that this class is
    // a package.
    [PackageRegistrationAttribute(UseManagedResourcesOnly = true)]
    // This attribute is used to register the informations needed to show the this package
    // in the Help/About dialog of Visual Studio.
    [InstalledProductRegistration("#110", "#112", "1.7.0.2", IconResourceID = 400)] 
    // This attribute is needed to let the shell know that this package exposes some menus.
    [ProvideMenuResource("Menus.ctmenu", 1)]
    // This attribute registers a tool window exposed by this package.
    [ProvideToolWindow(typeof(AutoBuildToolWindow))]
    [Guid(GuidList.guidGarvotiaAutoBuildPkgString)]
    // When a project is open, the shell will read set of registry keys to determine whether
    // the VSPackage should be loaded,so the shell will automatically load the
    // VSPackage based on the presence of a project.
    [ProvideAutoLoad(UIContextGuids80.SolutionExists)]
    public sealed class GarvotiaAutoBuildPackage : Package
    {
        #region Package Members
        private EnvDTE.DTE m_dte;

        private ConfigWindow m_configWindow;
        /// <summary>Instance of the package.</summary>
        internal static GarvotiaAutoBuildPackage Instance { get; private set; }


        /// <summary>
        /// Default constructor of the package.
        /// Inside this method you can place any initialization code that does not require 
        /// any Visual Studio service because at this point the package object is created but 
        /// not sited yet inside Visual Studio environment. The place to do all the other 
        /// initialization is the Initialize method.
        /// </summary>
        public GarvotiaAutoBuildPackage()
        {
            // The shell creates the package once, so this static gives other code access without a
            // service lookup.
            Instance = this; // VS Extension instance is singleton - created once when this node is sited.

        }
        /// <summary>
        /// Shows the tool window.
        /// </summary>
        public void ShowToolWindow()
        {
            // Get the instance number 0 of this tool window. This window is single instance so this instance
            // is actually the only one.
            // The last flag is set to true so that if the tool window does not exists it will be created.
            ToolWindowPane window = GetOrCreateMainWindow();
            IVsWindowFrame windowFrame = (IVsWindowFrame)window.Frame;
            ErrorHandler.ThrowOnFailure(windowFrame.Show());
        }

        /// <summary>
        /// The last argument true makes FindToolWindow create instance 0 if it does not exist yet,
        /// so command handlers work before the window is ever opened.
        /// </summary>
        private AutoBuildToolWindow GetOrCreateMainWindow()
        {
            ToolWindowPane window = this.FindToolWindow(typeof(AutoBuildToolWindow), 0, true);
            if ((null == window) || (null == window.Frame))
            {
                throw new NotSupportedException(Resources.CanNotCreateWindow);
            }
            return (AutoBuildToolWindow)window;
        }

        internal object GetVsService(Type serviceType)
        {
            return GetService(serviceType);
        }

        internal void ShowConfigWindow()
        {
            if(m_configWindow == null)
            {
                m_configWindow = new ConfigWindow();
                // The view model receives the live settings and the user registry root, so it can
                // save to the same place Initialize loads from.
                var vm = new ConfigWindowVM(AutoBuildSettings.Settings, UserRegistryRoot, this);
                m_configWindow.DataContext = vm;

                // cache and reset on close
                EventHandler handler = null;
                // The handler removes itself and clears the cache so the next call opens a new
                // window and the closed one is released.
                handler = (s, e) =>
                {
                    m_configWindow.Closed -= handler;
                    m_configWindow = null;
                };
                m_configWindow.Closed += handler;
                m_configWindow.Show(); 
            }
            // Runs on the cached path too, so a second request brings the open window to the front
            // instead of making a duplicate.
            m_configWindow.Activate();
        }

        internal void SaveSettings(AutoBuildSettings settings, RegistryKey registryRoot, out bool hasModifiedSettings)
        {
            // The in-memory settings take the copy before the registry write, so they stay changed
            // even when the save fails.
            AutoBuildSettings.Settings.LoadFromCopy(settings);

            try
            {
                using (RegistryKey key = registryRoot.CreateSubKey("GarvotiaAutoBuild"))
                {
                    AutoBuildSettings.Settings.SaveToRegistry(key);
                }
                hasModifiedSettings = false;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to save settings to registry: " + ex.Message, "Save failed", MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // true means the changes were not saved and are still pending.
                hasModifiedSettings = true;
            }
        }

        internal bool SaveSettings()
        {
            bool hasModified;
            SaveSettings(AutoBuildSettings.Settings, UserRegistryRoot, out hasModified);

            return hasModified;
        }

        #endregion

        #region IVsPackage Members
        /////////////////////////////////////////////////////////////////////////////
        // Overridden Package Implementation

        /// <summary>
        /// Initialization of the package; this method is called right after the package is sited, so this is the place
        /// where you can put all the initialization code that rely on services provided by VisualStudio.
        /// </summary>
        protected override void Initialize()
        {
            Debug.WriteLine(string.Format(CultureInfo.CurrentCulture,  "Entering Initialize() of: {0}", this.ToString()));
            base.Initialize();

            OleMenuCommandService mcs;

            // CreateSubKey opens the key or creates it, so the first run loads from an empty key.
            using (RegistryKey key = UserRegistryRoot.CreateSubKey("GarvotiaAutoBuild"))
            {
                AutoBuildSettings.Settings.LoadFromRegistry(key);
            }

            // Add our command handlers for menu (commands must exist in the .vsct file)
            mcs = GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (null != mcs)
            {
                // Create the command for the tool window
                var toolwndCommandID = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.ShowToolWindow);
                var menuToolWin = new MenuCommand(ShowToolWindow_MenuItemSelected, toolwndCommandID);
                mcs.AddCommand(menuToolWin);

                var showConfigWindowCommandID = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.showConfigWindow);
                var showConfigWindowCommand = new MenuCommand(ShowConfigWindow_MenuItemSelected, showConfigWindowCommandID);
                mcs.AddCommand(showConfigWindowCommand);

				var buildToEndCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.buildToEnd);
				var buildToEndCommand = new MenuCommand(BuildToEnd_MenuItemSelected, buildToEndCommandId);
				mcs.AddCommand(buildToEndCommand);

				var buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.buildCurrentSolution);
                var buildCommand = new OleMenuCommand(BuildCurrentSolution_MenuItemSelected, buildCommandId);
                // These package commands check only for an open solution; the tool window's own
                // handlers of the same IDs also check for a running build.
                buildCommand.BeforeQueryStatus += (s, e) => ((OleMenuCommand)s).Enabled = HasSolutionLoaded;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.buildActiveComponent);
                buildCommand = new OleMenuCommand(BuildActiveComponent_MenuItemSelected, buildCommandId);
                buildCommand.BeforeQueryStatus += (s, e) => ((OleMenuCommand)s).Enabled = HasSolutionLoaded;
                mcs.AddCommand(buildCommand);

                buildCommandId = new CommandID(GuidList.guidGarvotiaAutoBuildCmdSet, PkgCmdIDList.navigateTo);
                buildCommand = new OleMenuCommand(SelectActiveComponent_MenuItemSelected, buildCommandId);
                buildCommand.BeforeQueryStatus += (s, e) => ((OleMenuCommand)s).Enabled = HasSolutionLoaded;
                mcs.AddCommand(buildCommand);
            }
        }

        public bool HasSolutionLoaded
        {
            get
            {
                // Throws NullReferenceException if the DTE service is not available.
                var solution = GetDTE().Solution;
                return solution != null && solution.IsOpen;
            }
        }

        public void RequeryCommandStatus()
        {
            var shell = GetService(typeof(SVsUIShell)) as IVsUIShell;
            // Zero asks the shell to refresh command status at once, not on idle.
            shell?.UpdateCommandUI(0);
        }
        #endregion


        public DTE GetDTE()
        {
            // Cached after the first successful lookup; a null result is looked up again on the
            // next call.
            if (m_dte == null)
                m_dte = GetService(typeof(SDTE)) as DTE;
            return m_dte;
        }
        /////////////////////////////////////////////////////////////////////////////
        // Command Handlers

        /// <summary>
        /// This function is the callback used to execute a command when the a menu item is clicked.
        /// See the Initialize method to see how the menu item is associated to this function using
        /// the OleMenuCommandService service and the MenuCommand class.
        /// </summary>
        private void ShowToolWindow_MenuItemSelected(object sender, EventArgs e)
        {
            ShowToolWindow();
        }

        private void ShowConfigWindow_MenuItemSelected(object sender, EventArgs e)
        {
            ShowConfigWindow();
        }

        private void BuildCurrentSolution_MenuItemSelected(object sender, EventArgs e)
        {
            GetOrCreateMainWindow().BuildCurrentSolution();
        }

        private void BuildActiveComponent_MenuItemSelected(object sender, EventArgs e)
        {
            GetOrCreateMainWindow().BuildCurrentComponent();
        }

        private void SelectActiveComponent_MenuItemSelected(object sender, EventArgs e)
        {
            GetOrCreateMainWindow().NavigateToCurrentComponent();
        }

		private void BuildToEnd_MenuItemSelected(object sender, EventArgs e)
		{
			GetOrCreateMainWindow().BuildToEnd();
		}

		public void ShowOutputWindow()
        {
            EnvDTE.DTE dte = GetDTE();
            if (dte == null)
                return;

            // Activates the Output window first so the pane switch below is visible.
            EnvDTE.Window window = dte.Windows.Item(EnvDTE.Constants.vsWindowKindOutput);
            window.Activate();

            IVsOutputWindowPane pane = GetOutputPane(GuidList.guidOutputPane, "Garvotia AutoBuild");
            if (pane != null)
            {
                pane.Activate();
            }
        }

        public void ShowOutputWindowPane()
        {
        }

        public bool IsVisualStudioLoaded
        {
            get
            {
                var dte = GetDTE();
                if (dte == null)
                    return false;
                try
                {
                    if (dte.MainWindow == null)
                        return false;
                }
                catch (System.NullReferenceException)
                {
                    // Access the dte.MainWindow member throws an exception...
                    return false;
                }
                return true;
            }
        }
    }
}
