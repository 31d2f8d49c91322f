/*
 * Serves registered byte arrays and HTML pages over HTTP on a free loopback port, one thread-pool
 * task per request. A file request honours a "bytes=from-to" Range header by sending 206 with
 * Content-Range. Optionally it adds a Content-Disposition name and sleeps after each 64 KB write.
 * Segments counts range requests so tests can see how a download was split, and Dispose closes the
 * listener, which ends the accept loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DownLoader.Tests
{
    /// <summary>
    /// 测试用的替身 Web 服务器：127.0.0.1 上的 HttpListener，按 Range 以 206 和 Content-Range 回应文件，
    /// 可带 Content-Disposition，可放慢回应，也可提供忽略 Range 的 html 页面。
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();
        private readonly ConcurrentDictionary<string, (byte[] Data, string Name)> Files = new ConcurrentDictionary<string, (byte[], string)>();
        private readonly ConcurrentDictionary<string, string> Pages = new ConcurrentDictionary<string, string>();
        private int segments;
        /// <summary>
        /// 每发送 64 KB 后等待的毫秒数
        /// </summary>
        public int Delay { get; set; }
        /// <summary>
        /// 收到的区段请求数（不含 0-1 的长度探测）
        /// </summary>
        public int Segments => Volatile.Read(ref segments);
        public string Root { get; }

        public LoopbackServer()
        {
            // Binding a TcpListener to port 0 lets the OS pick a free port. The listener is
            // stopped at once so HttpListener can take that port.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            Root = $"http://127.0.0.1:{((IPEndPoint)tcp.LocalEndpoint).Port}/";
            tcp.Stop();
            Listener.Prefixes.Add(Root);
            Listener.Start();
            Task.Run(Loop);
        }

        public Uri AddFile(string path, byte[] data, string name = null)
        {
            Files[path] = (data, name);
            return new Uri(Root + path.TrimStart('/'));
        }

        public Uri AddPage(string path, string html)
        {
            Pages[path] = html;
            return new Uri(Root + path.TrimStart('/'));
        }

        private async Task Loop()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose has closed the listener. Returning there
                // ends the loop.
                try { ctx = await Listener.GetContextAsync(); } catch { return; }
                // Each request is served on its own task, so a slowed-down segment does not hold
                // up other requests.
                _ = Task.Run(() => Serve(ctx));
            }
        }

        private void Serve(HttpListenerContext ctx)
        {
            var rsp = ctx.Response;
            try
            {
                var path = ctx.Request.Url.AbsolutePath;
                if (Pages.TryGetValue(path, out var html))
                {
                    var page = Encoding.UTF8.GetBytes(html);
                    rsp.ContentType = "text/html";
                    rsp.OutputStream.Write(page, 0, page.Length);
                    return;
                }
                if (!Files.TryGetValue(path, out var f))
                {
                    rsp.StatusCode = 404;
                    return;
                }
                long len = f.Data.Length;
                // Example: "bytes=100-" gives from 100 and to len−1. "bytes=0-999999" on a
                // 300,000-byte file is clamped to 299,999. With no Range header, the whole file is
                // sent with status 200.
                var m = Regex.Match(ctx.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d*)");
                long from = m.Success ? long.Parse(m.Groups[1].Value) : 0;
                long to = m.Success && m.Groups[2].Length > 0 ? Math.Min(long.Parse(m.Groups[2].Value), len - 1) : len - 1;
                // Also covers a start at or beyond the end of the file.
                if (from > to)
                {
                    rsp.StatusCode = 416;
                    return;
                }
                if (f.Name != null) { rsp.AddHeader("Content-Disposition", $"attachment; filename=\"{f.Name}\""); }
                if (m.Success)
                {
                    rsp.StatusCode = 206;
                    rsp.AddHeader("Content-Range", $"bytes {from}-{to}/{len}");
                }
                // A range ending at byte 1 or earlier, such as the 0-1 length probe, is not
                // counted as a segment.
                if (to > 1) { Interlocked.Increment(ref segments); }
                rsp.ContentLength64 = to - from + 1;
                // Writes in 64 KB steps so Delay slows the transfer evenly. For example, 3,000,000
                // bytes take 46 writes.
                for (long i = from; i <= to; i += 65536)
                {
                    rsp.OutputStream.Write(f.Data, (int)i, (int)Math.Min(65536, to + 1 - i));
                    if (Delay > 0) { Thread.Sleep(Delay); }
                }
            }
            catch
            {
                // 分段写完已有数据后客户端会提前断开
            }
            finally
            {
                // The response is closed even after an error. Close can itself throw once the
                // client has gone.
                try { rsp.Close(); } catch { }
            }
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
