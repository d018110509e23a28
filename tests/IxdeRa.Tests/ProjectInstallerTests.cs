/*
 * Checks against the real registry that ProjectInstaller's Install writes a Description value and
 * a Parameters subkey under the WebRefresher service key, and that Uninstall removes Parameters
 * again.
 */
using System.Collections;
using Microsoft.Win32;
using Xunit;

namespace IxdeRa.Tests
{
	public class ProjectInstallerTests
	{
		const string ServiceKey = @"System\CurrentControlSet\Services\WebRefresher";

		[Fact]
		public void InstallWritesDescriptionAndParametersAndUninstallRemovesParameters()
		{
			// The service control manager's registration, as InstallUtil's stand-in makes it.
			bool registered = Registry.LocalMachine.OpenSubKey(ServiceKey) != null;
			// Install needs the key to exist already, so it is created whether or not it was
			// present.
			Registry.LocalMachine.CreateSubKey(ServiceKey).Close();
			try
			{
				new ProjectInstaller().Install(new Hashtable());
				using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServiceKey))
				{
					Assert.Equal("Periodically refreshes Humanity-based web sites to the IIS cache.  ", service.GetValue("Description"));
					Assert.NotNull(service.OpenSubKey("Parameters"));
				}

				new ProjectInstaller().Uninstall(new Hashtable());
				using (RegistryKey service = Registry.LocalMachine.OpenSubKey(ServiceKey))
				{
					Assert.Null(service.OpenSubKey("Parameters"));
				}
			}
			finally
			{
				// A key that existed before the test is left alone, so an installed service keeps
				// its registration; only a key made here is deleted.
				if (!registered)
				{
					Registry.LocalMachine.DeleteSubKeyTree(ServiceKey, false);
				}
			}
		}
	}
}
