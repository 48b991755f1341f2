// Stand-in for UnityEngine.Networking.UnityWebRequest: a real HTTP GET.
using System;
using System.Net.Http;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
        public byte[] data { get; internal set; }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        public string url { get; set; }
        public string error { get; private set; }
        public bool isNetworkError { get; private set; }
        public bool isHttpError { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode { get; private set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();

        public static UnityWebRequest Get(string uri) { return new UnityWebRequest { url = uri }; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            client.GetAsync(url).ContinueWith(t =>
            {
                try
                {
                    HttpResponseMessage r = t.Result;
                    responseCode = (long)r.StatusCode;
                    downloadHandler.data = r.Content.ReadAsByteArrayAsync().Result;
                    downloadHandler.text = System.Text.Encoding.UTF8.GetString(downloadHandler.data);
                    if (!r.IsSuccessStatusCode) { isHttpError = true; error = "HTTP/1.1 " + responseCode + " " + r.ReasonPhrase; }
                }
                catch (Exception e)
                {
                    isNetworkError = true;
                    error = (e.InnerException ?? e).Message;
                }
                isDone = true;
                op.done = true;
            });
            return op;
        }
        public void Dispose() { }
    }
}
