/*
 * Wraps a module as a tree item whose children are component items built from the module's
 * components, and counts every instance in the static Count.
 */
using System.Linq;
using System.Windows.Media;
using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    [System.Diagnostics.DebuggerDisplay("Module: {DisplayName}")]
    internal class ModuleVM : SolutionGeneratingBuildItemVM
    {
        /// <summary>
        /// Loaded on first use and shared by all module items.
        /// </summary>
        private static readonly System.Lazy<ImageSource> s_icon = new System.Lazy<ImageSource>(() => BuildItemVM.LoadIcon("icnSM.png"));

        public static int Count = 0;

        public ModuleVM(ModuleFile module, SubsystemVM parent, IBuildTool tool)
            : base(module, parent, tool)
        {
            Count++;
            Description = module.Description;
            LoadChildren(module);

            // Configuration selection is worked out only after the children exist.
            ClearSavedSelectedConfiguration();
            CalculateSelectedConfiguration();
        }

        private void LoadChildren(ModuleFile module)
        {
            foreach (var component in module.Components)
            {
                Children.Add(new ComponentVM(component, this, m_tool));
            }
        }

        public override ImageSource Icon => s_icon.Value;

        public override string TypeString => "Module";

        public override BuildItemVM FindParent(BuildItemVM child)
        {
            if (!(child is ComponentVM)) return null;

            // Only a component that is a direct child gets this module as its parent; anything
            // else gives null.
            return Children.Any(c => c == child) ? this : null;
        }
    }
}
