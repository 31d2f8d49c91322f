/*
 * Shows one FileDownloader as a URL box, a progress bar and a status line. Both constructors
 * subscribe to the downloader's events and push each update to the UI thread through
 * Dispatcher.Invoke, which waits until the control has been updated. Text entered in the URL box
 * replaces the downloader's SrcUri whenever it parses as a Uri.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DownLoader
{
    /// <summary>
    /// UcDownloder.xaml 的交互逻辑
    /// </summary>
    public partial class UcDownloder : UserControl
    {
        /// <summary>
        /// 当前使用的下载器
        /// </summary>
        public FileDownloader Downloader { get; }


        public UcDownloder(FileDownloader dwer)
        {
            // The null check runs before InitializeComponent, so no control is built for a missing
            // downloader.
            this.Downloader = dwer ?? throw new ArgumentNullException("dwer不能为null");

            InitializeComponent();

            this.TbUrl.Text = Downloader.SrcUri.AbsoluteUri;


            Downloader.StatueUpdated += delegate (double f, string stname)
            {
                this.Dispatcher.Invoke(() =>
                {
                    // Any failure in the update, e.g. a remaining time too large for TimeSpan, is
                    // dropped here, so it does not propagate through Dispatcher.Invoke to the code
                    // raising the event.
                    try
                    {
                        this.PbProg.Value = f * 100;
                        // The time left is FileSize minus DownLoads, divided by DownLoadSpeed; a
                        // speed below 1 shows zero. For example, a size of 1000 with 400 done at a
                        // speed of 200 gives 3 seconds, shown as 00:00:03. The hh:mm:ss format
                        // drops whole days.
                        TimeSpan t = TimeSpan.FromSeconds(Downloader.DownLoadSpeed < 1 ? 0 : (Downloader.FileSize - Downloader.DownLoads) / Downloader.DownLoadSpeed);

                        this.LbStatue.Content = $"{Downloader.FileName}/{FileDownloader.GetFileSizeStr(Downloader.FileSize)}({FileDownloader.GetFileSizeStr(Downloader.DownLoads)})/{Downloader.RunningThreadCount}(线程)/剩余:{t:hh\\:mm\\:ss}/{this.PbProg.Value:0.##}%/{stname}";

                    }
                    catch
                    {
                    }
                });
            };

            // On completion the URL text is prefixed with a done notice; UrlChanged replaces the
            // text with the new address.
            Downloader.DownloadCompleted += d => this.Dispatcher.Invoke(() => this.TbUrl.Text = "已经下载完成：" + this.TbUrl.Text);
            Downloader.UrlChanged += s => this.Dispatcher.Invoke(() => this.TbUrl.Text = s);
        }

        public UcDownloder(string fp)
        {
            // Here the downloader is built from a file path instead of being passed in.
            this.Downloader = new FileDownloader(new System.IO.FileInfo(fp), true);

            InitializeComponent();

            this.TbUrl.Text = Downloader.SrcUri.AbsoluteUri;

            Downloader.StatueUpdated += delegate (double f, string stname)
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.PbProg.Value = f * 100;
                    TimeSpan t = TimeSpan.FromSeconds(Downloader.DownLoadSpeed < 1 ? 0 : (Downloader.FileSize - Downloader.DownLoads) / Downloader.DownLoadSpeed);
                    this.LbStatue.Content = $"{Downloader.FileName}/{FileDownloader.GetFileSizeStr(Downloader.FileSize)}({FileDownloader.GetFileSizeStr(Downloader.DownLoads)})/{Downloader.RunningThreadCount}(线程)/剩余:{t:hh\\:mm\\:ss}/{this.PbProg.Value:0.##}%/{stname}";
                });
            };

            Downloader.DownloadCompleted += d => this.Dispatcher.Invoke(() => this.TbUrl.Text = "已经下载完成：" + this.TbUrl.Text);
            Downloader.UrlChanged += s => this.Dispatcher.Invoke(() => this.TbUrl.Text = s);
        }

        private void TbUrl_TextChanged(object sender, TextChangedEventArgs e)
        {

            try
            {
                // Text that is not a valid absolute URI throws here and is ignored, so SrcUri
                // keeps its last valid value.
                Downloader.SrcUri = new Uri(TbUrl.Text);
            }
            catch
            {

            }

        }
    }
}
