namespace Garvotia.MelraVia.BuildControl
{
    /// <summary>
    /// Receives what BuildControl has to say while it reads build files and processes units.
    /// </summary>
    public interface IBuildControlReporter
    {
        void FailedToLoadFile(string fileName);
        void Report(string format, params object[] args);
        void ReportError(string format, params object[] args);
        void ReportWarning(string format, params object[] args);
    }
}
