// Stand-in for the Unity engine: UnityEngine.Networking's UnityWebRequest, run for real over HttpClient (and file:// from disk).
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
        internal void Finish() => Complete();
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        static readonly HttpClient s_Http = new HttpClient(new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        UnityWebRequestAsyncOperation _op;
        long _received, _expected = -1;
        volatile bool _done;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET) { downloadHandler = new DownloadHandlerBuffer() };

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        /// Seconds; 0 waits for ever.
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => _done;
        public ulong downloadedBytes => (ulong)Interlocked.Read(ref _received);
        public float downloadProgress
        {
            get
            {
                if (_done) return 1f;
                long total = Interlocked.Read(ref _expected);
                return total > 0 ? Mathf.Clamp01((float)Interlocked.Read(ref _received) / total) : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_op != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its field cannot be changed");
            if (string.IsNullOrEmpty(url)) throw new ArgumentException("Cannot send a request without a URL");
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) throw new ArgumentException("Cannot parse the URL: " + url);
            _op = new UnityWebRequestAsyncOperation { webRequest = this };
            var op = _op;
            Task.Run(() => Run(uri)).ContinueWith(t =>
            {
                var (res, code, err) = t.IsCompletedSuccessfully ? t.Result : (Result.ConnectionError, 0L, t.Exception?.GetBaseException().Message ?? "Request aborted");
                if (res != Result.Success && downloadHandler is DownloadHandlerFile f && f.removeFileOnAbort && res != Result.ProtocolError) f.Remove();
                UnityStandIn.Player.Post(() =>
                {
                    result = res; responseCode = code; error = res == Result.Success ? null : err;
                    _done = true;
                    op.Finish();
                });
            });
            return op;
        }

        async Task<(Result, long, string)> Run(Uri uri)
        {
            var dh = downloadHandler;
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
                if (timeout > 0) cts.CancelAfter(TimeSpan.FromSeconds(timeout));
                if (uri.IsFile)
                {
                    if (!File.Exists(uri.LocalPath)) return (Result.ConnectionError, 0, "Cannot connect to destination host");
                    using var fs = File.OpenRead(uri.LocalPath);
                    Interlocked.Exchange(ref _expected, fs.Length);
                    await Pump(fs, dh, cts.Token);
                    dh?.Finish();
                    return (Result.Success, 200, null);
                }
                using var msg = new HttpRequestMessage(new HttpMethod(method ?? kHttpVerbGET), uri);
                using var resp = await s_Http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                long code = (long)resp.StatusCode;
                if (resp.Content.Headers.ContentLength is long len) Interlocked.Exchange(ref _expected, len);
                using (var body = await resp.Content.ReadAsStreamAsync(cts.Token)) await Pump(body, dh, cts.Token);
                dh?.Finish();
                if (code >= 400) return (Result.ProtocolError, code, $"HTTP/1.1 {code} {resp.ReasonPhrase}");
                return (Result.Success, code, null);
            }
            catch (OperationCanceledException)
            {
                dh?.Finish();
                return (Result.ConnectionError, 0, _cancel.IsCancellationRequested ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                dh?.Finish();
                bool dns = e.InnerException is System.Net.Sockets.SocketException se && (se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound || se.SocketErrorCode == System.Net.Sockets.SocketError.TryAgain || se.SocketErrorCode == System.Net.Sockets.SocketError.NoData);
                return (Result.ConnectionError, 0, dns ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            catch (IOException e)
            {
                dh?.Finish();
                return (Result.ConnectionError, 0, e.Message);
            }
        }

        async Task Pump(Stream from, DownloadHandler dh, CancellationToken ct)
        {
            var buf = new byte[81920];
            int n;
            while ((n = await from.ReadAsync(buf, 0, buf.Length, ct)) > 0)
            {
                dh?.Receive(buf, n);
                Interlocked.Add(ref _received, n);
            }
        }

        public void Abort() { if (!_done) _cancel.Cancel(); }

        public void Dispose()
        {
            Abort();
            downloadHandler?.Dispose();
        }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public bool isDone { get; private set; }
        public virtual byte[] data => null;
        public virtual string text { get { var d = data; return d == null ? null : System.Text.Encoding.UTF8.GetString(d); } }
        internal abstract void Receive(byte[] buffer, int count);
        internal virtual void Finish() { isDone = true; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream _buffer = new MemoryStream();
        public override byte[] data { get { lock (_buffer) return _buffer.ToArray(); } }
        internal override void Receive(byte[] buffer, int count) { lock (_buffer) _buffer.Write(buffer, 0, count); }
    }

    /// Writes the body straight to the file as it arrives.
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;
        FileStream _file;
        public DownloadHandlerFile(string path) { _path = path; }
        /// <summary>
        /// The first Receive opens the file with FileMode.Create, which empties any existing file
        /// even when append is true, so earlier contents are lost; Unity appends in that case.
        /// </summary>
        public DownloadHandlerFile(string path, bool append) { _path = path; if (!append && File.Exists(path)) File.Delete(path); }
        public bool removeFileOnAbort { get; set; }
        internal override void Receive(byte[] buffer, int count)
        {
            lock (this)
            {
                if (_file == null) { var dir = Path.GetDirectoryName(Path.GetFullPath(_path)); Directory.CreateDirectory(dir); _file = new FileStream(_path, FileMode.Create, FileAccess.Write); }
                _file.Write(buffer, 0, count);
            }
        }
        internal override void Finish()
        {
            lock (this)
            {
                if (_file == null) { try { File.WriteAllBytes(_path, new byte[0]); } catch (IOException) { } }
                _file?.Dispose(); _file = null;
            }
            base.Finish();
        }
        internal void Remove() { lock (this) { _file?.Dispose(); _file = null; try { File.Delete(_path); } catch (IOException) { } } }
        public override void Dispose() { lock (this) { _file?.Dispose(); _file = null; } }
    }

    /// Keeps the bytes; the texture has the image's size (read from a PNG or JPEG header) and blank pixels.
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly MemoryStream _buffer = new MemoryStream();
        Texture2D _texture;
        public DownloadHandlerTexture() { }
        /// <summary>
        /// The readable flag is ignored, and the texture's pixels stay blank either way, where
        /// Unity decodes the image.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
        public override byte[] data { get { lock (_buffer) return _buffer.ToArray(); } }
        internal override void Receive(byte[] buffer, int count) { lock (_buffer) _buffer.Write(buffer, 0, count); }
        public Texture2D texture
        {
            get
            {
                if (_texture == null && isDone && ImageSize(data, out int w, out int h)) _texture = new Texture2D(w, h);
                return _texture;
            }
        }
        public static Texture2D GetContent(UnityWebRequest www) => (www?.downloadHandler as DownloadHandlerTexture)?.texture;

        static bool ImageSize(byte[] b, out int w, out int h)
        {
            w = h = 0;
            if (b == null) return false;
            if (b.Length >= 24 && b[0] == 137 && b[1] == 80 && b[2] == 78 && b[3] == 71)
            {
                w = b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19]; h = b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
                return w > 0 && h > 0;
            }
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
                for (int i = 2; i + 9 < b.Length;)
                {
                    if (b[i] != 0xFF) { i++; continue; }
                    byte m = b[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        h = b[i + 5] << 8 | b[i + 6]; w = b[i + 7] << 8 | b[i + 8];
                        return w > 0 && h > 0;
                    }
                    i += 2 + (b[i + 2] << 8 | b[i + 3]);
                }
            return false;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET) { downloadHandler = new DownloadHandlerTexture(!nonReadable) };
    }
}
