using System;
using System.Net;
using System.IO;
using System.Threading;
using System.Text;
using System.Diagnostics;

namespace IxdeRa
{
    public class AsynchWebRequest
    {
        /// <summary>
        /// Static and overwritten by each constructor, so the callbacks log according to the most
        /// recent caller rather than their own request.
        /// </summary>
        public static bool LogRequestEvents;

		/// <summary>
		/// One static event is shared by every instance, so concurrent requests from different
		/// threads can reset or release each other's wait.
		/// </summary>
		public static ManualResetEvent threadCompletionEvent = new ManualResetEvent (false);

        private const int BUFFER_SIZE = 1024;   // Max read in a single pass of read call backs

        


         // Timeout callback
        // If the request in AsynchWebRequest STALLS for longer than DefaultTimeout value, the following TimeoutCallback fires
        // We was to abort the stalled request by closing the HttpWebRequest object and kill the read processing
        //
        private const int DefaultTimeout						= 60*1000;			// 60 seconds timeout

        /// <summary>
        /// Registered with executeOnlyOnce true, so this runs once per wait: timedOut is true only
        /// when the response or a read's wait handle stays unsignaled for DefaultTimeout, 60000 ms.
        /// </summary>
        private static void TimeoutCallback( object state, bool timedOut )
        {
            if ( timedOut )
            {
                HttpWebRequest request = state as HttpWebRequest;
                if ( request != null )
                {
                    request.Abort();
					// The text says 10 seconds while DefaultTimeout is 60*1000 ms.
					EventLog.WriteEntry ("SytaTo", "AsynchWebRequest: Timed Out Request. The last request took longer than 10 seconds to respond. ");
                }
            }
        }

        public AsynchWebRequest(string URLToRequest, bool ShouldLog)
        {
            LogRequestEvents = ShouldLog;

            // Crash protection - wrap everything in a big try/catch

            try
            {       // crash protection

                if (ShouldLog)
                {
					EventLog.WriteEntry ("SytaTo", "AsynchWebRequest: Accessing URL: " + URLToRequest);
                }

                // Check the URLToRequest value - if NULL, probably a logic error in the caller

                if (URLToRequest != null)
                {
                    // Create a temporary web request callout sequence

                    HttpWebRequest requestTemp = (HttpWebRequest)WebRequest.Create(URLToRequest);

                    if (requestTemp != null)
                    {
                        if (ShouldLog)
                        {
							EventLog.WriteEntry ("SytaTo", "AsynchWebRequest: Web Request created successfully for URL: " + URLToRequest);
                        }

                        // Create the state object used for request processing

                        CurrentRequestState currentState = new CurrentRequestState();

                        if (currentState != null)
                        {
                            // Hook the temporary request object into AyschWebRquest request state object (currentState)

                            currentState.request = requestTemp;
                        }

                        // Clear any completion signal left over from a previous request

                        threadCompletionEvent.Reset();

                        // Start the asynch request here for the web response 

                        System.IAsyncResult responseHandle = requestTemp.BeginGetResponse(new AsyncCallback(asynchResponseCallback), currentState);

                       if (ShouldLog)
                        {
							EventLog.WriteEntry ("SytaTo", "AsynchWebRequest: Implementing a 1 minute timeout for this request for URL: " + URLToRequest);
                        }

                        // Hook up the timeout call back for failed requests BEFORE doing anything on this thread

                        ThreadPool.RegisterWaitForSingleObject(responseHandle.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), requestTemp, DefaultTimeout, true);

                        // Blocks the constructor until one of the callbacks sets the event; the
                        // timeout does not set it, it only aborts the request, and the abort then
                        // makes the pending end call throw so a callback still signals.
                        threadCompletionEvent.WaitOne();

                        if (ShouldLog)
                        {
							EventLog.WriteEntry ("SytaTo", "AsynchWebRequest: Releasing Resources for URL: " + URLToRequest + " and closing the connection." );
                        }

                        // currentState is never null here, but response is null when
                        // EndGetResponse failed, so Close throws and the empty catch swallows it.
                        if (currentState != null)
                        {
                            // Relase resources at the conclusion of the request

                            currentState.response.Close();
                        }
                    }
                    else
                    {
                        if (ShouldLog)
                        {
                            EventLog.WriteEntry("SytaTo", "AsynchWebRequest: Web Request was not created successfully for URL: " + URLToRequest);
                        }
                    }
                }
                else
                {
                    if (ShouldLog)
                    {
						EventLog.WriteEntry ("SytaTo", "AsynchWebRequest: NULL URL value was passed to function.");
                    }
                }

            }
            catch
            {
            }


        }


