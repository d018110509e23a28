// Example: the library part as a caller uses it. Fills a KeepAliveWeb for the site given on the
// command line and requests its pages. Usage: mono KeepAliveExample.exe URL [PRIMARY [SECONDARY]]
using System;
using IxdeRa;

namespace KeepAliveExample
{
	static class Program
	{
		static void Main(string[] args)
		{
			KeepAliveWeb web = new KeepAliveWeb();
			web.KeepAliveWebID = "1";
			web.KeepAliveWebURL = args[0];
			web.KeepAliveWebPagePrimary = args.Length > 1 ? args[1] : "Default.aspx";
			web.KeepAliveWebPageSecondary = args.Length > 2 ? args[2] : "Default.aspx";
			foreach (string page in new string[] { web.KeepAliveWebPagePrimary, web.KeepAliveWebPageSecondary })
			{
				string url = web.KeepAliveWebURL + "/" + page;
				new AsynchWebRequest(url, true);
				Console.WriteLine("Requested " + url);
			}
		}
	}
}
