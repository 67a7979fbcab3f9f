using System.Threading;

namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Options for one build run, read by each step where it applies.
    /// </summary>
    public class BuildControlArguments
    {
        /// <summary>After a failed step, the remaining steps of the component are skipped.</summary>
        public bool AbortOnError { get; set; }
        /// <summary>Every line of the tools' output is reported, and MSBuild logs normal detail.</summary>
        public bool IsVerbose { get; set; }
        /// <summary>MSBuild logs detailed output.</summary>
        public bool IsVeryVerbose { get; set; }
        /// <summary>MSBuild runs the Rebuild target instead of Build.</summary>
        public bool ForceRebuild { get; set; }
        /// <summary>A target file that can't be overwritten is moved aside before the copy.</summary>
        public bool ForceMoveLockedFiles { get; set; }
        /// <summary>A dependency declared after its dependent is a warning instead of an error.</summary>
        public bool AllowOutOfOrderBuildDependencies { get; set; }
        /// <summary>A build keeps its warnings and errors in the component's WarningStatistics.</summary>
        public bool CollectWarningStats { get; set; }
        /// <summary>The configuration of work that is not tied to one component, such as the installer.</summary>
        public string Target { get; set; }
        /// <summary>The major version of Visual Studio; MSBuild gets it as VisualStudioVersion.</summary>
        public int ToolsVersion { get; set; }
        public CancellationToken CancellationToken { get; set; }
    }
}
