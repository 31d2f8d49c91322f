/*
 * Downloads one remote file into a cache file using up to 20 concurrent ranged requests, then
 * moves it to a free name in the download folder. A one-second timer drives the work. On each tick
 * while running, it tries to start one more StepDownloader on the next free gap reported by the
 * FileWriter. Each tick also recomputes every downloader's speed, raises a progress event, and
 * asks the writer to write queued chunks and save its map. Downloaders hand their chunks to
 * FileWriter.SubmitData, and a downloader leaves the list when it fails or stays too slow. Once
 * the recorded ranges add up to the cache length, the cache file is renamed and its map file
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;

namespace DownLoader
{
    /// <summary>
    /// 下载器，
    /// </summary>
    public class FileDownloader : IDisposable
    {
        /// <summary>
        /// Active range downloaders. The list is locked on add and remove because start tasks and
        /// downloader continuations change it from other threads.
        /// </summary>
        private readonly List<StepDownloader> DownloadTasks = new List<StepDownloader>();
        private readonly Timer UpdateTimer;
        private readonly FileWriter LocakFileWriter;
        /// <summary>
        /// The start attempt in flight from AutoStartNewDownload. At most one runs at a time, so
        /// several ticks never start downloaders at once.
        /// </summary>
        private Task NewDownloadStartTask;

        /// <summary>
        /// 获取或设定下载地址
        /// </summary>
        public Uri SrcUri { get; set; }
        /// <summary>
        /// 当下载地址更新后
        /// </summary>
        public event Action<string> UrlChanged;
        /// <summary>
        /// 下载文件名
        /// </summary>
        public string FileName { get; }
        /// <summary>
        /// 缓存文件保存路径
        /// </summary>
        public string CacheFilePath => Path.Combine(DownloadPath.FullName, FileName + CacheFileExtern);
        /// <summary>
        /// 下载完成后会移动文件至该地址
        /// </summary>
        public string CompleteFilePath { get; private set; }
        /// <summary>
        /// 缓存的记录信息保存路径
        /// </summary>
        public string MapFilePath => Path.Combine(DownloadPath.FullName, FileName + MapFileExtern);
        /// <summary>
        /// 下载存放的文件夹地址
        /// </summary>
        public DirectoryInfo DownloadPath { get; }
        /// <summary>
        /// 状态发送更新时调用
        /// </summary>
        public event Action<double, string> StatueUpdated;
        /// <summary>
        /// 下载地址出现问题时调用
        /// </summary>
        public event Action<FileDownloader> UrlInvalid;
        /// <summary>
        /// 下载完成后调用
        /// </summary>
        public event Action<FileDownloader> DownloadCompleted;
        /// <summary>
        /// 用来下载的线程数量
        /// </summary>
        public int RunningThreadCount => DownloadTasks.Count(x => x.IsDownloading);
        /// <summary>
        /// 当前下载的文件的总大小
        /// </summary>
        public long FileSize => LocakFileWriter.FileLenth;
        /// <summary>
        /// 已经完成的下载的总大小
        /// </summary>
        public long DownLoads => LocakFileWriter.DownLoads;
        /// <summary>
        /// 当前下载的速率
        /// </summary>
        public double DownLoadSpeed => DownloadTasks.Sum(x => x.DownLoadSpeed);
        /// <summary>
        /// 当前下载任务的创建时间
        /// </summary>
        public DateTime CreateTime { get; }
        /// <summary>
        /// 获取当前下载的进度映射表
        /// </summary>
        public KeyValuePair<long, long>[] FileMap => LocakFileWriter.Maps;
        /// <summary>
        /// 当前是否在继续下载
        /// </summary>
        public bool IsRunning { get; private set; } = false;
        /// <summary>
        /// 删除和释放资源
        /// </summary>
        public void Dispose()
        {
            // Closing the writer first makes FileSize return 0 and stops Start from setting
            // IsRunning again.
            LocakFileWriter.Dispose();
            UpdateTimer.Stop();
            UpdateTimer.Dispose();
        }
        /// <summary>
        /// 删除所有的缓存文件
        /// </summary>
        public void DeleteCache()
        {
            // The cache stream is closed before the files are deleted, so neither file is still
            // held open by this object.
            Dispose();
            if (File.Exists(CacheFilePath))
            {
                File.Delete(CacheFilePath);
            }
            if (File.Exists(MapFilePath))
            {
                File.Delete(MapFilePath);
            }
        }
        /// <summary>
        /// 创建一个下载对象
        /// </summary>
        public FileDownloader(Uri url, string fm, long fl, DirectoryInfo ph, bool start = true)
        {
            DownloadPath = ph;
            CreateTime = DateTime.Now;
            SrcUri = url;
            // Only the name part of fm is kept. A numeric suffix is added when a file of that name
            // already exists in ph.
            FileName = GetSafeFileName(ph, fm);
            // The writer opens or creates the cache file and sets its length to fl when fl is
            // positive. If a map file already exists, the writer loads it, and its stored URL and
            // length replace the ones passed here.
            LocakFileWriter = new FileWriter(url.AbsoluteUri, CacheFilePath, fl, MapFilePath);
            // The timer runs even when start is false. Its ticks then only refresh speed and
            // progress until Start sets IsRunning.
            UpdateTimer = new Timer()
            {
                AutoReset = true,
                Interval = 1000,
                Enabled = true
            };
            UpdateTimer.Elapsed += UpdateTimer_Elapsed;
            IsRunning = start;
        }
        /// <summary>
        /// 读取一个下载纪录
        /// </summary>
        /// <param name="fp"></param>
        public FileDownloader(FileInfo fp, bool start = true)
        {
            // Only an existing file ending in CacheFileExtern is accepted. Its map file is looked
            // up beside it under the same base name.
            if (!fp.Exists || !fp.Name.EndsWith(CacheFileExtern))
            {
                throw new ArgumentException("不是可识别的文件！");
            }
            DownloadPath = fp.Directory;
            CreateTime = DateTime.Now;
            FileName = fp.Name.Substring(0, fp.Name.Length - CacheFileExtern.Length);
            // An empty URL and zero length leave both to ReadFileMap, which restores the saved URL
            // and sets the cache length from the map file.
            LocakFileWriter = new FileWriter(string.Empty, CacheFilePath, 0, MapFilePath);
            SrcUri = new Uri(LocakFileWriter.SavedUrl);
            UpdateTimer = new Timer()
            {
                AutoReset = true,
                Interval = 1000,
                Enabled = true
            };
            UpdateTimer.Elapsed += UpdateTimer_Elapsed;
            IsRunning = start;
        }
        /// <summary>
        /// 开始下载
        /// </summary>
        public void Start() { IsRunning = !LocakFileWriter.IsClosed; }
        /// <summary>
        /// 暂停下载
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            // Each downloader stops after its current chunk. Its continuation then raises
            // DownLoadFaild, which removes it from DownloadTasks.
            DownloadTasks.ForEach(s => s.IsCanceled = true);
        }
        /// <summary>
        /// 自动启动一个下载线程
        /// </summary>
        private void AutoStartNewDownload()
        {
            // A new start is launched only when there is no earlier attempt or the earlier one has
            // faulted, completed or been canceled.
            if (NewDownloadStartTask == null || NewDownloadStartTask.Status == TaskStatus.Faulted ||
                NewDownloadStartTask.Status == TaskStatus.RanToCompletion || NewDownloadStartTask.Status == TaskStatus.Canceled)
            {
                NewDownloadStartTask = Task.Run(() =>
                {
                    switch (StartNewDownload())
                    {
                        case StartResult.urlinvalid:
                            UrlInvalid?.Invoke(this);
                            break;
                        // Completion path: stop all downloaders, pick a free final name, close the
                        // cache, move it there, drop the map, then notify.
                        case StartResult.downloadcomplete:
                            //停止下载
                            Stop();
                            //重命名文件
                            CompleteFilePath = GetSafeFileName(DownloadPath, FileName);
                            CompleteFilePath = Path.Combine(DownloadPath.FullName, CompleteFilePath);
                            // The writer is disposed before File.Move so the cache file is closed
                            // when it is renamed.
                            Dispose();
                            File.Move(CacheFilePath, CompleteFilePath);
                            File.Delete(MapFilePath);
                            DownloadCompleted?.Invoke(this);
                            break;
                        default:
                            break;
                    }
                });
            }
        }
        /// <summary>
        /// 尝试开始下载
        /// </summary>
        private StartResult StartNewDownload()
        {
            lock (DownloadTasks)
            {
                // At 20 active downloaders nothing new is started. Returning startdownload makes
                // the caller do nothing this tick.
                if (DownloadTasks.Count(x => x.IsDownloading) >= 20)
                {
                    return StartResult.startdownload;
                }
            }
            //如果文件已经下载完了
            if (LocakFileWriter.DownLoads >= LocakFileWriter.FileLenth)
            {
                // Completion is judged by the summed recorded ranges reaching the cache file
                // length.
                return StartResult.downloadcomplete;
            }
            //获取上一个任务的结束位置
            var lastOne = DownloadTasks.OrderBy(x => x.From).LastOrDefault();
            // Stride between starting points is a fifth of what remains, capped at 128 MiB. For
            // example, with 1000000000 bytes left, a fifth is 200000000, so the cap of 134217728
            // applies.
            long szpk = Math.Min((LocakFileWriter.FileLenth - LocakFileWriter.DownLoads) / 5, 128 * 1024 * 1024);
            // The search starts one stride past the latest-starting downloader, clamped to the
            // file size. GetNextIdleMap returns the free gap as (start, end), where end is the
            // next recorded range or the file length.
            var lastIdle = LocakFileWriter.GetNextIdleMap(lastOne == null ? 0 : new[] { lastOne.To + szpk, lastOne.From + szpk, FileSize }.Min());
            // A gap starting at 0 while downloaders exist means the search wrapped, so it is
            // repeated from the start of the file.
            if (lastOne != null && lastIdle.Key == 0) { lastIdle = LocakFileWriter.GetNextIdleMap(0); }
            //获取当前文件长度
            long leng = StepDownloader.GetSourceLenth(SrcUri, out var newurl);
            // Before each start, the source length is probed again. A failed probe (-1) or a
            // changed length stops the download as urlinvalid.
            if (leng < 0 || leng != LocakFileWriter.FileLenth)
            {
                // newurl holds either a Content-Disposition file name or a link found in the
                // returned page, and it becomes the new address.
                if (!string.IsNullOrWhiteSpace(newurl))
                {
                    SrcUri = new Uri(newurl);
                    UrlChanged?.Invoke(newurl);
                }
                return StartResult.urlinvalid;
            }
            StepDownloader dl = new StepDownloader();
            // Slowness is handled the same way as failure: the downloader is dropped so a later
            // tick can start a fresh one.
            dl.DownLoadFaild += StepDownloader_DownLoadFaild;
            // When SubmitData returns true, the chunk already lies inside a written range, and the
            // downloader cancels itself.
            dl.ReceivedData += LocakFileWriter.SubmitData;
            dl.TooSlowSpeed += StepDownloader_DownLoadFaild;
            // A failed request yields timeout, which the switch ignores, so the next tick simply
            // tries again.
            if (!dl.Start(SrcUri, lastIdle.Key, lastIdle.Value)) { return StartResult.timeout; }
            lock (DownloadTasks)
            {
                DownloadTasks.Add(dl);
            }
            return StartResult.startdownload;
        }
        /// <summary>
        /// Outcome of one start attempt; only urlinvalid and downloadcomplete trigger an action.
        /// </summary>
        protected enum StartResult
        {
            startdownload, timeout, urlinvalid, downloadcomplete
        }
        private void UpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (IsRunning)
            {
                AutoStartNewDownload();
            }
            //调整任务速度
            try
            {
                foreach (var task in DownloadTasks)
                {
                    task.CrunchSpeed();
                }
            }
            catch { }
            //更新下载信息到界面
            StatueUpdated?.Invoke((double)LocakFileWriter.DownLoads / LocakFileWriter.FileLenth, GetSpeedStr(DownLoadSpeed));
            //更新下载信息到文件
            if (IsRunning)
            {
                // Queued chunks are written and the map saved on a background task; a write still
                // in progress turns this call into a no-op.
                LocakFileWriter.StartWrite();
            }
        }
        /// <summary>
        /// 获取速度的字符串
        /// </summary>
        /// <param name="sp"></param>
        /// <returns></returns>
        public static string GetSpeedStr(double sp)
        {
            // Units step by 1000: 2500000 gives "2.5Mb/s", 1500 gives "1.5Kb/s", and exactly 1000
            // stays "1000b/s".
            if (sp > 1000000)
            {
                return $"{(sp / 1000000):0.##}Mb/s";
            }
            else if (sp > 1000)
            {
                return $"{(sp / 1000):0.##}Kb/s";
            }
            else
            {
                return $"{sp:0.##}b/s";
            }
        }
        /// <summary>
        /// 获取文件大小的字符串
        /// </summary>
        /// <param name="sz"></param>
        /// <returns></returns>
        public static string GetFileSizeStr(long sz)
        {
            // Decimal steps of 1000: 1500 gives "1.5Kb", 2500000 gives "2.5Mb", and 1000 stays
            // "1000b".
            if (sz > 1000000000)
            {
                return $"{sz / 1000000000.0:0.###}Gb";
            }
            else if (sz > 1000 * 1000)
            {
                return $"{sz / 1000000.0:0.###}Mb";
            }
            else if (sz > 1000)
            {
                return $"{sz / 1000.0:0.###}Kb";
            }
            else
            {
                return $"{sz}b";
            }
        }
        /// <summary>
        /// Shared handler for failure and slowness. Removing the downloader frees a slot under the
        /// limit of 20, and the cancel flag ends its read loop if it is still running.
        /// </summary>
        private void StepDownloader_DownLoadFaild(StepDownloader obj)
        {
            lock (DownloadTasks)
            {
                DownloadTasks.Remove(obj);
            }
            obj.IsCanceled = true;
        }
        /// <summary>
        /// The cache and map files share the download name with these suffixes, which is how the
        /// resume constructor finds the map.
        /// </summary>
        public static readonly string CacheFileExtern = ".download";
        public static readonly string MapFileExtern = ".datamap";
        /// <summary>
        /// 返回一个没有被其他文件占用的文件名
        /// </summary>
        /// <param name="fm"></param>
        /// <returns></returns>
        public static string GetSafeFileName(DirectoryInfo df, string fm)
        {
            // Any directory part of fm is dropped. If "a.zip" is taken, "a1.zip", "a2.zip" and so
            // on are tried in turn, up to suffix 999998.
            fm = Path.GetFileName(fm);
            if (!File.Exists(Path.Combine(df.FullName, fm))) { return fm; }
            string exf = Path.GetExtension(fm);
            fm = fm.Substring(0, fm.Length - exf.Length);
            for (int i = 1; i < 999999; i++)
            {
                string path = $"{fm}{i}{exf}";
                if (!File.Exists(Path.Combine(df.FullName, path))) { return path; }
            }
            throw new Exception("无法重命名文件！");
        }
    }
}
