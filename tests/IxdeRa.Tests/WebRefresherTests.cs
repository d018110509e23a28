/*
 * Drives WebRefresher through TestRefresher, which opens its protected start, stop, pause,
 * continue, configuration and cycle members, against a PageServer and page files under ./site.
 * Before each test the constructor recreates the main and portal 1 pages and deletes portal 2's
 * page, and Dispose stops the service and closes the server. Tests that need other settings run a
 * second TestRefresher in its own AppDomain with a temporary configuration file. Requests are
 * checked from the paths that the server recorded, in order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace IxdeRa.Tests
{
	/// <summary>
	/// Calls the service's protected members as the service host and its timers do.
	/// </summary>
	public class TestRefresher : WebRefresher
	{
		public void Start() { OnStart(null); }
		public void Stop() { OnStop(); }
		public void Pause() { OnPause(); }
		public void Continue() { OnContinue(); }
		public void Configure() { GetConfigurationSettings(); GetConfiguredWebs(); }
		public void Cycle() { ProcessTaskList(); }

		public int TimerInterval()
		{
			// SetTimerInterval is not public, so it is called by reflection; it returns the
			// interval in milliseconds.
			return (int)typeof(WebRefresher).GetMethod("SetTimerInterval", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, null);
		}
	}

	/// <summary>
	/// The service against the portals of App.config: main (secondary page "none"), portal 1
	/// (Home.aspx, secondary "none") and portal 2 (Default.aspx, whose file no test leaves behind).
	/// </summary>
	public class WebRefresherTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test gets a fresh server on port
		/// 8123 and a fresh service.
		/// </summary>
		readonly PageServer server = new PageServer();
		readonly TestRefresher service = new TestRefresher();

		public WebRefresherTests()
		{
			MakePage("site/main/Default.aspx");
			MakePage("site/one/Home.aspx");
			// Deleting portal 2's page keeps the file that ContinueTakesUpPortalMadeWhilePaused
			// creates from reaching later tests.
			File.Delete("site/two/Default.aspx");
		}

		static void MakePage(string path)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, "page");
		}

		public void Dispose()
		{
			service.Stop();
			service.Dispose();
			server.Dispose();
		}

		[Fact]
		public void StartRefreshesMainAndNumberedPortals()
		{
			service.Start();
			// The test thread does not wait on the requests that Start sets off, so it polls every
			// 200 ms until three paths are recorded or 30 s have passed.
			for (int waited = 0; server.Requested().Length < 3 && waited < 30000; waited += 200)
			{
				Thread.Sleep(200);
			}
			// Portal 2 is absent because its page file does not exist.
			Assert.Equal(new[] { "/main/Default.aspx", "/one/Home.aspx", "/one/Default.aspx" }, server.Requested());
		}

		[Fact]
		public void CycleFollowsPageFilesAndNone()
		{
			service.Configure();
			service.Cycle();
			Assert.Equal(new[] { "/main/Default.aspx", "/one/Home.aspx", "/one/Default.aspx" }, server.Requested());

			// After main's page file is deleted, the next cycle skips main, so page files are
			// checked again on each cycle and not only at configuration.
			File.Delete("site/main/Default.aspx");
			server.Requests.Clear();
			service.Cycle();
			Assert.Equal(new[] { "/one/Home.aspx", "/one/Default.aspx" }, server.Requested());
		}

		[Fact]
		public void TimerIntervalIsMinutesFromOneTo99ElseFour()
		{
			// App.config's interval gives 60000 ms, one minute. A value of 100 lies outside 1 to
			// 99, so the interval falls back to four minutes: 4 × 60000 = 240000.
			Assert.Equal(60000, service.TimerInterval());
			WithSettings("<add key=\"KeepAliveInterval\" value=\"100\" />", other => Assert.Equal(240000, other.TimerInterval()));
		}

		[Fact]
		public void PrimaryNoneRefreshesMainSecondaryAndMissingPauseKeepsLaterSettings()
		{
			WithSettings("<add key=\"KeepAliveURL\" value=\"" + PageServer.Root + "/main\" /><add key=\"KeepAlivePhysicalRoot\" value=\"./site/main\" />"
				+ "<add key=\"KeepAliveWebPagePrimary\" value=\"none\" /><add key=\"KeepAliveWebPageSecondary\" value=\"Default.aspx\" />"
				+ "<add key=\"MaximumRefreshedWebs\" value=\"0\" /><add key=\"KeepAliveURL1\" value=\"" + PageServer.Root + "/one\" />"
				+ "<add key=\"KeepAlivePhysicalRoot1\" value=\"./site/one\" /><add key=\"KeepAliveWebPagePrimary1\" value=\"Home.aspx\" />",
				other => { other.Configure(); other.Cycle(); });
			// The other domain's requests reach this test's PageServer over HTTP. With these
			// settings only main's secondary Default.aspx is requested, and portal 1's Home.aspx
			// is not.
			Assert.Equal(new[] { "/main/Default.aspx" }, server.Requested());
		}

		/// <summary>
		/// appSettings are read once per process here, so other values need their own domain.
		/// </summary>
		static void WithSettings(string appSettings, Action<TestRefresher> test)
		{
			string config = Path.GetTempFileName();
			File.WriteAllText(config, "<configuration><appSettings>" + appSettings + "</appSettings></configuration>");
			// ApplicationBase is this domain's folder, so the new domain loads the same test
			// assembly, while its appSettings come from the temporary file.
			AppDomainSetup setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config };
			AppDomain domain = AppDomain.CreateDomain("Settings", null, setup);
			try
			{
				// The cast works on the proxy that is returned because ServiceBase derives through
				// Component from MarshalByRefObject, so calls on other run inside the new domain.
				test((TestRefresher)domain.CreateInstanceAndUnwrap(typeof(TestRefresher).Assembly.FullName, typeof(TestRefresher).FullName));
			}
			finally
			{
				// Unloading the domain drops its cached settings and its refresher before the
				// temporary file is deleted.
				AppDomain.Unload(domain);
				File.Delete(config);
			}
		}

		[Fact]
		public void ContinueTakesUpPortalMadeWhilePaused()
		{
			service.Configure();
			service.Pause();
			// Portal 2's page appears only after Pause, so a request for it after Continue shows
			// the portal was taken up then and not at Configure.
			MakePage("site/two/Default.aspx");
			service.Continue();
			service.Cycle();
			Assert.Contains("/two/Default.aspx", server.Requested());
		}

		[Fact]
		public void CycleIsLoggedWhenLogActivityIsYes()
		{
			string log = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			// Under Mono, a value of local: followed by a path makes EventLog write its entries as
			// files below that directory, so they can be read back here.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
			try
			{
				service.Configure();
				service.Cycle();
			}
			finally
			{
				// The variable is cleared even when the cycle throws, so later tests do not log
				// into the deleted directory.
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}
			// Entries from every .log file in any subfolder are joined into one string, so each
			// message can be found wherever it was written.
			string entries = string.Join("\n", Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
			Directory.Delete(log, true);
			Assert.Contains("Starting web application refresh cycle", entries);
			Assert.Contains("Attempting to access object: " + PageServer.Root + "/main/Default.aspx", entries);
			Assert.Contains("Ending KeepAlive cycle", entries);
		}
	}
}
