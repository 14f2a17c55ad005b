/*
 * Ranks message severity from Debug (0) to Error; Default has the same value as Info (1).
 */
namespace Ixnevia.Troubleshooter.App
{
    public enum MessageSeverity
    {
        Default = Info,
        Debug = 0,
        Info,
        Warning,
        Error,
    }
}
