/*
 * Builds the top tree item for a root file. It has no parent and creates one subsystem item per
 * subsystem, and those items build their own children in turn. After loading, every item is
 * numbered, and a first configuration is picked when none is set.
 */
using System;
using System.IO;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    [System.Diagnostics.DebuggerDisplay("Root: {DisplayName}")]
    internal class RootVM : SolutionGeneratingBuildItemVM
    {
        public RootFile RootFile => (RootFile)m_unit;

        public RootVM(RootFile root, IBuildTool tool) : base(root, null, tool)
        {
            LoadChildren(root);
            CalculateAvailableConfigurations();
            DisplayName = Path.GetFileNameWithoutExtension(root.FileName);
            Description = root.Description;
            IsExpanded = true;

            ClearSavedSelectedConfiguration();
            CalculateSelectedConfiguration();
            UpdateLocationDisplayString();

            // A first configuration is chosen only when configurations exist, none is selected and
            // the children do not disagree; the choice is then saved.
            if (HasConfigurations && string.IsNullOrWhiteSpace(SelectedConfiguration) && !HasMixedConfigurations)
            {
                SelectedConfiguration = Configurations[0];
                tool.Package.SaveSettings();
            }
        }

        private void UpdateLocationDisplayString()
        {
            var path = m_unit.FileName;

            LocationDisplayString = Path.GetFileName(Path.GetDirectoryName(path));
            // The location is the name of the folder that holds the root file, and it is hidden
            // when that folder is named src in any letter case.
            ShowLocationDisplayString = !string.Equals(LocationDisplayString, "src", StringComparison.InvariantCultureIgnoreCase);
        }

        private void LoadChildren(RootFile root)
        {
            foreach (SubsystemFile subsystem in root.Subsystems)
            {
                Children.Add(new SubsystemVM(subsystem, this, m_tool));
            }

            // The root takes index 1, and each item from DepthFirst gets the next number (2, 3 and
            // so on) in that order.
            int i = Index = 1;
            foreach (var vm in DepthFirst()) vm.Index = ++i;
        }

        public bool IsFileAlreadyLoaded(string rootFile)
        {
            var existing = m_unit.FileName;
            // Both paths are made full first, so relative and absolute forms of the same file
            // match, and letter case is ignored as the file system does.
            if (string.Equals(Path.GetFullPath(rootFile), Path.GetFullPath(existing), StringComparison.OrdinalIgnoreCase))
            {
                return IsUpToDateRecursively();
            }

            return false;
        }

        public bool ShowLocationDisplayString { get; private set; }

        public string LocationDisplayString { get; private set; }
    }
}
