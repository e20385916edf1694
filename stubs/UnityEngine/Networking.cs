// Stand-in of Unity's engine (UnityEngine.Networking): real HTTP through HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal byte[] bytes = new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        // The host runs frames faster than real time, so a request lands by the next frame, as one
        // to a near server does in Unity.
        public override bool isDone { get => ((IAsyncResult)task).AsyncWaitHandle.WaitOne(); internal set { } }
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        private static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { UseProxy = false });
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private readonly string url, method;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;

        public void SetRequestHeader(string name, string value) { headers[name] = value; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            return new UnityWebRequestAsyncOperation { task = Send() };
        }

        private async Task Send()
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null && uploadHandler.data != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.data);
                if (headers.TryGetValue("Content-Type", out var type)) message.Content.Headers.TryAddWithoutValidation("Content-Type", type);
            }
            foreach (var h in headers)
                if (h.Key != "Content-Type") message.Headers.TryAddWithoutValidation(h.Key, h.Value);
            using (var cancel = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromSeconds(100)))
            {
                try
                {
                    using (var response = await client.SendAsync(message, cancel.Token).ConfigureAwait(false))
                    {
                        responseCode = (long)response.StatusCode;
                        var body = await response.Content.ReadAsByteArrayAsync(cancel.Token).ConfigureAwait(false);
                        if (downloadHandler != null) downloadHandler.bytes = body;
                        result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    }
                }
                catch (Exception e) when (e is HttpRequestException || e is OperationCanceledException)
                {
                    result = Result.ConnectionError;
                }
            }
        }

        public void Dispose() { }
    }
}
