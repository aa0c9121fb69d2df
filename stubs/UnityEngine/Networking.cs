// Stand-in for UnityEngine.Networking's UnityWebRequest and download handlers, handing on to HttpClient (the real engine can't be had here).
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable { public void Dispose() { } }

    public abstract class DownloadHandler : IDisposable
    {
        internal readonly object m_lock = new object();
        internal abstract bool Receive(byte[] buffer, int count);
        internal virtual void ContentLength(ulong length) { }
        internal virtual string Complete() => null;
        public virtual void Dispose() { }
    }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        readonly byte[] m_buffer;
        protected DownloadHandlerScript() { m_buffer = new byte[65536]; }
        protected DownloadHandlerScript(byte[] preallocatedBuffer) { m_buffer = preallocatedBuffer; }
        internal int ChunkSize => m_buffer.Length;
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        internal override bool Receive(byte[] buffer, int count)
        {
            Array.Copy(buffer, m_buffer, count);
            return ReceiveData(m_buffer, count);
        }
        internal override void ContentLength(ulong length) => ReceiveContentLengthHeader(length);
        internal override string Complete() { CompleteContent(); return null; }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly MemoryStream m_data = new MemoryStream();
        readonly AudioType m_type;
        readonly string m_uri;
        AudioClip m_clip;
        /// <summary>
        /// streamAudio is stored but never read in this stub. In Unity it makes the downloaded clip
        /// stream instead of being fully decoded first.
        /// </summary>
        public bool streamAudio { get; set; }
        public DownloadHandlerAudioClip(string uri, AudioType audioType) { m_uri = uri; m_type = audioType; }
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.m_clip;
        internal override bool Receive(byte[] buffer, int count) { m_data.Write(buffer, 0, count); return true; }
        /// <summary>
        /// Only RIFF/WAVE data with PCM or float samples decodes here, and anything else ends the
        /// request as DataProcessingError. Unity's DownloadHandlerAudioClip also decodes other
        /// audio types, such as Ogg Vorbis and MP3.
        /// </summary>
        internal override string Complete()
        {
            m_clip = WavDecoder.Decode(m_data.ToArray(), Path.GetFileNameWithoutExtension(new Uri(m_uri).AbsolutePath));
            return m_clip == null ? "Audio of type " + m_type + " can't be decoded here (only PCM/float WAV)." : null;
        }
    }

    static class WavDecoder
    {
        internal static AudioClip Decode(byte[] b, string name)
        {
            if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
            int pos = 12, format = 0, channels = 0, rate = 0, bits = 0;
            while (pos + 8 <= b.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt " && size >= 16) { format = BitConverter.ToInt16(b, body); channels = BitConverter.ToInt16(b, body + 2); rate = BitConverter.ToInt32(b, body + 4); bits = BitConverter.ToInt16(b, body + 14); }
                else if (id == "data" && channels > 0 && bits >= 8)
                {
                    int bytesPer = bits / 8, count = size / bytesPer;
                    var samples = new float[count - count % channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int o = body + i * bytesPer;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | b[o + 1] << 8 | (sbyte)b[o + 2] << 16)) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    if (format != 1 && format != 3 && format != -2) return null;
                    var clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation m_op;
        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone => m_op != null && m_op.isDone;

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent.");
            m_op = new UnityWebRequestAsyncOperation { webRequest = this };
            // The request runs on a thread-pool task, so ReceiveData, ReceiveContentLengthHeader
            // and CompleteContent run off the main thread. Unity calls these callbacks on the main
            // thread.
            Task.Run(Run);
            return m_op;
        }

        volatile bool m_aborted;
        public void Abort() { m_aborted = true; m_cancel.Cancel(); }

        async Task Run()
        {
            try
            {
                if (timeout > 0) m_cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                var uri = new Uri(url);
                if (uri.IsFile) { await Deliver(new MemoryStream(File.ReadAllBytes(uri.LocalPath)), null); }
                else
                {
                    using var handler = new HttpClientHandler { AllowAutoRedirect = redirectLimit > 0 };
                    if (redirectLimit > 0) handler.MaxAutomaticRedirections = redirectLimit;
                    using var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
                    // The request is sent with no body: uploadHandler is never read, whereas Unity
                    // sends the upload handler's data.
                    using var response = await client.SendAsync(new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), uri), HttpCompletionOption.ResponseHeadersRead, m_cancel.Token);
                    using var body = await response.Content.ReadAsStreamAsync(m_cancel.Token);
                    await Deliver(body, (ulong?)response.Content.Headers.ContentLength);
                    if (result == Result.InProgress && !response.IsSuccessStatusCode) { result = Result.ProtocolError; error = "HTTP/1.1 " + (int)response.StatusCode + " " + response.ReasonPhrase; }
                }
                if (result == Result.InProgress && downloadHandler != null)
                {
                    string failed;
                    lock (downloadHandler.m_lock) failed = downloadHandler.Complete();
                    if (failed != null) { result = Result.DataProcessingError; error = failed; }
                }
                if (result == Result.InProgress) result = Result.Success;
            }
            catch (Exception e)
            {
                if (result == Result.InProgress) { result = Result.ConnectionError; error = m_cancel.IsCancellationRequested ? (m_aborted ? "Request aborted" : "Request timeout") : e.GetBaseException().Message; }
            }
            m_op.Complete();
        }

        async Task Deliver(Stream body, ulong? length)
        {
            if (downloadHandler == null) return;
            if (length.HasValue) lock (downloadHandler.m_lock) downloadHandler.ContentLength(length.Value);
            var buffer = new byte[downloadHandler is DownloadHandlerScript s ? Math.Max(1, s.ChunkSize) : 65536];
            int n;
            while ((n = await body.ReadAsync(buffer, 0, buffer.Length, m_cancel.Token)) > 0)
            {
                bool go;
                lock (downloadHandler.m_lock) go = downloadHandler.Receive(buffer, n);
                if (!go) { result = Result.DataProcessingError; error = "Download aborted by the download handler"; return; }
            }
        }

        public void Dispose()
        {
            if (m_op != null && !m_op.isDone) Abort();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }
}
