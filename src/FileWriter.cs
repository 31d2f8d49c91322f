using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace DownLoader
{
    /// <summary>
    /// 将下载的文件按顺序写入文件
    /// </summary>
    public class FileWriter : IDisposable
    {
        private Stream FileStream;
        /// <summary>
        /// Chunks received but not yet written, keyed by file offset.
        /// </summary>
        private readonly Dictionary<long, byte[]> TempDatas = new Dictionary<long, byte[]>();
        /// <summary>
        /// Written ranges: the key is the start offset and the value is the length.
        /// </summary>
        private readonly Dictionary<long, long> FileDataMap = new Dictionary<long, long>();
        /// <summary>
        /// 用于保存已完成的进度记录的文件路径
        /// </summary>
        public readonly string MapFileSavePath;
        /// <summary>
        /// 获取当前下载段落
        /// </summary>
        public KeyValuePair<long, long>[] Maps { get { lock (FileDataMap) { return FileDataMap.OrderBy(x => x.Key).ToArray(); } } }
        /// <summary>
        /// 获取临时文件当前长度
        /// </summary>
        public long FileLenth => FileStream?.Length ?? 0;
        /// <summary>
        /// 下载总长度
        /// </summary>
        public long DownLoads { get { lock (FileDataMap) { return FileDataMap.Sum(x => x.Value); } } }
        /// <summary>
        /// 文件流是否已经被关闭
        /// </summary>
        public bool IsClosed => FileStream == null;
        /// <summary>
        /// 文件正在写入文件系统
        /// </summary>
        public Task WriteTask { get; private set; } = null;
        /// <summary>
        /// 当前下载的文件地址
        /// </summary>
        public string SavedUrl { get; set; }
        /// <summary>
        /// 将下载的数据提交，如果该数据已写入则返回true
        /// </summary>
        /// <param name="idx"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SubmitData(long idx, byte[] data)
        {
            // The same offset may be submitted again; only a longer chunk replaces the one already
            // queued.
            lock (TempDatas)
            {
                if (!TempDatas.ContainsKey(idx))
                {
                    TempDatas.Add(idx, data);
                }
                else if (TempDatas[idx].Length < data.Length)
                {
                    TempDatas[idx] = data;
                }
            }
            lock (FileDataMap)
            {
                // Returns true when a recorded range covers [idx, idx+length), which makes the
                // step downloader stop; a missing match gives a default pair whose Value is 0, so
                // the result is false.
                return FileDataMap.FirstOrDefault(x => x.Key <= idx && !(x.Key + x.Value < idx + data.Length)).Value > 0;
            }
        }
        /// <summary>
        /// 获取当前地址后第一个数据记录块
        /// </summary>
        /// <param name="idx"></param>
        /// <returns></returns>
        public KeyValuePair<long, long> GetNextIdleMap(long idx)
        {
            lock (FileDataMap)
            {
                // Finds the recorded range that holds idx. Dictionary order is insertion order:
                // RebuildFileMap re-adds entries in ascending offset order, but ranges added since
                // the last rebuild follow them, so the next range found below is not always the
                // lowest one.
                var ob = FileDataMap.FirstOrDefault(x => x.Key <= idx && x.Key + x.Value > idx);
                // When no range holds idx and idx is past the file end, the search restarts
                // from offset 0.
                if (ob.Value <= 0 && idx > FileLenth) { return GetNextIdleMap(0); }
                // Start of the free gap: the end of the range that holds idx, or idx itself if no
                // range does.
                long sa = (ob.Value > 0) ? ob.Key + ob.Value : idx;
                ob = FileDataMap.FirstOrDefault(x => x.Key > idx);
                // End of the free gap: the start of the next recorded range, or the file length if
                // there is none.
                long er = (ob.Value > 0) ? ob.Key : FileLenth;
                return new KeyValuePair<long, long>(sa, er);
            }
        }
        /// <summary>
        /// 创建一个文件编写器
        /// </summary>
        /// <param name="fp"></param>
        public FileWriter(string url, string fp, long fl, string mp)
        {
            SavedUrl = url;
            MapFileSavePath = mp;
            // File.OpenWrite keeps existing content, so data already written survives a resume.
            FileStream = File.OpenWrite(fp);
            if (fl > 0)
            {
                FileStream.SetLength(fl);
            }
            // Reading the map can reset the file length to the value saved in the map file.
            ReadFileMap();
        }
        /// <summary>
        /// 开始异步写入文件
        /// </summary>
        public void StartWrite()
        {
            if (WriteTask != null)
            {
                if (WriteTask.Status == TaskStatus.Running || WriteTask.Status == TaskStatus.WaitingToRun || WriteTask.Status == TaskStatus.Created)
                {
                    return;
                }
            }
            // A write pass that failed rethrows its exception on the next call instead of starting
            // a new pass.
            if (WriteTask != null && WriteTask.IsFaulted) { throw WriteTask.Exception; }
            WriteTask = Task.Run(WriteDatas);
        }
        private void WriteDatas()
        {
            if (FileStream == null) { return; }
            // Offsets are written in whatever order the dictionary returns them; the position is
            // set before each write, so the order does not matter.
            while (TempDatas.Count > 0)
            {
                KeyValuePair<long, byte[]> data;
                lock (TempDatas)
                {
                    data = TempDatas.First();
                }
                FileStream.Position = data.Key;
                FileStream.Write(data.Value, 0, data.Value.Length);
                // The map is updated before the chunk leaves the queue.
                lock (FileDataMap) { UpdateFileDataMap(data.Key, data.Value.Length); }
                lock (TempDatas)
                {
                    // A longer chunk that replaced this one meanwhile stays queued and is written
                    // next.
                    if (TempDatas[data.Key] == data.Value) { TempDatas.Remove(data.Key); }
                }
            }
            FileStream.Flush();
            // Rebuilding merges ranges that became adjacent during this pass, then saves the map
            // file.
            RebuildFileMap();
        }
        /// <summary>
        /// 更新数据映射表
        /// </summary>
        /// <param name="st"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        private bool UpdateFileDataMap(long st, long len)
        {
            //如果能被现有长区间合并
            KeyValuePair<long, long> b = FileDataMap.FirstOrDefault(x => st > x.Key && st < x.Key + x.Value);
            if (b.Value > 0)
            {
                // Start falls inside an existing range: extend it only by the part that reaches
                // past its end, e.g. range (0,100) plus chunk (50,80) becomes (0,130).
                FileDataMap[b.Key] = FileDataMap[b.Key] + Math.Max(0, st + len - (b.Key + b.Value));
                return true;
            }
            //如果恰好位于断开区间之前
            b = FileDataMap.FirstOrDefault(x => st == x.Key);
            if (b.Value > 0)
            {
                // Same start: keep the longer of the two lengths.
                FileDataMap[b.Key] = Math.Max(b.Value, len);
                return true;
            }
            //如果恰好位于断开区间之后
            b = FileDataMap.FirstOrDefault(x => st + len == x.Key);
            if (b.Value > 0)
            {
                // Chunk ends exactly where a range begins: replace it with one range at the
                // chunk's start, e.g. (100,50) plus chunk (60,40) becomes (60,90).
                lock (FileDataMap)
                {
                    FileDataMap.Remove(b.Key);
                    FileDataMap.Add(st, len + b.Value);
                }
                return true;
            }
            //如果能被现有长区间合并
            b = FileDataMap.FirstOrDefault(x => x.Key + x.Value == st);
            if (b.Value > 0)
            {
                // Chunk begins exactly where a range ends: lengthen that range, e.g. (0,100) plus
                // (100,20) becomes (0,120).
                FileDataMap[b.Key] += len;
                return true;
            }
            //均不符合 新增长区间
            lock (FileDataMap)
            {
                // No touching range: add a new entry; merging of neighbours is left to the next
                // rebuild.
                FileDataMap.Add(st, len);
            }
            return false;
        }
        /// <summary>
        /// 映射表重新重建
        /// </summary>
        private void RebuildFileMap()
        {
            var old = FileDataMap.ToArray();
            lock (FileDataMap)
            {
                FileDataMap.Clear();
                foreach (var a in old.OrderBy(x => x.Key))
                {
                    UpdateFileDataMap(a.Key, a.Value);
                }
            }
            SaveFileMap();
        }
        /// <summary>
        /// 将记录信息保存到文件
        /// </summary>
        public void SaveFileMap()
        {
            // File.Create truncates, so a shorter map leaves no old bytes after its end.
            using (var file = File.Create(MapFileSavePath))
            {
                //先写入文件地址
                var dt = Encoding.UTF8.GetBytes(SavedUrl);
                // Layout: 4-byte URL byte count, UTF-8 URL, 8-byte file length, then 16-byte pairs
                // of start and length, all in BitConverter's native byte order.
                var bv = BitConverter.GetBytes(dt.Length);
                file.Write(bv, 0, bv.Length);
                file.Write(dt, 0, dt.Length);
                //然后写入文件长度信息
                bv = BitConverter.GetBytes(FileLenth);
                file.Write(bv, 0, bv.Length);
                //然后将下载进度写入文件
                foreach (var dat in FileDataMap.OrderBy(x => x.Key))
                {
                    bv = BitConverter.GetBytes(dat.Key);
                    file.Write(bv, 0, bv.Length);
                    bv = BitConverter.GetBytes(dat.Value);
                    file.Write(bv, 0, bv.Length);
                }
                file.Flush();
                file.Close();
            }
        }
        /// <summary>
        /// 读取外部记录文件
        /// </summary>
        /// <returns></returns>
        public void ReadFileMap()
        {
            // A missing map file is created from the current state instead of being read.
            if (!File.Exists(MapFileSavePath)) { SaveFileMap(); return; }
            lock (FileDataMap)
            {
                FileDataMap.Clear();
            }
            using (var file = File.OpenRead(MapFileSavePath))
            {
                //先读文件地址
                byte[] bf = new byte[4];
                // A truncated map file stops reading early and keeps whatever entries were parsed
                // before the break.
                if (file.Read(bf, 0, bf.Length) != bf.Length) { return; }
                bf = new byte[BitConverter.ToInt32(bf, 0)];
                if (file.Read(bf, 0, bf.Length) != bf.Length) { return; }
                SavedUrl = Encoding.UTF8.GetString(bf);
                //再读文件长度
                bf = new byte[8];
                if (file.Read(bf, 0, bf.Length) != bf.Length) { return; }
                FileStream?.SetLength(BitConverter.ToInt64(bf, 0));
                //再读下载进度
                bf = new byte[16];
                // A trailing record shorter than 16 bytes is ignored.
                while (file.Read(bf, 0, bf.Length) == bf.Length)
                {
                    long st = BitConverter.ToInt64(bf, 0);
                    long ln = BitConverter.ToInt64(bf, 8);
                    UpdateFileDataMap(st, ln);
                }
                file.Close();
            }
        }
        /// <summary>
        /// 关闭打开文件的流
        /// </summary>
        public void Dispose()
        {
            FileStream?.Close();
            FileStream?.Dispose();
            FileStream = null;
        }
    }
}
