using System.IO;
using System.Reflection;

namespace Ixnevia.Troubleshooter.Services.EmbeddedResources
{
    public interface IEmbeddedResourcesService
    {
        Stream GetEmbeddedResourceStream(Assembly assembly, string resourceSuffixName);
    }
}
