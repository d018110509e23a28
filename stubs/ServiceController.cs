// Stand-in for the Windows service control manager's System.ServiceProcess.ServiceController,
// compiled into WebRefresher.exe only off Windows, where Mono does not implement it. Here
// mono-service is the service host: by the time the service's code asks, the host has started it,
// so it reports Running.
namespace System.ServiceProcess
{
	internal class ServiceController
	{
		public ServiceController(string name)
		{
		}

		public ServiceControllerStatus Status
		{
			get { return ServiceControllerStatus.Running; }
		}

		public void Start()
		{
		}

		public void Refresh()
		{
		}

		public void Close()
		{
		}
	}
}
