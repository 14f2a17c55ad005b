using System;
using Sentry;

namespace Ixnevia.Troubleshooter.Services
{
    /// <summary>
    /// Crash reports through the Sentry SDK. No DSN is named here: the SDK reads SENTRY_DSN from
    /// the environment, and without one it stays disabled and Capture does nothing.
    /// </summary>
    public class SentryReporter
    {
        public static SentryReporter Instance { get; } = new SentryReporter();

        public void Init()
        {
            SentrySdk.Init(options => { });
        }

        public void Capture(Exception exception)
        {
            SentrySdk.CaptureException(exception);
        }
    }
}
