/*
 * Main WPF window that holds a list of download tasks, each a UcDownloder wrapping a
 * FileDownloader. On load it rebuilds the list from cache file paths stored one per line in
 * TaskList.txt, and it rewrites that file after a task is created, after tasks are opened, and on
 * close. Buttons and context-menu items start, stop, open the folder of, or remove one task or all
 * of them. Choosing a task for detail shows SvDetail and enables a three-second timer. Each tick
 * marshals to the UI thread and redraws the selected downloader's finished and pending byte ranges
 * as labels in SpMaps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using System.Timers;
using System.Windows.Forms;
using System.Net.Mime;
 

namespace DownLoader
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {



        public MainWindow()
        {
            InitializeComponent();
           
            // The timer is created disabled, so map refreshes begin only once ShowDetial enables
            // it. With AutoReset it then fires every 3000 ms until it is disabled again.
            UpdateTimer = new System.Timers.Timer
            {
                AutoReset = true,
                Enabled = false,
                Interval = 3000

            };
            // Elapsed runs on a thread-pool thread, so ListMap is sent to the UI thread through
            // Dispatcher.Invoke because it creates controls and edits SpMaps.
            this.UpdateTimer.Elapsed += (s, e) => { this.Dispatcher.Invoke(ListMap); };

        }

        /// <summary>
        /// The downloader whose map is drawn; ShowDetial sets it, and while it is null ListMap does
        /// nothing.
        /// </summary>
        FileDownloader Selectedloader = null;
        readonly System.Timers.Timer UpdateTimer;
        /// <summary>
        /// Reads each map entry as start offset to finished length and walks st from 0 to FileSize.
        /// Example with size 100 and map {0:30, 50:20}: green 0-30, then a gray gap 30-50 up to the
        /// later key, green 50-70, then gray 70-100 because no later key remains.
        /// </summary>
        void ListMap()
        {
            if(Selectedloader==null)
            {
                return;
            }
            var maps = Selectedloader.FileMap;
            var size = Selectedloader.FileSize;

            lock(SpMaps)
            {
                SpMaps.Children.Clear();

                long st = 0;

                // The loop ends because every branch moves st forward: by a positive length, to a
                // key greater than st, or straight to size.
                while(st<size)
                {
                    // When no entry starts at st, FirstOrDefault returns a default pair whose
                    // Value is 0, which sends control to the gap branch.
                    var m = maps.FirstOrDefault(x => x.Key == st);
                    if (m.Value > 0)
                    {
                        SpMaps.Children.Add(GetNewLabel(st,m.Value,true));
                        st += m.Value;
                    }
                    else
                    {
                        // Takes the first key greater than st in the map's enumeration order and
                        // draws st up to that key as unfinished.
                        m = maps.FirstOrDefault(x => x.Key > st);
                        if(m.Value>0)
                        {
                            SpMaps.Children.Add(GetNewLabel(st, (m.Key-st), false));
                            st = m.Key;
                        }
                        else
                        {
                            // No entry lies ahead, so the rest of the file is drawn as one pending
                            // block.
                            SpMaps.Children.Add(GetNewLabel(st, (size - st), false));
                            st = size;
                        }
                    }
                }
            }

           
        }

        /// <summary>
        /// Text has the form "start-end(ok|ing)(size)". For example, st 50, len 20 and ok give
        /// "50-70(ok)" followed by the size string, on a SpringGreen background.
        /// </summary>
        System.Windows.Controls.Label GetNewLabel(long st,long len,bool ok)
        {
            var l = new System.Windows.Controls.Label();
            l.Background = (ok ? Brushes.SpringGreen : Brushes.LightGray);
            l.Content = string.Format("{0}-{1}({2})({3})", st, st + len, ok ? "ok" : "ing", FileDownloader.GetFileSizeStr(len));
            l.Height = 32;
            return l;
        }

        /// <summary>
        /// The path depends on the current working directory, so starting the program from another
        /// directory reads and writes a different list.
        /// </summary>
        string TaskListSaveFile { get { return System.IO.Path.Combine(Environment.CurrentDirectory,"TaskList.txt"); } }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!File.Exists(TaskListSaveFile))
            {
                return;

            }

            var paths=System.IO.File.ReadAllLines(TaskListSaveFile);
            foreach (var path in paths)
            {
                try
                {
                    // A line that fails to load is skipped silently, and the next SaveList drops
                    // it from the file.
                    var du = new UcDownloder(path);

                    LvTasks.Items.Add(du);
                }
                catch
                {

                }
            }
        }


        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // The list is saved before the downloaders are stopped and disposed, while every item
            // can still report its CacheFilePath.
            SaveList();

            foreach (UcDownloder du in this.LvTasks.Items)
            {
                du.Downloader.Stop();
                du.Downloader.Dispose();
            }

            // Stopping the timer prevents further ticks that would Invoke on this window after it
            // has closed.
            UpdateTimer.Stop();
        }

        void SaveList()
        {
            var lst = new List<string>();
            foreach (UcDownloder du in this.LvTasks.Items)
            {
                // Each line stores the cache file path, and Window_Loaded passes that path back to
                // the UcDownloder constructor.
                lst.Add(du.Downloader.CacheFilePath);
            }

            System.IO.File.WriteAllLines(TaskListSaveFile, lst);
        }

        private void BNew_Click(object sender, RoutedEventArgs e)
        {
            var wd = new WdCreateNew();
            // ShowDialog returns a nullable bool; null counts as cancel.
            if (!(wd.ShowDialog() ?? false))
            {
                return;
            }

            var du = new UcDownloder(wd.Downloader);
            LvTasks.Items.Add(du);

            SaveList();

        }

        private void BOpen_Click(object sender, RoutedEventArgs e)
        {
            using(var dig=new OpenFileDialog())
            {
                dig.Title = "选择未完成任务";
                // Only files ending in the downloader's cache extension are offered.
                dig.Filter=string.Format("未完成任务文件|*{0}",FileDownloader.CacheFileExtern);
                dig.Multiselect = true;
                if(dig.ShowDialog()!=System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                foreach (var v in dig.FileNames)
                {
                    try
                    {
                        var du = new UcDownloder(v);
                        LvTasks.Items.Add(du);
                    }
                    catch
                    {

                    }
                }
                // The list is saved once, after all selected files have been tried; files that
                // failed to load are left out.
                SaveList();
            }
        }

        private void BStartAll_Click(object sender, RoutedEventArgs e)
        {
           foreach(UcDownloder du in LvTasks.Items)
            {
                du.Downloader.Start();

            }
        }

        private void BStopAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (UcDownloder du in LvTasks.Items)
            {
                du.Downloader.Stop();

            }
        }

        private void MiStart_Click(object sender, RoutedEventArgs e)
        {
            var du = this.LvTasks.SelectedItem as UcDownloder;
            if (du == null) return;

            du.Downloader.Start();
        }

        private void MiStop_Click(object sender, RoutedEventArgs e)
        {

              var du = this.LvTasks.SelectedItem as UcDownloder;
              if (du == null) return;

              du.Downloader.Stop();

        }

        private void MiOpenFolder_Click(object sender, RoutedEventArgs e)
        {
 
            var du = this.LvTasks.SelectedItem as UcDownloder;
            if (du == null) return;

            try
            {

            Process.Start(du.Downloader.DownloadPath.FullName);
            }
            catch { }

        }

        /// <summary>
        /// Stops and disposes the task but does not rewrite TaskList.txt; the removal is saved at
        /// the next SaveList call, such as on close.
        /// </summary>
        private void MiDelete_Click(object sender, RoutedEventArgs e)
        {

            var du = this.LvTasks.SelectedItem as UcDownloder;
            if (du == null) return;
            LvTasks.Items.Remove(du);
            du.Downloader.Stop();
            du.Downloader.Dispose();

            
        }

        /// <summary>
        /// Unlike MiDelete_Click, this calls DeleteCache instead of Dispose after stopping the
        /// task.
        /// </summary>
        private void MiDeleteAll_Click(object sender, RoutedEventArgs e)
        {
            var du = this.LvTasks.SelectedItem as UcDownloder;
            if (du == null) return;
            LvTasks.Items.Remove(du);
            du.Downloader.Stop();
            du.Downloader.DeleteCache();        
        }

        private  void MiShowFileMap_Click(object sender, RoutedEventArgs e)
        {
      
            var du = this.LvTasks.SelectedItem as UcDownloder;
            if (du == null) return;
            ShowDetial(du.Downloader);

        }

        /// <summary>
        /// The first redraw comes one interval (3 s) after the timer is enabled, because
        /// System.Timers.Timer does not fire immediately.
        /// </summary>
        void ShowDetial(FileDownloader dwer)
        {
            this.Selectedloader = dwer;
            this.UpdateTimer.Enabled = true;
            this.SvDetail.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Any mouse-down on the list hides the detail view and stops the refresh; a double-click
        /// shows it again through ShowDetial.
        /// </summary>
        private void LvTasks_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.SvDetail.Visibility = Visibility.Collapsed;
            this.UpdateTimer.Enabled = false;

        }

        private void LvTasks_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            var du = this.LvTasks.SelectedItem as UcDownloder;
            if (du == null) return;
            ShowDetial(du.Downloader);
        }
    }
}
