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
        /// This is set on a worker thread by TbUrl_TextChanged. Values of zero or below mean the
        /// size is unknown or the link is not downloadable.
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
            // The network probe runs off the UI thread. Failures give an empty name, and FileSize
            // keeps whatever the probe last set.
            this.TbName.Text = await Task.Run(() =>
            {
                try
                {
                    FileSize = StepDownloader.GetSourceLenth(new Uri(tp), out string fn);
                    return fn;
                }
                catch
                {
                    return String.Empty;
                }
            });

            this.LbSize.Content = FileSize <= 0 ? "未知" : FileDownloader.GetFileSizeStr(FileSize);

            // This warning appears after every edit that does not resolve to a sized file,
            // including partially typed URLs.
            if (FileSize <= 0)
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
