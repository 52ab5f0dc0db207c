namespace Evvinor.Interface.MainUI
{
    /// <summary>
    /// A sync job handed to a provider: the progress task it reports to and the job's parameter.
    /// </summary>
    public interface ISyncJob
    {
        ITaskProvider provider { get; set; }
        object Parameter { get; set; }
    }
}
