/*
 * Wraps a subsystem as a tree item under the root, builds one module item per module, and counts
 * every instance in the static Count.
 */
using Garvotia.MelraVia.BuildControl;
using System.IO;
using System.Windows.Media;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    [System.Diagnostics.DebuggerDisplay("Subsystem: {DisplayName}")]
    internal class SubsystemVM : SolutionGeneratingBuildItemVM
    {
        private readonly string m_solutionFile;

        public static int Count = 0;

        /// <summary>
        /// Loaded once on first use and shared by all subsystem items.
        /// </summary>
        private static readonly System.Lazy<ImageSource> s_icon =
            new System.Lazy<ImageSource>(() => BuildItemVM.LoadIcon("icnFS.png"));

        public SubsystemVM(SubsystemFile subsystem, RootVM parent, IBuildTool tool)
            : base(subsystem, parent, tool)
        {
            Count++;
            Description = subsystem.Description;
            LoadChildren(subsystem);

            // The path takes the form base/local/local.sln, so a LocalPath of Core gives
            // Core/Core.sln under BasePath.
            m_solutionFile = Path.Combine(subsystem.BasePath, subsystem.LocalPath, subsystem.LocalPath + ".sln");

            ClearSavedSelectedConfiguration();
            CalculateSelectedConfiguration();
        }

        private void LoadChildren(SubsystemFile subsystem)
        {
            foreach (var module in subsystem.Modules)
            {
                Children.Add(new ModuleVM(module, this, m_tool));
            }
        }

        public override ImageSource Icon => s_icon.Value;

        public override string TypeString => "Subsystem";

        public override BuildItemVM FindParent(BuildItemVM child)
        {
            // Only components and modules are looked up below a subsystem; any other child gives
            // null before the base search runs.
            if (!(child is ComponentVM) && !(child is ModuleVM))
                return null;

            return base.FindParent(child);
        }
    }
}
