namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface ILogCollectorService
    {
        void CollectLogs(bool performRetry = false);
    }
}
