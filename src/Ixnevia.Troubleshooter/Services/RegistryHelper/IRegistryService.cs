using System.Threading.Tasks;
using Microsoft.Win32;

namespace Ixnevia.Troubleshooter.Services.RegistryHelper
{
    public interface IRegistryService
    {
        Task<bool> CurrentUserDeleteKey(string key);

        Task<bool> CurrentUserDeleteSubTree(string key);

        Task<bool> CurrentUserDeleteValue(string keyName, string value);

        Task<RegistryKey> CurrentUserOpenKey(string key);

        Task<RegistryKey> CurrentUserOpenKeyWritable(string key);

        Task<bool> LocalMachineDeleteKey(string key);

        Task<bool> LocalMachineDeleteSubTree(string key);

        Task<bool> LocalMachineDeleteValue(string keyName, string value);

        Task<RegistryKey> LocalMachineOpenKey(string key, bool writable = false);

        Task<RegistryKey> LocalMachineOpenKeyWritable(string key);
    }
}
