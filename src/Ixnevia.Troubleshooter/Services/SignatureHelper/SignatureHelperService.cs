/*
 * Runs signature and certificate checks on the thread pool so callers can await them. The checks
 * cover whether a file has a valid embedded Authenticode signature, the hash and serial of its
 * signing certificate, whether a thumbprint is present in a LocalMachine store with a chain that
 * builds, and adding a certificate file to the LocalMachine Root store. Most methods turn failures
 * into null or false, some with logging and Sentry reporting. The logger comes from the bootstrap
 * service provider.
 */
using Ixnevia.Troubleshooter.Plugin;
using Ixnevia.Troubleshooter.Plugin.Services;
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Wintrust;

namespace Ixnevia.Troubleshooter.Services.SignatureHelper {
  public class SignatureHelperService : ISignatureHelperService {
    private readonly IIxneviaServiceProvider _serviceProvider;
    private readonly ILoggerService _logger;

    public SignatureHelperService() {
      _serviceProvider = ServiceProviderBootstrap.ServiceProvider;
      _logger = _serviceProvider?.Resolve<ILoggerService>();
    }

    /// <summary>
    /// Has no try block, so an exception from the WinTrust check faults the returned task instead
    /// of giving false.
    /// </summary>
    public Task<Boolean> IsSigned(string filePath) {
      return Task.Run(() => {
        return WinTrust.VerifyEmbeddedSignature(filePath);
      });
    }

    /// <summary>
    /// Returns the signer certificate's hash as a hex string, or null when the file is unsigned or
    /// unreadable.
    /// </summary>
    public Task<string> GetCertHashString(string filePath) {
      return Task.Run(() => {
        try {
          return X509Certificate
            .CreateFromSignedFile(filePath)
            .GetCertHashString();
        }
        catch {
          return null;
        }
      });
    }

    /// <summary>
    /// Like GetCertHashString but returns the serial number; null on any failure.
    /// </summary>
    public Task<string> GetSerialNumberString(string filePath) {
      return Task.Run(() => {
        try {
          return X509Certificate
            .CreateFromSignedFile(filePath)
            .GetSerialNumberString();
        }
        catch {
          return null;
        }
      });
    }

    /// <summary>
    /// True only when at least one certificate with the thumbprint is found in the LocalMachine
    /// store and every match builds a chain; the first match that fails returns false.
    /// </summary>
    public Task<bool> IsCertInstalled(
      string thumbprint,
      StoreName storeName) {
      return Task.Run(() => {
        try {
          using var store = new X509Store(
            storeName,
            StoreLocation.LocalMachine);
          store.Open(OpenFlags.ReadOnly);

          // validOnly is false, so expired or untrusted certificates are still found; trust is
          // judged by the chain build below.
          var locatedCerts = store.Certificates.Find(
            X509FindType.FindByThumbprint,
            thumbprint,
            false);

          if (locatedCerts == null
            || locatedCerts.Count == 0) {
            _logger.Warn(
              $"No certificates located for thumbprint: {thumbprint}");
            return false;
          }

          // Chain.Build uses the default chain policy, which includes revocation checking, so a
          // certificate can fail here even though it was found in the store.
          foreach (var cert in locatedCerts) {
            var chain = new X509Chain();
            var isValidChain = chain.Build(cert);
            if (!isValidChain) {
              _logger.Warn(
                $"Invalid certificate with thumbprint: {thumbprint}");
              return false;
            }
          }

          return true;
        }
        catch (Exception e) {
          SentryReporter.Instance.Capture(e);
          _logger.Error($"Error while validating certificate: {e}");
          return false;
        }
      });
    }

    /// <summary>
    /// Adds the certificate file to the LocalMachine Root store. Any exception, such as lacking
    /// rights to open the store for writing, is logged and gives false.
    /// </summary>
    public Task<Boolean> SetRootCertificate(string filePath) {
      return Task.Run(() => {
        try {
          _logger.Info($"setting certificate CA: {filePath}");
          using var store = new X509Store(
            StoreName.Root,
            StoreLocation.LocalMachine);

          store.Open(OpenFlags.ReadWrite);

          // CreateFromCertFile reads a certificate file; it is wrapped in X509Certificate2 because
          // the store's Add takes that type.
          var file = X509Certificate.CreateFromCertFile(filePath);
          store.Add(new X509Certificate2(file));

          store.Close();

          return true;
        }
        catch (Exception ex) {
          SentryReporter.Instance.Capture(ex);
          _logger.Error($"Error while trying to set Root certificte: {ex}");
          return false;
        }
      });
    }
  }
}
