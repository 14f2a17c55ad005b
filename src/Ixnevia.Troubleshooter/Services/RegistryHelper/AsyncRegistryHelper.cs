/*
 * Wraps Windows registry operations on HKEY_CURRENT_USER and HKEY_LOCAL_MACHINE in Task.Run so
 * that callers can await them. Every method catches all exceptions and reports the failure only
 * through its result: false for deletions and null for opened keys. The caller cannot tell why an
 * operation failed, only that it failed.
 */
using Microsoft.Win32;
using System.Threading.Tasks;

namespace Ixnevia.Troubleshooter.Services.RegistryHelper {
  internal class AsyncRegistryHelper : IRegistryService {

    /// <summary>
    /// DeleteSubKey throws when the key still has subkeys, and this method then returns false; use
    /// CurrentUserDeleteSubTree to remove a key together with its children.
    /// </summary>
    public Task<bool> CurrentUserDeleteKey(string key) {
      return Task.Run(() => {
        try {
          Registry.CurrentUser.DeleteSubKey(key);
          return true;
        }
        catch {
          return false;
        }
      });
    }

    public Task<bool> CurrentUserDeleteSubTree(string key) {
      return Task.Run(() => {
        try {
          Registry.CurrentUser.DeleteSubKeyTree(key);
          return true;
        }
        catch {
          return false;
        }
      });
    }

    /// <summary>
    /// OpenSubKey returns null for a missing key, so DeleteValue then throws and the result is
    /// false; a missing value also throws and gives false. The key is opened writable because
    /// deleting a value needs write access.
    /// </summary>
    public Task<bool> CurrentUserDeleteValue(
        string keyName, string value) {
      return Task.Run(() => {
        try {
          using var subKey = Registry.CurrentUser
            .OpenSubKey(keyName, true);
          subKey.DeleteValue(value);
          return true;
        }
        catch {
          return false;
        }
      });
    }

    /// <summary>
    /// Null means either that the key is missing or that opening it failed. A non-null key belongs
    /// to the caller, who must dispose it.
    /// </summary>
    public Task<RegistryKey> CurrentUserOpenKey(string key) {
      return Task.Run(() => {
        try {
          return Registry.CurrentUser.OpenSubKey(key);
        }
        catch {
          return null;
        }
      });
    }

    /// <summary>
    /// Same as CurrentUserOpenKey but opened with write access; the caller disposes the returned
    /// key.
    /// </summary>
    public Task<RegistryKey> CurrentUserOpenKeyWritable(string key) {
      return Task.Run(() => {
        try {
          return Registry.CurrentUser.OpenSubKey(key, true);
        }
        catch {
          return null;
        }
      });
    }


    /// <summary>
    /// Local-machine counterpart of CurrentUserDeleteKey with the same rule: a key that has subkeys
    /// gives false.
    /// </summary>
    public Task<bool> LocalMachineDeleteKey(string key) {
      return Task.Run(() => {
        try {
          Registry.LocalMachine.DeleteSubKey(key);
          return true;
        }
        catch {
          return false;
        }
      });
    }

    public Task<bool> LocalMachineDeleteSubTree(string key) {
      return Task.Run(() => {
        try {
          Registry.LocalMachine.DeleteSubKeyTree(key);
          return true;
        }
        catch {
          return false;
        }
      });
    }

    /// <summary>
    /// Local-machine counterpart of CurrentUserDeleteValue; a missing key or value also gives false
    /// here.
    /// </summary>
    public Task<bool> LocalMachineDeleteValue(
        string keyName, string value) {
      return Task.Run(() => {
        try {
          using var subKey = Registry.LocalMachine
            .OpenSubKey(keyName, true);
          subKey.DeleteValue(value);
          return true;
        }
        catch {
          return false;
        }
      });
    }

    /// <summary>
    /// With writable left at false the key is opened read-only; LocalMachineOpenKeyWritable behaves
    /// the same as passing true.
    /// </summary>
    public Task<RegistryKey> LocalMachineOpenKey(string key, bool writable = false) {
      return Task.Run(() => {
        try {
          return Registry.LocalMachine.OpenSubKey(key, writable);
        }
        catch {
          return null;
        }
      });
    }

    public Task<RegistryKey> LocalMachineOpenKeyWritable(string key) {
      return Task.Run(() => {
        try {
          return Registry.LocalMachine.OpenSubKey(key, true);
        }
        catch {
          return null;
        }
      });
    }
  }
}
