/*
 * Numeric codes for tracking events, suited to the int kind that SendAnalytics writes into its
 * JSON. The explicit values keep each number fixed regardless of member order.
 */
namespace Ixnevia.Troubleshooter.Services.Analytics
{
    public enum TrackingKinds
    {
        Test = 400017,
        Fix = 400018,
        Start = 400019,
        Exception = 400020,
        MachineConfigPatched = 400021,
        CloseSurvey = 400026,
        RetestClicked = 400030,
        FinishResult = 400031,
        BrokenAssembly = 400032,
        BrokenIntegrity = 400034,
        MissingFile = 400035,
        MissingAssemblyPatched = 400036,
        SetupDownloadFailed = 400049,
        installedBelowMinimum = 400050,
        MissingAssembly = 400052,
    }
}
