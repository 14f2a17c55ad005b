/*
 * Reports whether another process holds the named mutex, keeping this process's handle and the
 * result in static fields so later calls reuse the first answer unless forceCheck is set.
 */
using System.Threading;
using System.Windows.Forms;
using Ixnevia.Troubleshooter.Plugin.Services;
using Ixnevia.Troubleshooter.Services;

namespace Ixnevia.Troubleshooter.App
{
	public class SingletonMutex
	{
		private static readonly ILoggerService _logger =
			ServiceProviderBootstrap.ServiceProvider.Resolve<ILoggerService>();

		private static readonly string kMutexNameTroubleshooter = "IxneviaElectronTroubleshooter";
		private static Mutex _singletonMutex = null;
		private static bool _alreadyRunning = false;

		public static bool InstallerAlreadyRunning(bool silent, bool forceCheck = false)
		{
			if (_singletonMutex != null && !forceCheck)
				return _alreadyRunning;

			var createdNew = false;
			// Closing the old handle first means the new Mutex finds the name existing only if
			// another process still has it open.
			if (_singletonMutex != null)
				_singletonMutex.Close();
			_singletonMutex = new Mutex(true, kMutexNameTroubleshooter, out createdNew);

			if (!createdNew)
			{
				// The silent flag only suppresses the dialog; the conflict is still logged.
				if (!silent)
				{
					MessageBox.Show("Another instance of Ixnevia Troubleshooter is running. Please close it and try again.",
						"Ixnevia Troubleshooter", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}

				_logger.Error("Another instance of Ixnevia Troubleshooteris running. Please close it and try again.");
			}

			_alreadyRunning = !createdNew;
			return _alreadyRunning;
		}
	}
}
