namespace Garvotia.MelraVia.BuildControl.Utils
{
    /// <summary>
    /// Receives the progress of a long piece of work, such as analysing dependencies.
    /// </summary>
    public interface IProgressReporter
    {
        void Reset(string workName, int totalCount);
        void SetProgress(int progress);
        void AddError(string error);
    }
}
