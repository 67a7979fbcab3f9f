using Garvotia.MelraVia.BuildControl;

namespace Garvotia.MelraVia.AutoBuildExtension
{
    internal class SolutionGeneratingBuildItemVM : BuildItemVM
    {
        protected SolutionGeneratingBuildUnit SolutionGeneratingBuildItem => (SolutionGeneratingBuildUnit)m_unit;

        public override string SolutionFile => SolutionGeneratingBuildItem.SolutionFile;

        public SolutionGeneratingBuildItemVM(BuildControlUnit unit, BuildItemVM parent, IBuildTool tool)
            : base(unit, parent, tool)
        {
        }

        /// <summary>
        /// Returns whether the solution is in place, written or already current. The log and the
        /// status bar are updated before and after, so a slow write shows as in progress.
        /// </summary>
        protected override bool PrepareSolution()
        {
            m_tool.ShowLog();
            m_tool.Log.Append("Updating solution... ");
            m_tool.Log.ShowStatusMessage("Updating solution");
            var dirty = SolutionGeneratingBuildItem.WriteSolutionFile(m_tool.TfsWorkspace, m_tool.GetBuildControlArguments(this), m_tool.BuildControlReporter);
            m_tool.Log.ShowStatusMessage("Solution updated");
            m_tool.Log.Append("Solution updated.");
            return dirty;
        }
    }
}
