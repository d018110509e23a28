/*
 * Runs as a Windows service that periodically requests configured web pages. OnStart arms a
 * one-shot 10-second timer. Its handler waits for the service to report Running, reads appSettings
 * into fields and the KeepAliveWebs list, starts the repeating HumanityTimer, and runs
 * ProcessTaskList once. Each HumanityTimer tick runs ProcessTaskList again unless TasksPending
 * shows a cycle is still running. A cycle fetches the primary site and then each numbered site
 * through DoWebRefresherServiceTasks, one blocking AsynchWebRequest per page. Pause stops the
 * timer, Continue rereads configuration and restarts it, and ProjectInstaller registers the
 * service and writes its registry description.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Configuration;
using System.Configuration.Install;

namespace IxdeRa
{
	/// <summary>
	/// Configuration is kept in protected fields filled by GetConfigurationSettings. Those fields
	/// are read by the timer handlers, which run on thread-pool threads.
	/// </summary>
	public class WebRefresher : ServiceBase
	{

		/// <summary>
		/// Holds KeepAliveWeb entries. It stays null until GetConfiguredWebs first runs, and later
		/// runs rebuild it in place.
		/// </summary>
		protected ArrayList KeepAliveWebs;
		private IContainer components = null;
		/// <summary>
		/// Repeating timer that drives refresh cycles; SetTimerInterval supplies its period in
		/// milliseconds.
		/// </summary>
		private System.Timers.Timer HumanityTimer;
		/// <summary>
		/// One-shot timer that delays reading the configuration until 10 seconds after OnStart.
		/// </summary>
		private System.Timers.Timer OnStartTimer;
		/// <summary>
		/// Base URL of the unnumbered site. It is empty until configuration is read.
		/// </summary>
		protected string 	PrimaryKeepAliveURL			= "";
		/// <summary>
		/// Disk root of the unnumbered site, ending in a backslash once read. ProcessTaskList
		/// treats an empty value as a sign that configuration has not been read yet.
		/// </summary>
		protected string 	PrimaryPhysicalPath			= "";
		protected string	KeepAliveURL				= "";
		protected string	KeepAlivePhysicalPath		= "";
		/// <summary>
		/// Page names appended to the primary base URL. GetConfigurationSettings replaces these
		/// starting values with the configured ones or with Default.aspx.
		/// </summary>
		protected string	WebPagePrimary				= "MasterPage.aspx";
		protected string 	WebPageSecondary			= "Default.apsx";
		/// <summary>
		/// Pause after each page slot and after each numbered site. After configuration it is
		/// either 0, meaning no pause, or a value from 1000 to 10000.
		/// </summary>
		protected int 		PauseInMilliseconds			= 0;
		/// <summary>
		/// How many numbered KeepAliveURLn entries are probed, from 0 to 100.
		/// </summary>
		protected int 		iMaximumRefreshedWebs		= 25;
		/// <summary>
		/// Starts false, so errors raised before configuration is read are not logged.
		/// </summary>
		protected bool 		KeepAliveLogActivity		= false;
		/// <summary>
		/// True while ProcessTaskList runs. A HumanityTimer tick that sees it set skips its cycle
		/// instead of overlapping.
		/// </summary>
		protected bool		TasksPending				= false;

		public WebRefresher()
		{
			InitializeComponent();
		}

		// The main entry point for the whole Application.
		static void Main() 
		{
			// ServiceBase.Run hands the service to the Service Control Manager and blocks until
			// the service stops.
			ServiceBase[] ServicesToRun;
			
			ServicesToRun = new ServiceBase[] { new WebRefresher() };

			ServiceBase.Run(ServicesToRun);
		}

		/// <summary>
		/// Only OnStartTimer gets its settings here; HumanityTimer is configured when it is
		/// started. CanPauseAndContinue lets the SCM deliver OnPause and OnContinue.
		/// </summary>
		private void InitializeComponent()
		{
			#region -=Managed Code Generated=-
			this.HumanityTimer					= new System.Timers.Timer();
			this.OnStartTimer					= new System.Timers.Timer();
			((System.ComponentModel.ISupportInitialize)(this.HumanityTimer)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.OnStartTimer)).BeginInit();
			// 
			// OnStartTimer
			// 
			this.OnStartTimer.AutoReset						= false;
			this.OnStartTimer.Interval						= 10000;	//10 seconds
			// 
			// sets base class properties
			// 
			this.CanPauseAndContinue						= true;
			this.ServiceName								= "WebRefresher";
            ((System.ComponentModel.ISupportInitialize)(this.HumanityTimer)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.OnStartTimer)).EndInit();
			#endregion
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}

			base.Dispose( disposing );
		}

		/// <summary>
		/// Returns quickly so the SCM sees the service start; the real startup work is deferred to
		/// OnStartTimer_Elapsed 10 seconds later.
		/// </summary>
		protected override void OnStart(string[] args)
		{
			// Startup code is here...
			try
			{
				OnStartTimer.AutoReset							= false;
				OnStartTimer.Enabled							= true;
				OnStartTimer.Interval							= 10000;	//10 seconds
				OnStartTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnStartTimer_Elapsed);
				OnStartTimer.Start();
			}
			catch(Exception e) 
			{
				// Configuration has not been read at this point, so KeepAliveLogActivity is still
				// false and this branch writes nothing.
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefesher","Error (OnStart event): " + e.Message);
				}
			}
		}
		/// <summary>
		/// Runs once on a thread-pool thread. It makes sure the service is Running, reads
		/// configuration, starts HumanityTimer, and then performs the first cycle on this thread.
		/// </summary>
		private void OnStartTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e) 
		{
			// The service by this point may not have completely started - so pause here and wait for the service to stop pending...
			try
			{ 
				// Disabling the timer again here ensures it cannot fire a second time.
				OnStartTimer.Enabled							= false;
				EventLog.WriteEntry ("*WebRefresher", "OnStartTimer_Elapsed event raised. Checking service status.");

				// Looks the service up by the name set in InitializeComponent, so the two names
				// must match.
				ServiceController ServiceControlMechanism   = new ServiceController("WebRefresher");
				
				if(ServiceControlMechanism != null)
				{
					if (ServiceControlMechanism.Status != ServiceControllerStatus.Running)
					{
						EventLog.WriteEntry ("*WebRefresher", "OnStartTimer_Elapsed event. Waiting on Service to start.");
						ServiceControlMechanism.Start();

						// Thread.Sleep(0) only yields, so this loop polls with no delay and no
						// time limit. Refresh is needed because Status keeps its cached value
						// until refreshed.
						while (ServiceControlMechanism.Status != ServiceControllerStatus.Running)
						{
							Thread.Sleep(0);
							ServiceControlMechanism.Refresh();
						}
					}
					ServiceControlMechanism.Close();
					EventLog.WriteEntry ("*WebRefresher", "Continue Processing event. The Service is running. Reading configuration files now.");

					// NOW, we can read the configuration...
					GetConfigurationSettings();
					// Must run after GetConfigurationSettings, because it reads
					// iMaximumRefreshedWebs and KeepAliveLogActivity set there.
					GetConfiguredWebs();
					if (KeepAliveLogActivity)
					{
						EventLog.WriteEntry ("*WebRefresher","OnStartTimer_Elapsed event. Configuration files have been read.");
					}
					HumanityTimer.AutoReset						= true;
					HumanityTimer.Enabled						= true;
					// The interval is at least 60000 ms, so the first tick comes well after the
					// Elapsed handler is attached two lines below.
					HumanityTimer.Interval						= SetTimerInterval();
					HumanityTimer.Start();
					HumanityTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.HumanityTimer_Elapsed);
					if (KeepAliveLogActivity)
					{
						EventLog.WriteEntry ("*WebRefresher","OnStartTimer_Elapsed event. Main system timer has started. Starting to process task list.");
					}
					// Ticks that arrive during this first cycle find TasksPending set and skip.
					ProcessTaskList();
				}
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("*WebRefresher","Task Initialization completed.");
				}
			}
			catch(Exception ex) 
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("***WebRefresher","Error (OnStartTimer_Elapsed): " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Each tick runs on a thread-pool thread and only starts a cycle when none is in progress.
		/// </summary>
		private void HumanityTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e) 
		{
			if (KeepAliveLogActivity)
			{
				EventLog.WriteEntry ("*****WebRefresher","HumanityTimer_Elapsed: Checking current task completion.");
			}
			
			try
			{
				if(!TasksPending)
				{
					ProcessTaskList();
				}
				else
				{
					if (KeepAliveLogActivity)
					{
						EventLog.WriteEntry ("WebRefresher","HumanityTimer_Elapsed: Current tasks have not completed, cycling timer again.");
					}
				}
			}
			catch(Exception ex) 
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("**WebRefresher", "Error (HumanityTimer_Elapsed): " + ex.Message);
				}
			}
		}
		/// <summary>
		/// Requests base URL + "/" + page for each page that is non-empty and not "none" in any
		/// case. Each AsynchWebRequest blocks until its fetch ends, so pages are fetched one after
		/// another. The pause follows each page slot even when that page was skipped. The
		/// KeepAliveURL parameter hides the field of the same name.
		/// </summary>
		private void DoWebRefresherServiceTasks(string KeepAliveURL, string PrimaryWebPage, string SecondaryWebPage)
		{
			string 			URLToAccess				= "";
			// Access the Primary web page here to get it cached
			try
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("* * *WebRefresher","KeepReadyServiceTasks - Processing web app at URL: " + KeepAliveURL + "...");
				}
				if ((KeepAliveURL != null) && (KeepAliveURL.Trim() != ""))
				{
					// URL is specified.  See if the ASPX page should be refreshed...
					if ((PrimaryWebPage != null) && (PrimaryWebPage.ToLower().Trim() != "none") && (PrimaryWebPage.Trim() != ""))
					{
						URLToAccess				= KeepAliveURL + "/" + PrimaryWebPage;
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("WebRefresher", "Attempting to access object: " + URLToAccess);
						}
						// Constructed only for its effect; it blocks this thread until the fetch
						// finishes, fails or times out.
						new AsynchWebRequest (URLToAccess, KeepAliveLogActivity);
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("WebRefresher", "DoWebRefresherServiceTasks()--> Asychronous request placed to object at URL: " + URLToAccess);
						}
					}
					// Sleep(0) yields the rest of the time slice before the optional pause.
					Thread.Sleep(0);
					if (PauseInMilliseconds > 0)
					{
						Thread.Sleep(PauseInMilliseconds);
					}
					// Now reset and access the secondary web page here to get it cached
					if ((SecondaryWebPage != null) && (SecondaryWebPage.ToLower().Trim() != "none") && (SecondaryWebPage.Trim() != ""))
					{
						URLToAccess				= KeepAliveURL + "/" + SecondaryWebPage;
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("WebRefresher", "Attempting to access object: " + URLToAccess);
						}
						new AsynchWebRequest (URLToAccess, KeepAliveLogActivity);
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("WebRefresher", "DoWebRefresherServiceTasks()--> Asychronous request placed to object at URL: " + URLToAccess);
						}
					}
					Thread.Sleep(0);
					if (PauseInMilliseconds > 0)
					{
						Thread.Sleep(PauseInMilliseconds);
					}
				}
			}
			catch
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("*ErrorWebRefresher", "Unable to process Humanity-specific special objects.");
				}
			}
		}
		/// <summary>
		/// One refresh cycle: the primary site first, then each numbered site. TasksPending is true
		/// throughout and is cleared on both the normal and the exception path.
		/// </summary>
		protected void ProcessTaskList()
		{
			try
			{
				// Set the tasks pending flag to prohit timer from trying to overlap...
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","* * * Timer Event. TasksPending flag has been set to TRUE. Starting web application refresh cycle now... ");
				}
				TasksPending	= true;

				KeepAliveURL			= PrimaryKeepAliveURL;
				KeepAlivePhysicalPath	= PrimaryPhysicalPath;
				// An empty PrimaryPhysicalPath means configuration has never been read. It is read
				// here and the working fields are copied again.
				if ((PrimaryPhysicalPath == null) || (PrimaryPhysicalPath.Trim() == ""))
				{
					GetConfigurationSettings();
					GetConfiguredWebs();
					KeepAliveURL			= PrimaryKeepAliveURL;
					KeepAlivePhysicalPath	= PrimaryPhysicalPath;
				}
				// Modified to do main web servicing next
				if ((PrimaryPhysicalPath != null) && (PrimaryPhysicalPath.Trim() != ""))
				{
					// PrimaryPhysicalPath always ends in a backslash, giving for example
					// c:\Inetpub\wwwroot\HumanityPortal\Default.aspx. The portal is refreshed only
					// if that file exists on disk; with the primary page "none", the secondary one's.
					System.IO.FileInfo ActiveFile = new System.IO.FileInfo(PrimaryPhysicalPath + ((WebPagePrimary.ToLower().Trim() != "none") ? WebPagePrimary : WebPageSecondary));
					if (ActiveFile.Exists)
					{
						// It is a HUMANITY web, so process it.
						DoWebRefresherServiceTasks(PrimaryKeepAliveURL, WebPagePrimary, WebPageSecondary);
					}
					else
					{
						EventLog.WriteEntry ("Exception***WebRefresher","NOT_HUMANITY_WEB Exception (ProcessTaskList): " + PrimaryPhysicalPath + "MasterPage.aspx is NOT a Humanity Portal web, and cannot be serviced by this component. Proceeding to process secondary (if any) webs.");
					}
				}

				// Modified to check for the existence of a valid secondary web or even the numerical value of how many current KeepReadyServiceTasks were to be processed...
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("* * *WebRefresher","ProcessTaskList - Processing secondary (if any) webs now...");
				}

				// Errors here are swallowed, including KeepAliveWebs not having been built yet.
				// This ends the loop but still lets TasksPending be cleared below. The loop walks a
				// copy, so OnContinue rebuilding the list mid-cycle does not end it.
				try
				{
					if (KeepAliveWebs.Count > 0)
					{
						TasksPending		= true;
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("WebRefresher","KeepAliveWebs - Found this number of webs: " + KeepAliveWebs.Count.ToString() + " to process...");
						}
						foreach (KeepAliveWeb Web in KeepAliveWebs.ToArray())
						{
							if (KeepAliveLogActivity)
							{
								EventLog.WriteEntry ("* * *","KeepAliveWebs - Found this web: " + Web.KeepAliveWebURL + " to process...");
							}
							KeepAliveURL			= Web.KeepAliveWebURL;
							KeepAlivePhysicalPath	= Web.KeepAliveWebPhysicalRoot;
							// Numbered sites always have both pages set, because GetConfiguredWeb
							// replaces missing or "none" pages with Default.aspx.
							DoWebRefresherServiceTasks(Web.KeepAliveWebURL, Web.KeepAliveWebPagePrimary, Web.KeepAliveWebPageSecondary);
							Thread.Sleep(0);
							// This pause adds to the two inside DoWebRefresherServiceTasks. With a
							// pause of 2000 ms, each site takes at least 6000 ms on top of its
							// fetch times.
							if (PauseInMilliseconds > 0)
							{
								Thread.Sleep(PauseInMilliseconds);
							}
						}
					}
					else
					{
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("* * *WebRefresher","ProcessTaskList - No secondary webs were found...");
						}
					}
				}
				catch
				{
				}
				TasksPending = false;
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","* * * Timer Event. TasksPending flag has been set to FALSE. Ending KeepAlive cycle now... ");
				}
			}
			catch(Exception er) 
			{
				TasksPending = false;
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("ERROR WebRefresher","Error (ProcessTaskList): " + er.Message);
				}
			}
		}
		/// <summary>
		/// Probes indices 1 through iMaximumRefreshedWebs and keeps the non-null results. With
		/// iMaximumRefreshedWebs set to 0 the loop body never runs and the list ends up empty.
		/// </summary>
		protected void  GetConfiguredWebs()
		{
			try
			{
				if (KeepAliveWebs != null)
				{
					// Clearing in place keeps the same list object that ProcessTaskList reads.
					KeepAliveWebs.Clear();
				}
				else
				{
					KeepAliveWebs = new ArrayList();
				}
				KeepAliveWeb WebToAdd = new KeepAliveWeb();
				// Indices start at 1 to match the KeepAliveURL1, KeepAliveURL2, ... keys; with the
				// default of 25, i runs from 1 to 25.
				for (int i = 1; i < (iMaximumRefreshedWebs + 1); i++)
				{
					if (KeepAliveLogActivity)
					{
						EventLog.WriteEntry ("WebRefresher","Status (GetConfiguredWebs): Attempting to get secondary keep ready web app #" + i.ToString());
					}
					WebToAdd	= GetConfiguredWeb(i);
					// Only add non-null stuff to the list
					if (WebToAdd != null)
					{
						KeepAliveWebs.Add(WebToAdd);
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry ("* * *WebRefresher","Status (GetConfiguredWebs): Secondary keep ready web # " + i.ToString() + " added to current array of managed webs.");
						}
					}
				}
				return;
			}
			catch(Exception erreur) 
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","Error (GetConfiguredWebs): " + erreur.Message);
				}
			}
		}
		/// <summary>
		/// Builds numbered site WebIndex from keys suffixed with the index and fills in defaults
		/// for missing values. It returns null when the URL is blank, when root + primary page is
		/// not an existing file, or on any exception.
		/// </summary>
		private KeepAliveWeb GetConfiguredWeb(int WebIndex)
		{
			System.Text.StringBuilder	URLKey					= new StringBuilder();
			System.Text.StringBuilder	PhysicalRootKey			= new StringBuilder();
			System.Text.StringBuilder	WebPagePrimaryKey		= new StringBuilder();
			System.Text.StringBuilder	WebPageSecondaryKey		= new StringBuilder();

			KeepAliveWeb ReturnedWeb = new KeepAliveWeb();
			try
			{
				ReturnedWeb.KeepAliveWebID		= WebIndex.ToString();
				URLKey.Append("KeepAliveURL" + WebIndex.ToString());
				ReturnedWeb.KeepAliveWebURL		= ConfigurationSettings.AppSettings[URLKey.ToString()];
				if ((ReturnedWeb.KeepAliveWebURL == null) || (ReturnedWeb.KeepAliveWebURL.ToLower().IndexOf("not supported") > -1))
				{
					// If detect not supported this version, then just use localhost under /HumanityPortal, otherwise we fail...
					ReturnedWeb.KeepAliveWebURL = "http://localhost/HumanityPortal" + WebIndex.ToString();
				}
				if (ReturnedWeb.KeepAliveWebURL.Trim().ToLower() != "not supported this version")
				{
					PhysicalRootKey.Append("KeepAlivePhysicalRoot" + WebIndex.ToString());
					ReturnedWeb.KeepAliveWebPhysicalRoot		= ConfigurationSettings.AppSettings[PhysicalRootKey.ToString()];
					if (ReturnedWeb.KeepAliveWebPhysicalRoot == null)
					{
						// The default root for index 3 is c:\Inetpub\wwwroot\HumanityPortal3\. A
						// configured root gets a trailing backslash so the page name can be
						// appended directly.
						ReturnedWeb.KeepAliveWebPhysicalRoot	= @"c:\Inetpub\wwwroot\HumanityPortal" + WebIndex.ToString() + @"\";
					}
					else
					{
						if (!ReturnedWeb.KeepAliveWebPhysicalRoot.EndsWith(@"\"))
						{
							ReturnedWeb.KeepAliveWebPhysicalRoot	+= @"\";
						}
					}
					WebPagePrimaryKey.Append("KeepAliveWebPagePrimary" + WebIndex.ToString());
					ReturnedWeb.KeepAliveWebPagePrimary		= ConfigurationSettings.AppSettings[WebPagePrimaryKey.ToString()];
					// Any value containing "none" in any case, not only "none" itself, is replaced
					// with Default.aspx.
					if ((ReturnedWeb.KeepAliveWebPagePrimary == null) || (ReturnedWeb.KeepAliveWebPagePrimary.ToLower().IndexOf("none") > -1))
					{
						ReturnedWeb.KeepAliveWebPagePrimary = "Default.aspx";
					}
					WebPageSecondaryKey.Append("KeepAliveWebPageSecondary" + WebIndex.ToString());
					ReturnedWeb.KeepAliveWebPageSecondary		= ConfigurationSettings.AppSettings[WebPageSecondaryKey.ToString()];
					if ((ReturnedWeb.KeepAliveWebPageSecondary == null) || (ReturnedWeb.KeepAliveWebPageSecondary.ToLower().IndexOf("none") > -1))
					{
						ReturnedWeb.KeepAliveWebPageSecondary = "Default.aspx";
					}
					// A site is kept only if root + primary page exists on this machine, for
					// example c:\Inetpub\wwwroot\HumanityPortal3\Default.aspx.
					System.IO.FileInfo ActiveFile = new System.IO.FileInfo(ReturnedWeb.KeepAliveWebPhysicalRoot + ReturnedWeb.KeepAliveWebPagePrimary);
					// A URL that is blank after trimming makes the entry null, before the file
					// check.
					if ((ReturnedWeb.KeepAliveWebURL.Trim() == "") || (ReturnedWeb.KeepAliveWebPhysicalRoot.Trim() == ""))
					{
						return null;
					}
					if (ActiveFile.Exists)
					{
						return ReturnedWeb;
					}
					else
					{
						if (KeepAliveLogActivity)
						{
							EventLog.WriteEntry("Exception***WebRefresher","NOT_HUMANITY_WEB Exception (GetConfiguredWeb): " + ReturnedWeb.KeepAliveWebID + " is NOT a Humanity Portal web, and cannot be serviced by this component...");
						}
						return null;
					}
				}
				else
				{
					return null;
				}
			}
			catch(Exception err) 
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","Error (GetConfiguredWeb1): " + ReturnedWeb.KeepAliveWebID + " " + err.Message);
				}
				return null;
			}
		}
		/// <summary>
		/// Reads the unnumbered appSettings keys into fields, replacing missing values with
		/// defaults and clamping the numbers. An exception stops reading partway and leaves the
		/// later fields as they were.
		/// </summary>
		protected void GetConfigurationSettings()
		{
			// Get settings from the appSettings section in the configuration file.
			try
			{
				PrimaryKeepAliveURL				= ConfigurationSettings.AppSettings["KeepAliveURL"];
				if (PrimaryKeepAliveURL == null)
				{
					PrimaryKeepAliveURL = @"http://localhost/HumanityPortal";
				}
				KeepAliveURL					= PrimaryKeepAliveURL;
				
				PrimaryPhysicalPath				= ConfigurationSettings.AppSettings["KeepAlivePhysicalRoot"];
				if (PrimaryPhysicalPath == null)
				{
					// A configured root gets a trailing backslash so page names can be appended;
					// d:\web becomes d:\web\.
					PrimaryPhysicalPath	= @"c:\Inetpub\wwwroot\HumanityPortal\";
				}
				else
				{
					if (!PrimaryPhysicalPath.EndsWith(@"\"))
					{
						PrimaryPhysicalPath	+= @"\";
					}
				}
				KeepAlivePhysicalPath			= PrimaryPhysicalPath;

				// Unlike for the numbered sites, a primary page of "none" is kept as is, and
				// DoWebRefresherServiceTasks then skips that page.
				WebPagePrimary					= ConfigurationSettings.AppSettings["KeepAliveWebPagePrimary"];
				if (WebPagePrimary == null)
				{
					WebPagePrimary = "Default.aspx";
				}
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","Web Page (Primary): " + WebPagePrimary);
				}
				WebPageSecondary				= ConfigurationSettings.AppSettings["KeepAliveWebPageSecondary"];
				if (WebPageSecondary == null)
				{
					WebPageSecondary = "Default.aspx";
				}
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","Web Page (Secondary): " + WebPageSecondary);
				}

				string PauseInMsAsString		= ConfigurationSettings.AppSettings["KeepAlivePauseMs"];
				// A missing or non-numeric value gives 0, no pause.
				int.TryParse(PauseInMsAsString, out PauseInMilliseconds);
				// Values from 1 to 999 or above 10000 also become 0. For example, 500 gives no
				// pause and 2500 is kept.
				if ((PauseInMilliseconds < 1000) || (PauseInMilliseconds > 10000))
				{
					PauseInMilliseconds = 0;
				}
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","Pause interval: " + PauseInMilliseconds.ToString());
				}

				string MaxRefreshedWebsAsString		= ConfigurationSettings.AppSettings["MaximumRefreshedWebs"];
				// Missing or non-numeric values and values outside 0 to 100 fall back to 25. A value
				// of 0 turns off the numbered portals.
				if (!int.TryParse(MaxRefreshedWebsAsString, out iMaximumRefreshedWebs) || (iMaximumRefreshedWebs < 0) || (iMaximumRefreshedWebs > 100))
				{
					iMaximumRefreshedWebs			= 25;
				}
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","MaximumRefreshedWebs has been set to: " + iMaximumRefreshedWebs.ToString());
				}

				string LogActivityAsString			= ConfigurationSettings.AppSettings["KeepAliveLogActivity"];
				if (LogActivityAsString == null)
				{
					LogActivityAsString = "no";
				}
				// Only "yes", in any case, turns logging on. The flag is set last, so the log
				// entries earlier in this method follow the value from the previous read.
				if (LogActivityAsString.ToLower() == "yes")
				{
					KeepAliveLogActivity			= true;
				}
				else
				{
					KeepAliveLogActivity			= false;
				}
			}
			catch(Exception erreur) 
			{
				if (KeepAliveLogActivity)
				{
					EventLog.WriteEntry ("WebRefresher","Error (GetConfigurationSettings): " + erreur.Message);
				}
			}
		}
		/// <summary>
		/// Returns the HumanityTimer period in milliseconds from the KeepAliveInterval minutes.
		/// Missing, non-numeric or out-of-range values give 4; for example, 10 gives 600000 ms,
		/// while 0 or 100 give 240000 ms.
		/// </summary>
		private int SetTimerInterval()
		{
			string MinutesAsString;
			int Minutes;

			try
			{
				MinutesAsString = ConfigurationSettings.AppSettings["KeepAliveInterval"];
			}
			catch
			{
				MinutesAsString = "4";
			}
				
			if (!int.TryParse(MinutesAsString, out Minutes))
			{
				Minutes = 4;
			}

			if ((Minutes < 1) || (Minutes > 99))
			{
				Minutes = 4;
			}
			// At most 99 × 60000 = 5940000, well within int range.
			int TimerIntervalInMilliseconds = Minutes * 60000;

			if (KeepAliveLogActivity)
			{
				EventLog.WriteEntry ("WebRefresher","Service Timer Interval has been set to:" + Minutes.ToString() + " minutes.");
			}
			return TimerIntervalInMilliseconds;
		}
		/// <summary>
		/// Only disables the timer; it does not wait for a cycle that is already running.
		/// </summary>
		protected override void OnStop()
		{
			// Shutdown code is here...
			HumanityTimer.Enabled = false;
		}
		/// <summary>
		/// Stops further ticks; a cycle that is already running still finishes.
		/// </summary>
		protected override void OnPause()
		{
			HumanityTimer.Enabled = false;
		}
		/// <summary>
		/// Rereads configuration and rebuilds KeepAliveWebs before restarting the timer. The first
		/// cycle after resuming comes one full interval later, not at once.
		/// </summary>
		protected override void OnContinue()
		{
			// Timer resume
			try
			{
				GetConfigurationSettings();
				GetConfiguredWebs();
				HumanityTimer.AutoReset						= true;
				HumanityTimer.Interval						= SetTimerInterval();
				HumanityTimer.Enabled						= true;
				HumanityTimer.Start();
			}
			catch
			{
			}
		}
	}
	/// <summary>
	/// Holder for one numbered site's settings, filled by GetConfiguredWeb; every field starts as
	/// an empty string.
	/// </summary>
	public class KeepAliveWeb
	{
		/// <summary>
		/// The configuration index as text; in this code it appears only in log messages.
		/// </summary>
		private string _KeepAliveWebID				= "";
		private string _KeepAliveWebURL				= "";
		private string _KeepAliveWebPhysicalRoot	= "";
		private string _KeepAliveWebPagePrimary		= "";
		private string _KeepAliveWebPageSecondary	= "";

		public KeepAliveWeb()
		{
		}

		public string KeepAliveWebID
		{
			get
			{
				return _KeepAliveWebID;
			}
			set
			{
				_KeepAliveWebID = value;
			}
		}
		public string KeepAliveWebURL
		{
			get
			{
				return _KeepAliveWebURL;
			}
			set
			{
				_KeepAliveWebURL = value;
			}
		}
		public string KeepAliveWebPhysicalRoot
		{
			get
			{
				return _KeepAliveWebPhysicalRoot;
			}
			set
			{
				_KeepAliveWebPhysicalRoot = value;
			}
		}
		public string KeepAliveWebPagePrimary
		{
			get
			{
				return _KeepAliveWebPagePrimary;
			}
			set
			{
				_KeepAliveWebPagePrimary = value;
			}
		}
		public string KeepAliveWebPageSecondary
		{
			get
			{
				return _KeepAliveWebPageSecondary;
			}
			set
			{
				_KeepAliveWebPageSecondary = value;
			}
		}
	}

	// *******************************************
	// Installer for the WebRefresher service
	// *******************************************
	[RunInstaller(true)]
	public class ProjectInstaller : System.Configuration.Install.Installer
	{
		/// <summary>
		/// Both are added to Installers in InitializeComponent. serviceInstaller1's ServiceName is
		/// also used to find the service's registry key in Install and Uninstall.
		/// </summary>
		private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container components = null;
		public ProjectInstaller() :  base()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
			}
			base.Dispose( disposing );
		}


		/// <summary>
		/// Starts the service right after installation. Any failure is ignored, so the install
		/// itself still succeeds.
		/// </summary>
		private void After_Install(object sender, System.Configuration.Install.InstallEventArgs e)
		{
			try
			{
				ServiceController sc = new ServiceController("WebRefresher");
				if(sc != null)
				{
					if(sc.Status != ServiceControllerStatus.Running)
					{
						sc.Start();
					}		
				}
			}
			catch
			{

			}
		}
		/// <summary>
		/// base.Install runs first so the service's registry key exists before Description is
		/// written to it; its failure reaches the caller. Registry exceptions are printed, not
		/// rethrown, so a registry failure does not undo the install.
		/// </summary>
		public override void Install(System.Collections.IDictionary stateSaver)
		{
			// Call the base version
			base.Install(stateSaver); 
			try
			{
		
				// Open the HKLM\SYSTEM\CurrentControlSet\Services key of this service
				Microsoft.Win32.RegistryKey system		= Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System");
				Microsoft.Win32.RegistryKey currentControlSet = system.OpenSubKey(@"CurrentControlSet");
				Microsoft.Win32.RegistryKey services	= currentControlSet.OpenSubKey(@"Services");
				// Only the service's own key is opened writable. OpenSubKey returns null for an
				// absent key, and the next call then throws into the catch.
				Microsoft.Win32.RegistryKey service		= services.OpenSubKey(this.serviceInstaller1.ServiceName, true);

				// Set the Description value
				service.SetValue("Description", "Periodically refreshes Humanity-based web sites to the IIS cache.  ");
		
				// Add a service-Specific Parameters key
				service.CreateSubKey("Parameters");
			}
			catch(Exception e)
			{
				Console.WriteLine("An exception was thrown during service installation:\n" + e.ToString());
			}
		}

		/// <summary>
		/// Deletes the Parameters key first. The finally block then runs the base uninstall even if
		/// the registry step failed.
		/// </summary>
		public override void Uninstall(System.Collections.IDictionary stateSaver)
		{
			try
			{
				// Open the HKLM\SYSTEM\CurrentControlSet\Services key
				Microsoft.Win32.RegistryKey system		= Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"System");
				Microsoft.Win32.RegistryKey currentControlSet = system.OpenSubKey("CurrentControlSet");
				Microsoft.Win32.RegistryKey services	= currentControlSet.OpenSubKey("Services");
				Microsoft.Win32.RegistryKey service		= services.OpenSubKey(this.serviceInstaller1.ServiceName, true);

				// Remove the service-specific Parameters key
				service.DeleteSubKeyTree("Parameters");
			}
			catch(Exception e)
			{
				Console.WriteLine("Exception encountered while uninstalling service:\n" + e.ToString());
			}
			finally
			{
				// Call the base version, which will uninstall everything else
				base.Uninstall(stateSaver); 
			}
		}
		#region -=Managed Code Generated=-
		/// <summary>
		/// LocalSystem needs no user account, so Username and Password stay null. Automatic start
		/// makes the SCM start the service at boot.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1							= new ServiceProcessInstaller();
			this.serviceInstaller1									= new ServiceInstaller();

			// serviceProcessInstaller1
			this.serviceProcessInstaller1.Account					= ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password					= null;
			this.serviceProcessInstaller1.Username					= null;

			// serviceInstaller1
			this.serviceInstaller1.DisplayName						= "Humanity Web Refresh Service";
			this.serviceInstaller1.ServiceName						= "WebRefresher";
			this.serviceInstaller1.StartType						= ServiceStartMode.Automatic;
			this.serviceInstaller1.AfterInstall += new InstallEventHandler(this.After_Install);

			this.Installers.AddRange(new System.Configuration.Install.Installer[] {this.serviceProcessInstaller1,
																				   this.serviceInstaller1});
		}
		#endregion
	}
}
