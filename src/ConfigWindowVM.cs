/*
 * Edits a clone of AutoBuildSettings for a configuration window, so changes do not reach the
 * settings passed in until they are applied. Each property forwards to the clone, returns early
 * when the value is unchanged, and otherwise raises PropertyChanged. A handler on this instance's
 * own PropertyChanged turns any such notification into the modified flag. ApplyCommand is enabled
 * by that flag and passes the clone and the registry root to the package's SaveSettings, which
 * assigns the flag through its out parameter.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
    using System;
    using System.Windows;
    using Library;
    using Microsoft.Win32;

    internal class ConfigWindowVM : ViewModelBase
    {
        private readonly RegistryKey m_registryRoot;
        private readonly AutoBuildSettings m_settings;
        private bool m_hasModifiedSettings;
        private readonly GarvotiaAutoBuildPackage m_garvotiaAutoBuildPackage;
        private string m_extensionVersion;

        public ConfigWindowVM(AutoBuildSettings settings, RegistryKey registryRoot, GarvotiaAutoBuildPackage autoBuildPackage)
        {
            this.m_registryRoot = registryRoot;
            // Because the window edits a clone, the caller's settings object is left untouched by
            // property changes.
            this.m_settings = settings.Clone();
            this.m_garvotiaAutoBuildPackage = autoBuildPackage;
            // Every notification sets the flag, including derived ones such as VerboseLevelText.
            // Only the out argument of SaveSettings ever assigns it again.
            this.PropertyChanged += (s, e) => this.m_hasModifiedSettings = true;
        }

        /// <summary>
        /// Builds a new command on each read; its CanExecute reads the modified flag at query time.
        /// </summary>
        public RelayCommand ApplyCommand => new RelayCommand(this.SaveSettings, () => this.HasModifiedSettings);

        public AutoBuildSettings Settings => this.m_settings;

        internal void SaveSettings()
        {
            // The out argument lets the package decide whether changes remain pending after the
            // save.
            this.m_garvotiaAutoBuildPackage.SaveSettings(this.m_settings, this.m_registryRoot, out this.m_hasModifiedSettings);
        }

        public bool HasModifiedSettings => this.m_hasModifiedSettings;

        public string ExtensionVersion
        {
            get
            {
                // The version is read at most once. A failure is cached as "<Unknown>" and is not
                // retried.
                if (this.m_extensionVersion == null)
                {
                    try
                    {
                        this.m_extensionVersion = VsixManifest.GetManifest().Version;
                    }
                    catch 
                    {
                        this.m_extensionVersion = "<Unknown>";
                    }
                }
                return this.m_extensionVersion;
            }
        } 

        public string RootFile
        {
            get
            {
                return this.m_settings.RootFile;
            }
            set
            {
                // Plain string equality, so a value differing only in case still counts as a
                // change and marks the settings modified.
                if (this.m_settings.RootFile == value) return;
                this.m_settings.RootFile = value;
                this.OnPropertyChanged("RootFile");
            }
        }

        public bool IncludeReleaseLibraries
        {
            get
            {
                return this.m_settings.IncludeReleaseLibraries;
            }
            set
            {
                if (this.m_settings.IncludeReleaseLibraries == value) return;
                this.m_settings.IncludeReleaseLibraries = value;
                this.OnPropertyChanged("IncludeReleaseLibraries");
            }
        }

        public bool IncludeDebugLibraries
        {
            get
            {
                return this.m_settings.IncludeDebugLibraries;
            }
            set
            {
                if (this.m_settings.IncludeDebugLibraries == value) return;
                this.m_settings.IncludeDebugLibraries = value;
                this.OnPropertyChanged("IncludeDebugLibraries");
            }
        }

        public bool StopOnError
        {
            get
            {
                return this.m_settings.StopOnError;
            }
            set
            {
                if (this.m_settings.StopOnError == value) return;
                this.m_settings.StopOnError = value;
                this.OnPropertyChanged("StopOnError");
            }
        }

        public bool StopOnOutOfOrderBuildDefinition
        {
            get
            {
                return this.m_settings.StopOnOutOfOrderBuildDefinition;
            }
            set
            {
                if (this.m_settings.StopOnOutOfOrderBuildDefinition == value) return;
                this.m_settings.StopOnOutOfOrderBuildDefinition = value;
                this.OnPropertyChanged("StopOnOutOfOrderBuildDefinition");
            }
        }

        public bool ForceRebuild
        {
            get
            {
                return this.m_settings.ForceRebuild;
            }
            set
            {
                if (this.m_settings.ForceRebuild == value) return;
                this.m_settings.ForceRebuild = value;
                this.OnPropertyChanged("ForceRebuild");
            }
        }

        public bool InstallAfterBuild
        {
            get
            {
                return this.m_settings.InstallAfterBuild;
            }
            set
            {
                if (this.m_settings.InstallAfterBuild == value) return;
                this.m_settings.InstallAfterBuild = value;
                this.OnPropertyChanged("InstallAfterBuild");
            }
        }

        public bool UpdateAssemblyVersion
        {
            get
            {
                return this.m_settings.UpdateAssemblyVersion;
            }
            set
            {
                if (this.m_settings.UpdateAssemblyVersion == value) return;
                this.m_settings.UpdateAssemblyVersion = value;
                this.OnPropertyChanged("UpdateAssemblyVersion");
            }
        }

        /// <summary>
        /// The view-model name differs from the settings member UseVisualStudioOutputLog, and the
        /// notification uses the view-model name that bindings see.
        /// </summary>
        public bool UseVisualStudioOutputWindow
        {
            get { return this.m_settings.UseVisualStudioOutputLog; }
            set
            {
                if (this.m_settings.UseVisualStudioOutputLog == value) return;
                this.m_settings.UseVisualStudioOutputLog = value;
                this.OnPropertyChanged("UseVisualStudioOutputWindow");
            }
        }

        public bool OpenOutputWindowAutomatically
        {
            get { return this.m_settings.OpenOutputWindowAutomatically; }
            set
            {
                if (this.m_settings.OpenOutputWindowAutomatically == value) return;
                this.m_settings.OpenOutputWindowAutomatically = value;
                this.OnPropertyChanged("OpenOutputWindowAutomatically");
            }
        }

        public bool OpenSolutionOnBuildFailed
        {
            get { return this.m_settings.OpenSolutionOnBuildFailed; }
            set
            {
                if (this.m_settings.OpenSolutionOnBuildFailed == value) return;
                this.m_settings.OpenSolutionOnBuildFailed = value;
                this.OnPropertyChanged("OpenSolutionOnBuildFailed");
            }
        }

        public bool ForceMoveLockedFiles
        {
            get
            {
                return this.m_settings.ForceMoveLockedFiles;
            }
            set
            {
                if (this.m_settings.ForceMoveLockedFiles == value) return;
                this.m_settings.ForceMoveLockedFiles = value;
                this.OnPropertyChanged("ForceMoveLockedFiles");
            }
        }

        public bool SaveFilesBeforeBuild
        {
            get { return m_settings.SaveFilesBeforeBuild; }
            set
            {
                if (this.m_settings.SaveFilesBeforeBuild == value) return;
                this.m_settings.SaveFilesBeforeBuild = value;
                this.OnPropertyChanged("SaveFilesBeforeBuild");
            }
        }

        public int VerboseLevel
        {
            get { return m_settings.VerboseLevel; }
            set
            {
                if(this.m_settings.VerboseLevel == value) return;
                this.m_settings.VerboseLevel = value;
                this.OnPropertyChanged("VerboseLevel");
                // VerboseLevelText is derived from this value, so it is notified as well, e.g.
                // setting 2 refreshes the text to "Normal".
                this.OnPropertyChanged(()=>this.VerboseLevelText);
            }
        }

        public string VerboseLevelText
        {
            get
            {
                switch (this.VerboseLevel)
                {
                    case 0: return "Quiet";
                    case 1: return "Low";
                    case 2: return "Normal";
                    case 3: return "Noisy";
                    // Any level outside 0 to 3 shows as empty text rather than raising an error.
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Stored only in the clone like the others, so the change takes effect once the settings
        /// are applied.
        /// </summary>
        public bool ParallelBuild
        {
            get { return this.m_settings.ParallelBuild; }
            set
            {
                if (this.m_settings.ParallelBuild == value) return;
                this.m_settings.ParallelBuild = value;
                this.OnPropertyChanged("ParallelBuild");
            }
        }

        public bool CollectWarningStats
        {
            get { return this.m_settings.CollectWarningStats; }
            set
            {
                if(this.m_settings.CollectWarningStats == value) return;
                this.m_settings.CollectWarningStats = value;
                this.OnPropertyChanged("CollectWarningStats");
            }
        }
    }
}
