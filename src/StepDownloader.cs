/*
 * Fetches one byte range of a remote file over HTTP on a background task and hands each received
 * chunk, with its file offset, to ReceivedData. Start sends the ranged request, resets the
 * counters and attaches a continuation that closes the response and reports failure or completion.
 * CrunchSpeed, called periodically by the owner, turns the byte counter into a bytes-per-second
 * figure and raises TooSlowSpeed after a long slow run. The static helpers probe a URL's total
 * length and read a whole response into memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace DownLoader
{
    /// <summary>
    /// 分段下载器，负责下载文件的一个区段
    /// </summary>
    public class StepDownloader
    {
        /// <summary>
        /// 下载任务
        /// </summary>
        public Task DownLoadTask { get; private set; }
        /// <summary>
        /// 文件内的起始位置
        /// </summary>
        public long From { get; private set; }
        /// <summary>
        /// 文件内的结束位置
        /// </summary>
        public long To { get; private set; }
        /// <summary>
        /// 当前下载速度，每秒字节数
        /// </summary>
        public double DownLoadSpeed { get; private set; }
        /// <summary>
        /// Downloads value at the last CrunchSpeed call; the difference from Downloads is the byte
        /// count for that interval.
        /// </summary>
        private int LastCrunchDownloads;
        private DateTime LastCrunchTime;
        /// <summary>
        /// Bytes received since Start, raised by the read loop and halved by CrunchSpeed.
        /// </summary>
        private int Downloads;
        /// <summary>
        /// Consecutive CrunchSpeed calls below 30000 bytes per second; any faster interval resets
        /// it.
        /// </summary>
        private int SlowTime;
        /// <summary>
        /// 下载已完成
        /// </summary>
        public bool IsCompleted => DownLoadTask?.IsCompleted ?? false;
        /// <summary>
        /// 正在下载中
        /// </summary>
        public bool IsDownloading => (DownLoadTask != null) && (
            DownLoadTask.Status == TaskStatus.Running ||
            DownLoadTask.Status == TaskStatus.WaitingToRun ||
            DownLoadTask.Status == TaskStatus.Created);
        /// <summary>
        /// 文件已取消
        /// </summary>
        public bool IsCanceled;
        /// <summary>
        /// 更新速度信息
        /// </summary>
        public void CrunchSpeed()
        {
            // For example, 90000 bytes over 3 seconds gives 30000, which is not below the
            // threshold, so SlowTime resets to 0.
            TimeSpan ts = DateTime.Now - LastCrunchTime;
            int cs = Downloads - LastCrunchDownloads;
            DownLoadSpeed = cs / ts.TotalSeconds;
            // Halving and then setting the baseline to the halved value means the next interval
            // still counts only bytes received after this call.
            Downloads /= 2;
            LastCrunchDownloads = Downloads;
            LastCrunchTime = DateTime.Now;
            if (DownLoadSpeed < 30000)
            {
                SlowTime++;
            }
            else
            {
                SlowTime = 0;
            }
            // At one call per second, more than 30 slow calls in a row means over half a minute
            // below the threshold. SlowTime is not cleared here, so the event fires again on each
            // further slow call.
            if (SlowTime > 30)
            {
                TooSlowSpeed?.Invoke(this);
            }
        }
        /// <summary>
        /// 下载失败后调用
        /// </summary>
        public event Action<StepDownloader> DownLoadFaild;
        /// <summary>
        /// 数据下载完成后调用
        /// </summary>
        public event Action<StepDownloader> DownLoadCompleted;
        /// <summary>
        /// 收到数据后深处的委托，每次收到数据都会调用，如果返回true则取消下载
        /// </summary>
        public event Func<long, byte[], bool> ReceivedData;
        /// <summary>
        /// 下载过慢调用
        /// </summary>
        public event Action<StepDownloader> TooSlowSpeed;
        /// <summary>
        /// 开始下载
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public bool Start(Uri url, long from, long to)
        {
            Stream st;
            WebResponse rsp;
            try
            {
                // A downloader whose task has not finished is not restarted.
                if (IsDownloading)
                {
                    return false;
                }
                From = from;
                To = to;
                // The request is sent synchronously with a 20-second timeout. Any exception here
                // or while opening the stream lands in the catch, and Start returns false.
                rsp = GetResponse(url, 20000, from, to);
                st = rsp.GetResponseStream();
                IsCanceled = false;
                LastCrunchTime = DateTime.Now;
                // Counters restart so the first speed figure covers only this range.
                LastCrunchDownloads = Downloads = 0;
                DownLoadTask = Task.Run(() => { DownLoadDatas(st, from); });
                DownLoadTask.ContinueWith(t =>
                {
                    st.Close();
                    st.Dispose();
                    rsp.Close();
                    rsp.Dispose();

                    // A chunk reported as already written sets IsCanceled, so a range that runs
                    // into downloaded data ends through DownLoadFaild, not DownLoadCompleted.
                    if (t.IsFaulted || IsCanceled)
                    {
                        DownLoadFaild?.Invoke(this);
                    }
                    else if (t.IsCompleted && !IsCanceled)
                    {
                        DownLoadCompleted?.Invoke(this);
                    }
                });
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static WebResponse GetResponse(Uri url, int tm, long st, long end)
        {
            HttpWebRequest req = WebRequest.CreateHttp(url);
            req.Method = "GET";
            req.Timeout = tm;
            req.KeepAlive = true;
            req.Referer = url.LocalPath;
            req.AllowAutoRedirect = true;
            // "identity" asks for an uncompressed body, so received byte counts line up with file
            // offsets.
            req.Headers.Set(HttpRequestHeader.AcceptEncoding, "identity");
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.SetCookies(url, string.Empty);
            req.UserAgent = string.Format("Mozilla/5.0 (Windows NT 10.0; WOW64) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/80.0.3987.87 Safari/537.36 SE 2.X MetaSr 1.0 rd {0}", new Random().Next(9999));
            // AddRange sends an inclusive Range header, bytes=st-end.
            req.AddRange(st, end);
            return req.GetResponse();
        }
        /// <summary>
        /// 下载所有
        /// </summary>
        /// <param name="st"></param>
        /// <returns></returns>
        public static byte[] DownloadAll(Stream st)
        {
            MemoryStream stream = new MemoryStream();
            try
            {
                byte[] buf = new byte[1024];
                int l;
                while ((l = st.Read(buf, 0, buf.Length)) > 0)
                {
                    // The size check runs before each write, so the buffer can pass 50000000 bytes
                    // by up to one 1024-byte read before the IOException is thrown.
                    if (stream.Length > 50000000) { throw new IOException("too big"); }
                    stream.Write(buf, 0, l);
                }
                byte[] res = stream.ToArray();
                stream.Dispose();
                return res;
            }
            catch (ObjectDisposedException ex)
            {
                stream.Dispose();
                throw ex;
            }
            catch (IOException ex)
            {
                stream.Dispose();
                throw ex;
            }
        }
        /// <summary>
        /// 直接获取文件长度
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public static long GetSourceLenth(Uri url, out string nm)
        {
            nm = string.Empty;
            WebResponse rsp = null;
            try
            {
                // Only bytes 0 to 1 are requested, with a 9-second timeout; the total size comes
                // from the Content-Range header.
                rsp = GetResponse(url, 9000, 0, 1);
                string rg = rsp.Headers.Get("Content-Range");
                string cd = rsp.Headers.Get("Content-Disposition");
                // For a header such as attachment; filename="a.zip", the trimmed part starting
                // with filename= is taken, its first 9 characters are cut and the quotes trimmed,
                // leaving a.zip.
                nm = cd?.Split(';').FirstOrDefault(x => x.Trim().StartsWith("filename="));
                nm = nm?.Trim().Substring(9).Trim('\"');
                //抢链没有Content-Range和Content-Disposition，需要获取经过转发后的真实链接
                if (string.IsNullOrWhiteSpace(rg))
                {
                    // Without Content-Range, the body is read as text. If it parses as HTML, the
                    // href of the a element with id download-url becomes nm.
                    var datas = Encoding.UTF8.GetString(DownloadAll(rsp.GetResponseStream()));
                    if (HtmlElement.TryParse(datas, out var eles, out var _))
                    {
                        eles = HtmlElement.GetAllElement(eles);
                        nm = eles.FirstOrDefault(x => x.TagName == "a" && x.Attributes.ContainsKey("id") && x.Attributes["id"] == "download-url").Attributes["href"];
                    }
                    // This path always ends in -1 through the catch, but nm keeps the value set
                    // above for the caller.
                    throw new Exception("无法获取文件大小");
                }
                else
                {
                    // For "bytes 0-1/12345", the part after the last slash is 12345. A non-numeric
                    // total falls back to ContentLength.
                    rg = rg.Split('/').Last();
                    rsp.Close();
                    return long.TryParse(rg, out long lenth) ? lenth : rsp.ContentLength;
                }
            }
            catch
            {
                // Any failure, including a timeout or a missing header, is reported only as -1.
                return -1;
            }
            finally
            {
                rsp?.Close();
            }
        }
        private void DownLoadDatas(Stream st, long from)
        {
            // Reads go through a reused 64 KiB buffer.
            byte[] buffer = new byte[65536];
            int len;
            while ((len = st.Read(buffer, 0, buffer.Length)) > 0)
            {
                // Each chunk is copied into its own exact-sized array because the receiver keeps
                // the array, while the buffer is overwritten by the next read.
                byte[] sb = new byte[len];
                Array.Copy(buffer, sb, len);
                if (ReceivedData?.Invoke(from, sb) == true)
                {
                    IsCanceled = true;
                    break;
                }
                from += len;
                // The offset advances per chunk, so each chunk is reported at its true position in
                // the file.
                Downloads += len;
                if (IsCanceled)
                {
                    break;
                }
            }
        }
    }
}
