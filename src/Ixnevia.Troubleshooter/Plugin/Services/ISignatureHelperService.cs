using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Plugin.Services
{
    public interface ISignatureHelperService
    {
        Task<bool> IsSigned(string filePath);

        Task<string> GetCertHashString(string filePath);

        Task<string> GetSerialNumberString(string filePath);

        Task<bool> IsCertInstalled(string thumbprint, StoreName storeName);

        Task<bool> SetRootCertificate(string filePath);
    }
}
