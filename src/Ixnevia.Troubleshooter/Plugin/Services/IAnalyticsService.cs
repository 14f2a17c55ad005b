namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface IAnalyticsService
    {
        void SendAnalytics(int kind, string extra, bool isAsync = true);
    }
}
