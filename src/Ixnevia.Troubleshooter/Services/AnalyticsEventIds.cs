namespace Ixnevia.Troubleshooter.Services
{
    using Ixnevia.Troubleshooter.Services.Analytics;

    /// <summary>
    /// The tracking kinds that the app sends, as the int that SendAnalytics takes.
    /// </summary>
    public static class AnalyticsEventIds
    {
        public const int TOOL_OPEN = (int)TrackingKinds.Start;
        public const int MACHINE_CONFIG_PATCHED = (int)TrackingKinds.MachineConfigPatched;
        public const int ERROR_INTERNAL = (int)TrackingKinds.Exception;
        public const int RETEST_CLICKED = (int)TrackingKinds.RetestClicked;
        public const int FINALIZED_TEST = (int)TrackingKinds.FinishResult;
    }
}
