// Stand-in for Windows' InstallUtil together with the service control manager's registration of a
// service, for Mono, whose Installer.Install runs no child installers and whose installutil /u
// calls Install. Usage: mono InstallUtil.exe [/u] Service.exe
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;
using Microsoft.Win32;

namespace InstallUtil
{
	static class Program
	{
		const string ServicesKey = @"System\CurrentControlSet\Services\";

		static void Main(string[] args)
		{
			bool uninstall = args[0].ToLower() == "/u";
			Assembly assembly = Assembly.LoadFrom(args[args.Length - 1]);
			foreach (Type type in assembly.GetTypes())
			{
				RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (run == null || !run.RunInstaller || !typeof(Installer).IsAssignableFrom(type))
				{
					continue;
				}
				Installer installer = (Installer)Activator.CreateInstance(type);
				if (uninstall)
				{
					installer.Uninstall(new Hashtable());
					Console.WriteLine("Uninstalled " + type.FullName);
				}
				foreach (Installer child in installer.Installers)
				{
					ServiceInstaller service = child as ServiceInstaller;
					if (service == null)
					{
						continue;
					}
					if (uninstall)
					{
						Registry.LocalMachine.DeleteSubKeyTree(ServicesKey + service.ServiceName, false);
						Console.WriteLine("Deleted service key HKLM\\" + ServicesKey + service.ServiceName);
					}
					else
					{
						// Only DisplayName and Start are written here, whereas the service control
						// manager also records values such as ImagePath, Type, ErrorControl and
						// ObjectName.
						using (RegistryKey key = Registry.LocalMachine.CreateSubKey(ServicesKey + service.ServiceName))
						{
							key.SetValue("DisplayName", service.DisplayName);
							key.SetValue("Start", (int)service.StartType);
						}
						Console.WriteLine("Created service key HKLM\\" + ServicesKey + service.ServiceName);
					}
				}
				if (!uninstall)
				{
					installer.Install(new Hashtable());
					Console.WriteLine("Installed " + type.FullName);
				}
			}
		}
	}
}
