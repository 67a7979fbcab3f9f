/*
 * View model for a build progress indicator. A caller starts a run with Restart, advances
 * NumBuilt, reports failures through ReportError and ends the run with Finish. The derived
 * properties (Progress, HasError, IsVisible, CurrentWorkString, FailedComponents) hold no state of
 * their own, so every method and setter raises change notifications for each derived value it
 * affects. Background is transparent while running, turns tomato on a reported failure, and
 * becomes green or crimson on Finish. Detach moves the view into a floating topmost window bound
 * to this same instance, and IsDocked disables the command until that window closes.
 */
namespace Garvotia.MelraVia.AutoBuildExtension
{
    using Microsoft.VisualStudio.Shell;
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Windows;
    using System.Windows.Forms;
    using System.Windows.Input;
    using System.Windows.Media;

    internal class BuildProgressVM : ViewModelBase
    {
        /// <summary>
        /// Names of failed components in the order they were reported. Duplicates are kept, and
        /// only Restart clears the list.
        /// </summary>
        private readonly List<string> m_failedComponents = new List<string>();

        private bool m_isBuilding;
        private int m_numBuilt;
        private string m_errorMessage;
        private System.Windows.Media.Brush m_background = System.Windows.Media.Brushes.Transparent;
        private string m_workName;
        /// <summary>
        /// Starts true so that DetachCommand is enabled until a floating window is open.
        /// </summary>
        private bool m_isDocked = true;

        /// <summary>
        /// Resets the counters and the failure list for a run of totalComponents items. Clearing
        /// the list and assigning m_workName raise nothing by themselves, so the derived properties
        /// are notified explicitly at the end.
        /// </summary>
        public void Restart(string workName, int totalComponents)
        {
            this.Total = totalComponents;
            this.NumBuilt = 0;
            this.IsBuilding = true;
            this.Background = System.Windows.Media.Brushes.Transparent;
            this.ErrorMessage = null;
            this.m_failedComponents.Clear();
            this.m_workName = workName;
            this.OnPropertyChanged(() => this.FailedComponents);
            this.OnPropertyChanged(() => this.HasError);
            this.OnPropertyChanged(() => this.IsVisible);
            this.OnPropertyChanged(() => this.CurrentWorkString);
        }

        /// <summary>
        /// After IsBuilding goes false, IsVisible stays true only if failures were reported. The
        /// colour depends only on ok and replaces any Tomato that ReportError set.
        /// </summary>
        public void Finish(bool ok)
        {
            this.IsBuilding = false;
            if (ok)
            {
                this.Background = System.Windows.Media.Brushes.MediumSeaGreen;
            }
            else
            {
                this.Background = System.Windows.Media.Brushes.Crimson;
            }

            this.OnPropertyChanged(()=>this.CurrentWorkString);
            this.OnPropertyChanged(() => this.IsVisible);
        }

        /// <summary>
        /// Fraction of work done, e.g. 3 built of 12 gives 0.25. A zero Total returns 0 instead of
        /// the NaN that 0.0/0 would produce.
        /// </summary>
        public double Progress => this.Total == 0 ? 0 : (double)this.NumBuilt / this.Total;

        public int NumBuilt
        {
            get { return this.m_numBuilt; }
            set
            {
                // The equality guard means that setting the same count again raises no
                // notifications.
                if (value == this.m_numBuilt) return;
                this.m_numBuilt = value;
                this.OnPropertyChanged("NumBuilt");
                this.OnPropertyChanged(() => this.Progress);
                this.OnPropertyChanged(() => this.CurrentWorkString);
            }
        }

        /// <summary>
        /// Assigned only by Restart.
        /// </summary>
        public int Total { get; private set; }

