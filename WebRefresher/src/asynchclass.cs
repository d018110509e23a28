/*
 * Fetches a URL and waits for the result, using HttpWebRequest's asynchronous begin/end calls. The
 * AsynchWebRequest constructor starts the request and then blocks on the static allDone event
 * until the callbacks finish. RespCallback ends the response and starts the first 1024-byte read.
 * ReadCallBack appends each chunk to the RequestState's StringBuilder and chains the next read
 * until the stream returns 0 bytes. Every pending step registers TimeoutCallback on the thread
 * pool, which aborts the request after 60000 ms, and the end-of-data and error paths set allDone
 * so the constructor wakes.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.IO;
using System.Text;

namespace IxdeRa
{
    /// <summary>
    /// Per-request state passed as AsyncState through every callback. BufferRead is reused for each
    /// read, and requestData collects the decoded body.
    /// </summary>
    public class RequestState
    {
        /// <summary>
        /// Sizes BufferRead. The reads pass AsynchWebRequest.BUFFER_SIZE as their length, and that
        /// value must not exceed this buffer's length or BeginRead throws.
        /// </summary>
        const int BUFFER_SIZE = 1024;
        public StringBuilder requestData;
        public byte[] BufferRead;
        public HttpWebRequest request;
        public HttpWebResponse response;
        public Stream streamResponse;
        public RequestState()
        {
            BufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            streamResponse = null;
        }
    }
    /// <summary>
    /// Constructing an instance performs the whole fetch. The object keeps nothing of its own;
    /// everything lives in the static fields and in the RequestState.
    /// </summary>
    public class AsynchWebRequest
    {
        /// <summary>
        /// Count passed to each BeginRead; it equals RequestState's buffer length of 1024.
        /// </summary>
        const int BUFFER_SIZE = 1024;
		// (1000 milliseconds x 60 seconds = 1 minute)
		const int DefaultTimeout = 60000;
        /// <summary>
        /// Static, so the last constructor to run sets the value that all in-flight callbacks read.
        /// </summary>
        public static bool LogRequestEvents = false;
        /// <summary>
        /// One completion signal shared by all instances. It is Reset before each request, Set by
        /// RespCallback's error path or by ReadCallBack, and awaited by the constructor.
        /// </summary>
        public static ManualResetEvent allDone = new ManualResetEvent (false);

        // Abort the request if the timer fires.
        private static void TimeoutCallback (object state, bool timedOut) 
        {
            // timedOut is false when the wait handle was signalled because the operation finished
            // in time, and then nothing is done. Each registration uses executeOnlyOnce, so it
            // fires at most once.
            if (timedOut) 
            {
                // state is the HttpWebRequest passed at registration. Abort makes the pending
                // Begin call complete with an exception, which sends the callback to its catch
                // block.
                HttpWebRequest request = state as HttpWebRequest;
                if (request != null) 
                {
                    request.Abort();
                    EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest: Timed Out Request. The last request took longer than 10 seconds to respond. ");
                }
            }
        }
        /// <summary>
        /// Blocks the calling thread until the fetch finishes, fails or times out. Every exception
        /// is swallowed by the empty catch, so callers see neither the body nor any error.
        /// </summary>
        public AsynchWebRequest(string URLToRequest, bool ShouldLog) 
        {
            // Copied into the static flag before any callback can run, because the callbacks read
            // it.
            LogRequestEvents = ShouldLog;
            try
            {
                if (ShouldLog)
                {
                    EventLog.WriteEntry("WebRefresher", "AsynchWebRequest: Accessing URL: " + URLToRequest);
                }
                if (URLToRequest != null)
                {
                    // Create throws on a malformed URI, and the cast throws for a non-HTTP scheme;
                    // both end in the empty catch.
                    HttpWebRequest request  = (HttpWebRequest) WebRequest.Create(URLToRequest);
                    if (request != null)
                    {
                        // The Reset must come before BeginGetResponse, so that a fast callback's
                        // Set is not cleared afterwards.
                        allDone.Reset();
                        // Start the asynchronous request.
                        if (ShouldLog) 
                        {
                            EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest: Web Request created successfully for URL: " + URLToRequest);
                        }
                        RequestState rs   = new RequestState();
                        if(rs != null)
                        {
                            rs.request = request;
                        }
                        // The callback may run on a thread-pool thread before this call returns;
                        // rs carries the request to it.
                        IAsyncResult r = request.BeginGetResponse(new AsyncCallback(RespCallback), rs);
                        if (ShouldLog)
                        {
                            EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest: Implementing a 1 minute timeout for this request for URL: " + URLToRequest);
                        }
                        // Register the timeout callback.
                        ThreadPool.RegisterWaitForSingleObject(
                                                               r.AsyncWaitHandle,
                                                               new WaitOrTimerCallback(TimeoutCallback),
                                                               request,
                                                               DefaultTimeout,
                                                               true);
                        // Has no limit of its own. If no response arrives within 60000 ms, the
                        // timer aborts the request, EndGetResponse then throws in RespCallback,
                        // and that callback sets the event. Each read of the body is watched the
                        // same way, so a body that stalls for 60000 ms is aborted too.
                        allDone.WaitOne();
                        if (ShouldLog)
                        {
                            EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest: Releasing Resources for URL: " + URLToRequest + " and closing the connection.");
                        }
                        if(rs != null)
                        {
                            // Closes the response that RespCallback stored. On a complete read,
                            // ReadCallBack has already closed the stream.
                            rs.response.Close();
                        }
                    }
                    else
                    {
                        if (ShouldLog)
                        {
                            EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest: Web Request was not created successfully for URL: " + URLToRequest);
                        }
                    }
                }
                else
                {
                    if (ShouldLog)
                    {
                        EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest: NULL URL value was passed to function.");
                    }
                }
            }
            catch
            {
            }
            return;
        }
        /// <summary>
        /// Runs when the headers arrive or when the request is aborted. On success it hands off to
        /// ReadCallBack and leaves allDone unset; only its catch path sets it.
        /// </summary>
        private static void RespCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                if (LogRequestEvents)
                {
                    EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest.RespCallBack: Callback event triggered. Starting asynchronous read now ");
                }
                // State of request is asynchronous.
                RequestState requestState   = (RequestState) asynchronousResult.AsyncState;
                HttpWebRequest httpWebRequest       = requestState.request;
                // EndGetResponse throws WebException for an abort and for HTTP error statuses such
                // as 404. Any Response carried by that exception is closed in the catch.
                requestState.response       = (HttpWebResponse) httpWebRequest.EndGetResponse(asynchronousResult);
                Stream responseStream               = requestState.response.GetResponseStream();
                requestState.streamResponse         = responseStream;
                // Begin reading the contents of the HTML page.
                IAsyncResult readResult = responseStream.BeginRead(requestState.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), requestState);
                // Each read gets its own one-shot 60000 ms watch. The state passed is the request,
                // so a timeout aborts the whole request, not just the read.
                ThreadPool.RegisterWaitForSingleObject(readResult.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), httpWebRequest, DefaultTimeout, true);
            }
            catch (Exception e)
            {
                EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest.RespCallBack: Error in the Response CallBack " + e.Message);
                WebException webError = e as WebException;
                if ((webError != null) && (webError.Response != null))
                {
                    webError.Response.Close();
                }
                allDone.Set();
            }
        }
        /// <summary>
        /// Completes one read and then either chains the next read or finishes. A chained read
        /// returns early so the constructor keeps waiting; end of data and errors fall through to
        /// allDone.Set.
        /// </summary>
        private static void ReadCallBack(IAsyncResult asyncResult)
        {
            try
            {
                RequestState requestState       = (RequestState)asyncResult.AsyncState;
                Stream responseStream           = requestState.streamResponse;
                // EndRead returns 0 only at end of stream.
                int read                        = responseStream.EndRead( asyncResult );
                
                // We read some data.
                if (read > 0)
                {
                    // Each chunk is decoded separately as ASCII, so bytes above 127 become '?'.
                    requestState.requestData.Append(Encoding.ASCII.GetString(requestState.BufferRead, 0, read));
                    // Reusing the same buffer works because the previous chunk was already copied
                    // into requestData above.
                    IAsyncResult readResult = responseStream.BeginRead (requestState.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), requestState);
                    ThreadPool.RegisterWaitForSingleObject(readResult.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), requestState.request, DefaultTimeout, true);
                    return;
                }
                else
                {
                    if(requestState.requestData.Length > 1)
                    {
                        string stringContent = requestState.requestData.ToString();
                    }
                    if (LogRequestEvents)
                    {
                        EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest.ReadCallBack: Asynchronous Read completed. Closing response stream now ");
                    }
                    responseStream.Close();
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry ("WebRefresher", "AsynchWebRequest.ReadCallBack: Error in the Response READ CallBack " + e.Message);
            }
            // Reached at end of data and after any error, and wakes the blocked constructor.
            allDone.Set();
            return;
        }
    }
}
