/*
 * Runs FileDownloader, StepDownloader and HtmlElement against an in-process LoopbackServer and
 * checks that each download reproduces the served bytes exactly. Each test puts random data on the
 * server, starts a download into a fresh temp folder, and waits through Completed or WaitUntil,
 * both bounded by the shared Timeout. Completed subscribes to DownloadCompleted, so whenever a
 * test calls Start itself it gets that task first so the event cannot be missed. The HTML tests
 * call the parser directly on strings and need no server.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace DownLoader.Tests
{
    /// <summary>
    /// 像主窗口那样驱动 FileDownloader，对着本机的替身服务器下载
    /// </summary>
    public class DownloadTests
    {
        /// <summary>
        /// One upper bound shared by the event waits and the polling loop, so a hung download fails
        /// the test instead of blocking the run.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(120);

        internal static byte[] RandomBytes(int n)
        {
            var b = new byte[n];
            new Random().NextBytes(b);
            return b;
        }

        /// <summary>
        /// Every call gives a new, empty folder, so tests running in parallel never compete for the
        /// same target, cache or map file names.
        /// </summary>
        internal static DirectoryInfo NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dl" + Guid.NewGuid().ToString("N")));

        private static Task Completed(FileDownloader d)
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming on the
            // downloader's own thread while DownloadCompleted is still being raised. WaitAsync
            // throws a TimeoutException after 120 seconds.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            d.DownloadCompleted += _ => tcs.TrySetResult(true);
            return tcs.Task.WaitAsync(Timeout);
        }

        private static async Task WaitUntil(Func<bool> cond)
        {
            // Polls every 50 ms. Once the deadline has passed, the Assert fails the test with
            // "timed out" instead of looping forever.
            var end = DateTime.Now + Timeout;
            while (!cond())
            {
                Assert.True(DateTime.Now < end, "timed out");
                await Task.Delay(50);
            }
        }

        [Fact]
        public void ProbeGivesSizeAndNameOrMinusOne()
        {
            using var server = new LoopbackServer();
            // The third argument makes the server send a Content-Disposition header, which is
            // where the expected name "name.zip" comes from.
            var url = server.AddFile("/probe", RandomBytes(12345), "name.zip");

            Assert.Equal(12345, StepDownloader.GetSourceLenth(url, out var name));
            Assert.Equal("name.zip", name);
            // The server answers 404 for an unregistered path, and the probe is expected to report
            // that as -1.
            Assert.Equal(-1, StepDownloader.GetSourceLenth(new Uri(server.Root + "missing"), out _));
        }

        [Fact]
        public async Task NewDownloadCompletesInSeveralSegments()
        {
            // At 50 ms per 64 KB write, 3,000,000 bytes take about 46 writes, or over two seconds
            // on one stream. That leaves time for the downloader to request more than one range,
            // which Segments then counts.
            using var server = new LoopbackServer { Delay = 50 };
            var data = RandomBytes(3_000_000);
            var dir = NewFolder();
            var d = new FileDownloader(server.AddFile("/a.bin", data), "a.bin", data.Length, dir, true);

            // Start is never called here, so the test relies on this constructor beginning the
            // download.
            await Completed(d);

            Assert.True(server.Segments > 1);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir.FullName, "a.bin")));
            // After a finished download, the cache and map files are both expected to be gone.
            Assert.False(File.Exists(d.CacheFilePath));
            Assert.False(File.Exists(d.MapFilePath));
        }

        [Fact]
        public async Task StoppedTaskResumesFromCacheFile()
        {
            using var server = new LoopbackServer { Delay = 50 };
            var data = RandomBytes(4_000_000);
            var url = server.AddFile("/r.bin", data);
            var dir = NewFolder();
            var d = new FileDownloader(url, "r.bin", data.Length, dir, true);
            // Stopping only after some bytes are recorded makes sure the cache holds partial
            // progress to resume from.
            await WaitUntil(() => d.DownLoads > 0);
            d.Stop();
            // The pause lets running segments wind down, and Dispose releases the files so a
            // second downloader can open the same cache.
            await Task.Delay(300);
            d.Dispose();

            // Only the cache file is given here, so the URL and size checked next must come back
            // from what the first downloader saved.
            var r = new FileDownloader(new FileInfo(d.CacheFilePath), true);
            Assert.Equal(url, r.SrcUri);
            Assert.Equal(data.Length, r.FileSize);
            // The range 1 to length−1 proves the resume starts from partial data, not from nothing
            // and not from a finished file.
            Assert.InRange(r.DownLoads, 1, data.Length - 1);
            await Completed(r);

            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir.FullName, "r.bin")));
        }

        [Fact]
        public async Task StopHaltsSegmentsAndStartCarriesOn()
        {
            using var server = new LoopbackServer { Delay = 50 };
            var data = RandomBytes(3_000_000);
            var dir = NewFolder();
            var d = new FileDownloader(server.AddFile("/s.bin", data), "s.bin", data.Length, dir, true);
            await WaitUntil(() => server.Segments > 0);
            await Task.Delay(200);
            d.Stop();
            // The first 1.5 s lets in-flight requests end. The count taken after it must not
            // change over the next 1.5 s, which shows that Stop also prevents new segment
            // requests.
            await Task.Delay(1500);
            var seen = server.Segments;
            Assert.Equal(0, d.RunningThreadCount);
            await Task.Delay(1500);
            Assert.Equal(seen, server.Segments);

            // The task is taken before Start so a quick completion still sets it.
            var done = Completed(d);
            d.Start();
            await done;

            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir.FullName, "s.bin")));
        }

        [Fact]
        public async Task SegmentStoppedByItsReceiverEndsAsFailed()
        {
            using var server = new LoopbackServer();
            var url = server.AddFile("/f.bin", RandomBytes(300_000));
            var s = new StepDownloader();
            var ended = new TaskCompletionSource<string>();
            // The handler returns true for every chunk. Going by the test's name, this stops the
            // segment, and the segment must then report failure rather than completion.
            s.ReceivedData += (i, b) => true;
            s.DownLoadCompleted += _ => ended.TrySetResult("completed");
            s.DownLoadFaild += _ => ended.TrySetResult("failed");

            // 0 to 299,999 is the whole 300,000-byte file, so only the receiver's answer can make
            // it fail.
            Assert.True(s.Start(url, 0, 299_999));
            Assert.Equal("failed", await ended.Task.WaitAsync(Timeout));
        }

        [Fact]
        public async Task DeleteCacheRemovesCacheAndMap()
        {
            using var server = new LoopbackServer { Delay = 50 };
            var data = RandomBytes(3_000_000);
            var d = new FileDownloader(server.AddFile("/c.bin", data), "c.bin", data.Length, NewFolder(), true);
            await WaitUntil(() => d.DownLoads > 0);
            d.Stop();
            await Task.Delay(300);
            d.DeleteCache();

            Assert.False(File.Exists(d.CacheFilePath));
            Assert.False(File.Exists(d.MapFilePath));
        }

        [Theory]
        [InlineData("<a id=\"download-url\" href=\"{0}\">go</a>")]
        [InlineData("<a id=download-url href={0}>go</a>")]
        public async Task RedirectPageSwitchesToItsLink(string link)
        {
            using var server = new LoopbackServer();
            var data = RandomBytes(200_000);
            var real = server.AddFile("/plain/small.bin", data);
            // The page is served as text/html and ignores Range. The two InlineData forms test
            // that the download-url link is found whether or not its id and href are quoted, and
            // string.Format places the real file's absolute URI into the href.
            var page = server.AddPage("/page", "<html><head><title>t</title></head><body>" + string.Format(link, real) + "</body></html>");
            var dir = NewFolder();
            var d = new FileDownloader(page, "small.bin", data.Length, dir, true);
            string changed = null;
            d.UrlChanged += s => changed = s;

            await Completed(d);

            // UrlChanged must report the link from the page, and the bytes saved must be those of
            // the real file.
            Assert.Equal(real.AbsoluteUri, changed);
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(dir.FullName, "small.bin")));
        }

        [Fact]
        public void HtmlParsesTagsTextAndEncoding()
        {
            var html = "<html><head><meta charset=\"utf-8\"><title>T</title></head>\n<body><div class=\"main\"><p>a &amp; b</p></div></body></html>";
            Assert.True(HtmlElement.TryParse(html, out var eles, out _));
            var all = HtmlElement.GetAllElement(eles).ToList();

            var p = all.Single(x => x.TagName == "p");
            Assert.Equal("div", p.Parent.TagName);
            Assert.Equal("main", p.Parent.Attributes["class"]);
            Assert.Equal("body", p.Parent.Parent.TagName);
            Assert.Contains("a & b", HtmlElement.GetAllInnerText(all));
            Assert.Equal(System.Text.Encoding.UTF8, HtmlElement.GetEncoding(all));
            // Text with no tags at all must not count as a successful parse.
            Assert.False(HtmlElement.TryParse("just some text", out _, out _));

            // 解析方式1：最后一个标签之后的文本
            var tail = HtmlElement.Parse(null, "<p>a</p>tail").Single();
            // Only the p element comes back, and its text stays "a", so the trailing "tail" is not
            // merged into it.
            Assert.Equal("p", tail.TagName);
            Assert.Equal("a", tail.InnerText);
        }

        [Fact]
        public void HtmlKeepsTextAndAttributesOfLooseMarkup()
        {
            // 缺少 </script> 的页面仍能解析出下载链接
            Assert.True(HtmlElement.TryParse("<html><head></head><body><a id=\"download-url\" href=\"u\">go</a><script>x</body></html>", out var eles, out _));
            Assert.Equal("u", HtmlElement.GetAllElement(eles).Single(x => x.TagName == "a").Attributes["href"]);

            // 开头多出的结束标签、无值属性、子标签前的文本、注释前的文本
            var div = HtmlElement.Parse("</i><div>a<input disabled name=\"n\"><b>x</b>c<!--m--></div>").Single();
            // The stray </i> at the start produces no element, so Single still finds just the div.
            // A comment becomes a child with tag name "!--".
            Assert.Equal(new[] { "input", "b", "!--" }, div.Children.Select(x => x.TagName));
            Assert.Equal("", div.Children[0].Attributes["disabled"]);
            Assert.Equal("n", div.Children[0].Attributes["name"]);
            Assert.Equal("x", div.Children[1].InnerText);
            // Only the text before the first child stays on the div itself.
            Assert.Equal("a", div.InnerText);
            // The "c" after </b> and the comment body "m" both end up on the comment element,
            // giving "cm".
            Assert.Equal("cm", div.Children[2].InnerText);
        }
    }
}
