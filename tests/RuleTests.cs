/*
 * Checks the rules FileWriter keeps in its progress map and the naming and unit formatting helpers
 * of FileDownloader, using a small 300-byte file and empty folders.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace DownLoader.Tests
{
    /// <summary>
    /// 下载任务所依赖的规则：进度映射表、文件名与单位
    /// </summary>
    public class RuleTests
    {
        private static void Write(FileWriter w, long idx, int len)
        {
            // Waiting on WriteTask makes each chunk reach the map before the test reads Maps or
            // DownLoads.
            w.SubmitData(idx, new byte[len]);
            w.StartWrite();
            w.WriteTask.Wait();
        }

        [Fact]
        public void MapMergesAdjacentAndOverlappingChunksAndKeepsGaps()
        {
            var dir = DownloadTests.NewFolder().FullName;
            using var w = new FileWriter("http://x/", Path.Combine(dir, "f.download"), 300, Path.Combine(dir, "f.datamap"));

            Write(w, 100, 100);
            // 0–150 overlaps the recorded 100–200. Together they give one entry (0, 200), and
            // DownLoads counts 200 bytes, not 250.
            Write(w, 0, 150);
            Assert.Equal(new[] { (0L, 200L) }, w.Maps.Select(x => (x.Key, x.Value)));
            Assert.Equal(200, w.DownLoads);

            // 200–220 touches the end of (0, 200) and extends it to (0, 220). 260–270 leaves a gap
            // and becomes a separate (260, 10).
            Write(w, 200, 20);
            Write(w, 260, 10);
            Assert.Equal(new[] { (0L, 220L), (260L, 10L) }, w.Maps.Select(x => (x.Key, x.Value)));
            // The gap comes back as a start and end pair, (220, 260). Asking from 230, which is
            // inside the gap, starts the pair at 230.
            Assert.Equal(new System.Collections.Generic.KeyValuePair<long, long>(220, 260), w.GetNextIdleMap(100));
            Assert.Equal(new System.Collections.Generic.KeyValuePair<long, long>(230, 260), w.GetNextIdleMap(230));

            // 10–60 lies wholly inside the recorded 0–220, while 210–260 runs past 220 into the
            // gap. The two give different results.
            Assert.True(w.SubmitData(10, new byte[50]));
            Assert.False(w.SubmitData(210, new byte[50]));
        }

        [Fact]
        public void SafeFileNameNumbersTakenNames()
        {
            var dir = DownloadTests.NewFolder();
            Assert.Equal("a.txt", FileDownloader.GetSafeFileName(dir, "a.txt"));
            File.WriteAllText(Path.Combine(dir.FullName, "a.txt"), "");
            File.WriteAllText(Path.Combine(dir.FullName, "a1.txt"), "");
            // With a.txt and a1.txt taken, the number is placed before the extension and counted
            // up to the first free name.
            Assert.Equal("a2.txt", FileDownloader.GetSafeFileName(dir, "a.txt"));
        }

        [Fact]
        public void SizeAndSpeedUseDecimalUnits()
        {
            // Setting the invariant culture fixes the decimal point to "." for the expected
            // strings.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("500b", FileDownloader.GetFileSizeStr(500));
            Assert.Equal("1.5Kb", FileDownloader.GetFileSizeStr(1500));
            Assert.Equal("2.5Mb", FileDownloader.GetFileSizeStr(2_500_000));
            // The units step by 1000. The examples show values rounded to two decimals with
            // trailing zeros dropped, such as 3,000,000,001 → "3Gb" and 12.345 → "12.35b/s".
            Assert.Equal("3Gb", FileDownloader.GetFileSizeStr(3_000_000_001));
            Assert.Equal("12.35b/s", FileDownloader.GetSpeedStr(12.345));
            Assert.Equal("2Kb/s", FileDownloader.GetSpeedStr(2000));
            Assert.Equal("1.5Mb/s", FileDownloader.GetSpeedStr(1_500_000));
        }
    }
}
