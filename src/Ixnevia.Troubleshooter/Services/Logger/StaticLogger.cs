/*
 * Static class that holds only a private log-name prefix constant, which nothing in the class
 * reads.
 */
using Ixnevia.Troubleshooter.Plugin.Services;

namespace Ixnevia.Troubleshooter.Services.Logger {
    public static class StaticLogger
    {
        private const string kNameOfLogPrefix = "ow-troubleshooter";
    }
}