        /// <summary>
        /// Each call appends a name, so two calls set ErrorMessage to "2 failed ". The call also
        /// turns the background tomato while the build is still running.
        /// </summary>
        public void ReportError(string component)
        {
            this.m_failedComponents.Add(component);
            this.OnPropertyChanged(() => this.FailedComponents);
            this.OnPropertyChanged(() => this.HasError);
            this.ErrorMessage = $"{this.m_failedComponents.Count} failed ";
            this.Background = System.Windows.Media.Brushes.Tomato;
        }

        public string FailedComponents
        {
            get
            {
                // Returns an empty string, not a bare header, when there are no failures.
                if (this.m_failedComponents.Count == 0) return "";

                var b = new StringBuilder("Failed:\n");
                for (int i = 0; i < this.m_failedComponents.Count; i++)
                {
                    var component = this.m_failedComponents[i];
                    b.Append(" ● ");
                    b.Append(component);
                    // Puts a line break only between entries, so two failures give "Failed:"
                    // followed by " ● A" and " ● B" on separate lines, with no trailing break.
                    if (i < this.m_failedComponents.Count - 1)
                    {
                        b.AppendLine();
                    }
                }

                return b.ToString();
            }
        }

        public bool HasError => this.m_failedComponents.Count > 0;

        public bool IsBuilding
        {
            get { return this.m_isBuilding; }
            set
            {
                if (value.Equals(this.m_isBuilding)) return;
                this.m_isBuilding = value;
                this.OnPropertyChanged("IsBuilding");
                this.OnPropertyChanged(()=>this.IsVisible);
            }
        }

        /// <summary>
        /// Shown during a run and after a run that had failures; hidden after a clean run.
        /// </summary>
        public bool IsVisible => this.IsBuilding || this.HasError;

        public string ErrorMessage
        {
            get { return this.m_errorMessage; }
            set
            {
                if (value == this.m_errorMessage) return;
                this.m_errorMessage = value;
                this.OnPropertyChanged("ErrorMessage");
            }
        }

        public System.Windows.Media.Brush Background
        {
            get { return this.m_background; }
            set
            {
                if (Equals(value, this.m_background)) return;
                this.m_background = value;
                this.OnPropertyChanged("Background");
            }
        }

        /// <summary>
        /// Builds a new command on each read. Its CanExecute reads IsDocked, so the command is
        /// disabled while a floating window exists.
        /// </summary>
        public ICommand DetachCommand => new RelayCommand(this.Detach, () => this.IsDocked);

        public bool IsDocked
        {
            get { return this.m_isDocked; }
            set
            {
                if (value.Equals(this.m_isDocked)) return;
                this.m_isDocked = value;
                this.OnPropertyChanged("IsDocked");
                // Asks WPF to re-evaluate CanExecute, so the detach command's state follows
                // IsDocked at once.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        public string CurrentWorkString
        {
            get
            {
                // NumBuilt+1 names the item in progress, e.g. NumBuilt 2 with Total 5 shows "3 of
                // 5".
                if (this.IsBuilding) return $"{this.m_workName}: {this.NumBuilt+1} of {this.Total}";
                // Succeeded count is NumBuilt minus failures, e.g. 5 built with 2 failed shows "3
                // succeeded".
                if (this.HasError) return $"{this.m_workName}: completed with errors ({this.NumBuilt - this.m_failedComponents.Count} succeeded)";
                return $"{this.m_workName}: successfully completed";
            }
        }

        private void Detach()
        {
            // Guards against opening a second floating window.
            if (!this.IsDocked) return;

            var w = new Window()
            {
                DataContext = this,
                Content = new BuildProgressView() { Width = 300 },
                WindowStyle = WindowStyle.ToolWindow,
                Topmost = true,
                SizeToContent = SizeToContent.WidthAndHeight
            };

            // Closing the floating window restores the docked state, which re-enables the detach
            // command.
            w.Closed += (s, e) =>
            {
                this.IsDocked = true;
                CommandManager.InvalidateRequerySuggested();
            };
            // Set before Show so the command is already disabled when the window appears.
            this.IsDocked = false;

            w.Show();
        }
    }
}