        private static void asynchResponseCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                if (LogRequestEvents)
                {
					EventLog.WriteEntry ("SytaTo", "AsynchWebRequest.asynchResponseCallback: Callback event triggered. Starting asynchronous read now ");
                }

                CurrentRequestState requestState = (CurrentRequestState)asynchronousResult.AsyncState;
                HttpWebRequest request = requestState.request;

                // Throws for a transport failure, an abort or a non-success HTTP status; the catch
                // below then signals completion with response still null.
                requestState.response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                Stream responseStream = requestState.response.GetResponseStream();
                requestState.asynchResponseStream = responseStream;

                // Reads at most BUFFER_SIZE bytes; this must not exceed the buffer length set in
                // CurrentRequestState, which is also 1024.
                System.IAsyncResult readHandle = responseStream.BeginRead(requestState.workReadBuffer, 0, BUFFER_SIZE, new AsyncCallback(asynchCallBack), requestState);
                ThreadPool.RegisterWaitForSingleObject(readHandle.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), request, DefaultTimeout, true);

            }

            catch (Exception e)
            {
				EventLog.WriteEntry ("SytaTo", "AsynchWebRequest.asynchResponseCallback: Error in the Response CallBack " + e.Message);
                // A non-success status carries a response of its own, which holds the connection
                // until closed.
                WebException webError = e as WebException;
                if ((webError != null) && (webError.Response != null))
                {
                    webError.Response.Close();
                }
                // Without this set the constructor would block indefinitely when the response
                // could not be obtained.
                threadCompletionEvent.Set();

            }

        }





        private static void asynchCallBack(IAsyncResult asyncResult)
        {
            try
            {
                // An asynch callback on a multi-byte read. This occurs each time there is a read. Read every byte
                //		and smack it into the return string

                CurrentRequestState requestState = (CurrentRequestState)asyncResult.AsyncState;
                Stream responseStream = requestState.asynchResponseStream;

                int bytesRead = responseStream.EndRead(asyncResult);

                // Zero bytes marks the end of the stream; any positive count chains another read,
                // so a long body takes several callbacks, e.g. 2500 bytes arrive as 1024, 1024 and
                // 452.
                if (bytesRead > 0)
                {
                    // Append the incoming bytes to the request data as ASCII text

                    requestState.requestData.Append(Encoding.ASCII.GetString(requestState.workReadBuffer, 0, bytesRead));

                    // Fire off the next read from the response stream

                    System.IAsyncResult readHandle = responseStream.BeginRead(requestState.workReadBuffer, 0, BUFFER_SIZE, new AsyncCallback(asynchCallBack), requestState);
                    ThreadPool.RegisterWaitForSingleObject(readHandle.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), requestState.request, DefaultTimeout, true);
                    // Returning here skips the completion signal, so the waiting constructor stays
                    // blocked until the final zero-length read.
                    return;
                }


                // A body of a single character is not converted; contents is local and is
                // discarded.
                if (requestState.requestData.Length > 1)
                {
                    string contents = requestState.requestData.ToString();
                }

                if (LogRequestEvents)
                {
					EventLog.WriteEntry ("SytaTo", "AsynchWebRequest.asynchCallBack: Asynchronous Read completed. Closing response stream now ");
                }

                // Only the stream is closed here; the response itself is closed by the constructor
                // after the wait returns.
                responseStream.Close();

            }
            catch (Exception e)
            {
				// Any read failure still falls through to the Set below, so the constructor never
				// waits forever on an error.
				EventLog.WriteEntry ("SytaTo", "AsynchWebRequest.asynchCallBack: Error in the Asynchronous Request READ CallBack " + e.Message);

            }

            // Signal completion of the requests

            threadCompletionEvent.Set();

        }


    }

		/// <summary>
		/// Holds everything one request passes between callbacks through AsyncState; one instance
		/// per request.
		/// </summary>
		public class CurrentRequestState
		{        
			private const int BUFFER_SIZE	= 1024;

			public StringBuilder		 requestData;          // Message data for the request
			public byte[]                workReadBuffer;       // Buffer for each asynchronous read
			public HttpWebRequest		 request;              // The Web request object
			public System.Net.HttpWebResponse response;             // The response to the web request
			public Stream                asynchResponseStream; // Stream to be read asynchonously  


			// Initialize state object
			public CurrentRequestState()
			{
				// Sized to match AsynchWebRequest.BUFFER_SIZE; the two constants must stay equal.
				workReadBuffer			= new byte[BUFFER_SIZE];
				requestData				= new StringBuilder( "" );
				request					= null;
				asynchResponseStream	= null;
			}     


		}


}
