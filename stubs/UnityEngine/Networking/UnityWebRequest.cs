// Stand-in for the Unity engine's API (UnityEngine.Networking.UnityWebRequest): real HTTP through System.Net.Http.HttpClient.
// The transfer runs on a worker thread; the caller polls the returned operation's isDone (or yields it from a coroutine).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        public enum Result
        {
            InProgress = 0,
            Success = 1,
            ConnectionError = 2,
            ProtocolError = 3,
            DataProcessingError = 4
        }

        static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        internal static int InFlight;     // requests sent and not done (Time paces frames to real time meanwhile)

        readonly Dictionary<string, string> m_Headers = new Dictionary<string, string>();
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        long m_Downloaded;
        long m_Length = -1;
        volatile bool m_Done;
        volatile bool m_Aborted;
        Result m_Result = Result.InProgress;
        string m_Error;

        /// <summary>
        /// The upload handler argument is dropped here, so no request body is ever sent, whereas
        /// Unity keeps it as uploadHandler and sends its data.
        /// </summary>
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandler(), null);
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }

        // Seconds before the whole request is abandoned; 0 waits for ever.
        public int timeout { get; set; }

        public bool isDone { get { return m_Done; } }
        public Result result { get { return m_Done ? m_Result : Result.InProgress; } }
        public string error { get { return m_Done ? m_Error : null; } }
        public ulong downloadedBytes { get { return (ulong)Interlocked.Read(ref m_Downloaded); } }

        // Fraction received: 0 until the length is known (or when the server sends none), 1 once done.
        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                long length = Interlocked.Read(ref m_Length);
                if (length <= 0) return 0f;
                return Mathf.Clamp01((float)((double)Interlocked.Read(ref m_Downloaded) / length));
            }
        }

        public void SetRequestHeader(string name, string value)
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request headers cannot be changed");
            m_Headers[name] = value;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin request");
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            Interlocked.Increment(ref InFlight);
            Task.Run(() => Run(m_Cancel.Token));
            return m_Operation;
        }

        async Task Run(CancellationToken token)
        {
            Result result = Result.Success;
            string error = null;
            var download = downloadHandler;
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    // HttpClient keeps content headers such as Content-Type apart from request
                    // headers, so TryAddWithoutValidation refuses them and they are silently
                    // dropped here, while Unity sends every header that was set.
                    foreach (var h in m_Headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using (var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token))
                    {
                        long? length = response.Content.Headers.ContentLength;
                        if (length.HasValue) Interlocked.Exchange(ref m_Length, length.Value);
                        if (download != null) download.Begin();
                        using (var body = await response.Content.ReadAsStreamAsync(token))
                        {
                            var buffer = new byte[81920];
                            int n;
                            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                            {
                                if (download != null) download.Receive(buffer, n);
                                Interlocked.Add(ref m_Downloaded, n);
                            }
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            result = Result.ProtocolError;
                            error = "HTTP/" + response.Version.ToString(2) + " " + (int)response.StatusCode + " " + response.ReasonPhrase;
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                result = Result.ConnectionError;
                error = m_Aborted ? "Request aborted" : "Request timeout";
            }
            catch (HttpRequestException e)
            {
                result = Result.ConnectionError;
                error = e.InnerException != null ? e.InnerException.Message : e.Message;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            try
            {
                if (download != null) download.Complete(result == Result.Success);
            }
            catch (Exception e)
            {
                if (result == Result.Success) { result = Result.DataProcessingError; error = e.Message; }
            }
            m_Result = result;
            m_Error = error;
            m_Done = true;
            Interlocked.Decrement(ref InFlight);
        }

        // Stops a transfer in flight; it ends as a ConnectionError ("Request aborted").
        public void Abort()
        {
            if (m_Done || m_Cancel == null) return;
            m_Aborted = true;
            m_Cancel.Cancel();
            SpinWait.SpinUntil(() => m_Done, 5000);
        }

        public void Dispose()
        {
            Abort();
            if (downloadHandler != null) downloadHandler.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        internal UnityWebRequest webRequest { get; private set; }

        public override bool isDone { get { return webRequest.isDone; } }
    }
}
