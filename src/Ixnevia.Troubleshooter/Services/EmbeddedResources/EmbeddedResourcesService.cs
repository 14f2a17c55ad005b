/*
 * Opens a manifest resource stream from an assembly by matching the end of the resource names,
 * ignoring case.
 */
using System.IO;
using System.Reflection;

namespace Ixnevia.Troubleshooter.Services.EmbeddedResources
{
    public class EmbeddedResourcesService : IEmbeddedResourcesService
    {
        public Stream GetEmbeddedResourceStream(Assembly assembly, string resourceSuffixName)
        {
            resourceSuffixName = resourceSuffixName.ToLower();
            // The first name in manifest order wins, e.g. the suffix logo.png matches
            // App.Assets.Logo.png.
            var resourceName = System.Array.Find(assembly.GetManifestResourceNames(), name => name.ToLower().EndsWith(resourceSuffixName));
            return assembly.GetManifestResourceStream(resourceName);
        }
    }
}
