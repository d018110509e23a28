using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Xunit;

// The service's AsynchWebRequest signals through one static event, and the service tests share
// the port and the page files, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeRa.Tests
{
	/// <summary>
	/// Web server on 127.0.0.1 standing in for IIS. Records each requested path; "missing" pages
	/// answer 404; "long" pages send 3000 bytes in two writes with a pause between them;
	/// "stalled" pages send their headers and one of their two bytes, then nothing.
	/// </summary>
	sealed class PageServer : IDisposable
	{
		public const string Root = "http://127.0.0.1:8123";
		readonly HttpListener listener = new HttpListener();
		public readonly List<string> Requests = new List<string>();
		public volatile bool SecondHalfSent;

		public PageServer()
		{
			listener.Prefixes.Add(Root + "/");
			listener.Start();
			listener.BeginGetContext(Serve, null);
		}

		public string[] Requested()
		{
			lock (Requests)
			{
				return Requests.ToArray();
			}
		}

		void Serve(IAsyncResult result)
		{
			HttpListenerContext context;
			try
			{
				context = listener.EndGetContext(result);
				listener.BeginGetContext(Serve, null);
			}
			catch (Exception)
			{
				return;
			}
			string path = context.Request.Url.AbsolutePath;
			lock (Requests)
			{
				Requests.Add(path);
			}
			HttpListenerResponse response = context.Response;
			if (path.Contains("missing"))
			{
				response.StatusCode = 404;
			}
			else if (path.Contains("stalled"))
			{
				response.ContentLength64 = 2;
				response.OutputStream.Write(new byte[] { (byte)'x' }, 0, 1);
				response.OutputStream.Flush();
				return;
			}
			else if (path.Contains("long"))
			{
				byte[] half = new byte[1500];
				for (int i = 0; i < half.Length; i++)
				{
					half[i] = (byte)'x';
				}
				response.ContentLength64 = 2 * half.Length;
				response.OutputStream.Write(half, 0, half.Length);
				response.OutputStream.Flush();
				Thread.Sleep(500);
				SecondHalfSent = true;
				response.OutputStream.Write(half, 0, half.Length);
			}
			response.Close();
		}

		public void Dispose()
		{
			listener.Close();
		}
	}
}
