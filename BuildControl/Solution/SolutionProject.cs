namespace Garvotia.MelraVia.BuildControl.Solution
{
    /// <summary>
    /// One Project entry of a solution file.
    /// </summary>
    public class SolutionProject
    {
        public string TypeGuid { get; set; }
        public string Name { get; set; }
        /// <summary>The path as the solution file gives it, relative to the solution's folder.</summary>
        public string RelativePath { get; set; }
        public string FullPath { get; set; }
        public string ProjectGuid { get; set; }
    }
}
