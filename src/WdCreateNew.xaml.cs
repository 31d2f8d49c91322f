using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DownLoader
{
    /// <summary>
    /// WdCreateNew.xaml 的交互逻辑
    /// </summary>
    public partial class WdCreateNew : Window
    {
        /// <summary>
        /// This is set by TbUrl_TextChanged from the probe of the current URL. Values of zero or
        /// below mean the size is unknown or the link is not downloadable.
        /// </summary>
        long FileSize = 0;
        public WdCreateNew()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                if (string.IsNullOrWhiteSpace(this.TbSavePath.Text) || !System.IO.Directory.Exists(TbSavePath.Text))
                {
                    throw new Exception("必须选择保存目录");
                }
                if (string.IsNullOrWhiteSpace(this.TbUrl.Text))
                {
                    throw new Exception("必须填写下载地址");
                }
                if (string.IsNullOrWhiteSpace(this.TbName.Text))
                {
                    throw new Exception("必须填写文件名");
                }
                // Only a negative size blocks creation. A size of 0 passes, even though the size
                // label shows "未知" for it.
                if (this.FileSize < 0)
                {
                    throw new Exception("Url不可下载或者不是文件！");
                }


                Downloader = new FileDownloader(new Uri(TbUrl.Text), TbName.Text, FileSize, new System.IO.DirectoryInfo(TbSavePath.Text), true);

                this.DialogResult = true;
                this.Close();
            }
            catch (Exception e1)
            {
                MessageBox.Show(e1.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }

        }

        /// <summary>
        /// 新建的下载器
        /// </summary>
        public FileDownloader Downloader { get; private set; }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The clipboard is pasted at load, which fires TbUrl_TextChanged and starts a size
            // probe right away.
            TbUrl.Text = Clipboard.GetText();
            Properties.Settings.Default.Reload();
            TbSavePath.Text = Properties.Settings.Default.SavePath;
            CbSave.IsChecked = Properties.Settings.Default.CanSavePath;
        }

        private void BSel_Click(object sender, RoutedEventArgs e)
        {
            var fdg = new System.Windows.Forms.FolderBrowserDialog();
            fdg.ShowNewFolderButton = true;
            using (fdg)
            {
                fdg.SelectedPath = this.TbSavePath.Text;
                if (fdg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.TbSavePath.Text = fdg.SelectedPath;


                    // The path is remembered only when the checkbox is set. Save runs either way
                    // and keeps the CanSavePath flag persisted.
                    if (this.CbSave.IsChecked.GetValueOrDefault())
                    {
                        Properties.Settings.Default.SavePath = fdg.SelectedPath;
                    }
                    Properties.Settings.Default.Save();
                }
            }
        }

        private async void TbUrl_TextChanged(object sender, TextChangedEventArgs e)
        {
            string tp = TbUrl.Text;
            // Only text left unchanged for half a second is probed, not text still being typed.
            await Task.Delay(500);
            if (tp != TbUrl.Text) { return; }
            long sz = -1;
            // The network probe runs off the UI thread. Failures give an empty name and size -1.
            string nm = await Task.Run(() =>
            {
                try
                {
                    sz = StepDownloader.GetSourceLenth(new Uri(tp), out string fn);
                    return fn;
                }
                catch
                {
                    return String.Empty;
                }
            });
            // A probe of a URL that has been edited since is dropped.
            if (tp != TbUrl.Text) { return; }
            FileSize = sz;
            this.TbName.Text = nm;

            this.LbSize.Content = FileSize <= 0 ? "未知" : FileDownloader.GetFileSizeStr(FileSize);

            // This warning appears only for a whole URL that does not resolve to a sized file, not
            // for text that is no URL yet.
            if (FileSize <= 0 && Uri.TryCreate(tp, UriKind.Absolute, out _))
            {
                MessageBox.Show("下载的连接可能不是文件！请检查", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void CbSave_Checked(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.CanSavePath = this.CbSave.IsChecked.GetValueOrDefault();
            Properties.Settings.Default.Save();
        }
    }
}
