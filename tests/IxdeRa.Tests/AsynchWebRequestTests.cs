/*
 * Runs the same two checks against both AsynchWebRequest classes: the library's, reached through
 * the extern alias Library, and the service's own in this namespace. One check needs a request to
 * read a page sent in two parts to its end. The other needs each failing request to return within
 * a time limit instead of hanging.
 */
extern alias Library;
using System;
using System.Threading.Tasks;
using Xunit;

namespace IxdeRa.Tests
{
	/// <summary>
	/// The page request of each part: the library's and the service's own AsynchWebRequest.
	/// </summary>
	public class AsynchWebRequestTests
	{
		static void ReadsLongPageToTheEnd(Action<string> request)
		{
			using (PageServer server = new PageServer())
			{
				request(PageServer.Root + "/long.aspx");
				// PageServer sets SecondHalfSent only after its 500 ms pause, so the flag being
				// true once request returns shows that the request did not return on the first
				// 1500 bytes.
				Assert.True(server.SecondHalfSent);
				Assert.Equal(new[] { "/long.aspx" }, server.Requested());
			}
		}

		static void FailureReturns(Action<string> request)
		{
			using (PageServer server = new PageServer())
			{
				// Each request runs on a pool thread, so a hang fails the Wait limit instead of
				// blocking the test run; the cases are a 404, port 1 and a null URL.
				Assert.True(Task.Run(() => request(PageServer.Root + "/missing.aspx")).Wait(10000));
				Assert.True(Task.Run(() => request("http://127.0.0.1:1/Default.aspx")).Wait(10000));
				Assert.True(Task.Run(() => request(null)).Wait(10000));
				// Aborted once no byte has come for 60 s.
				Assert.True(Task.Run(() => request(PageServer.Root + "/stalled.aspx")).Wait(70000));
			}
		}

		[Fact]
		public void LibraryRequestReadsLongPageToTheEnd()
		{
			ReadsLongPageToTheEnd(url => new Library::IxdeRa.AsynchWebRequest(url, false));
		}

		[Fact]
		public void LibraryRequestReturnsOnFailure()
		{
			FailureReturns(url => new Library::IxdeRa.AsynchWebRequest(url, false));
		}

		[Fact]
		public void ServiceRequestReadsLongPageToTheEnd()
		{
			ReadsLongPageToTheEnd(url => new AsynchWebRequest(url, false));
		}

		[Fact]
		public void ServiceRequestReturnsOnFailure()
		{
			FailureReturns(url => new AsynchWebRequest(url, false));
		}
	}
}
