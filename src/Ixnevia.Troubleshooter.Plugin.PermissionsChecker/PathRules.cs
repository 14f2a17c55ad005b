/*
 * Pairs a folder path with the access rule recorded for it, so that rule can later be removed from
 * that folder.
 */
using System.Security.AccessControl;

namespace Ixnevia.Troubleshooter.Plugin.PermissionsChecker
{
    public class PathRules
    {
        public string path;
        public FileSystemAccessRule fsar;
        public PathRules(string path, FileSystemAccessRule fsar)
        {
            this.path = path;
            this.fsar = fsar;
        }

    }
}
