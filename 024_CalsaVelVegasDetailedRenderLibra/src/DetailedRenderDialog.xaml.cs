/*
 * The render-progress pane's window: it shows the host's render in a ProgressControl (elapsed time,
 * CPU and memory use of the host process, the output file, its size and the free disk space once
 * the render finishes) and acts on the finish options (open the file, close the window). Cancel
 * asks through ConfirmDialog, which cancels the host's render.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;

namespace CalsaVel.Vegas.DetailedRenderLibrary
{
    public partial class DetailedRenderDialog : Window
    {
        /// <summary>The performance-counter instance name of the host process, found once at start.</summary>
        private static string s_processInstanceName;

        private readonly Vegas m_vegas;
        private readonly DispatcherTimer m_timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private readonly DateTime m_started = DateTime.Now;
        private PerformanceCounter m_cpuCounter;

        public DetailedRenderDialog(Vegas vegas)
        {
            m_vegas = vegas;
            InitializeComponent();
            Title = LRZ("Title");
            m_cancelButton.Content = LRZ("Button.Cancel");
            m_vegas.RenderFinished += HandleRenderFinished;
            m_timer.Tick += (sender, args) => UpdatePerformance();
            m_timer.Start();
        }

        /// <summary>
        /// Finds the "Process" counter instance (e.g. "name#1") whose process id is the given one;
        /// null when counters are not available.
        /// </summary>
        public static string GetPerformanceCounterProcessName(int processId, string processName)
        {
            try
            {
                var category = new PerformanceCounterCategory("Process");
                foreach (string instance in category.GetInstanceNames().Where(name => name.StartsWith(processName, StringComparison.OrdinalIgnoreCase)))
                {
                    using (var counter = new PerformanceCounter("Process", "ID Process", instance, true))
                    {
                        if ((int)counter.RawValue == processId)
                        {
                            return s_processInstanceName = instance;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // No counters on this system: CPU use stays blank.
            }
            return null;
        }

        private void UpdatePerformance()
        {
            m_progress.m_elapsedTimeValueText.Text = (DateTime.Now - m_started).ToString(@"hh\:mm\:ss");
            m_progress.m_memoryUsageValue.Text = string.Format("{0:0} MB", Process.GetCurrentProcess().WorkingSet64 / (1024.0 * 1024.0));
            try
            {
                if (m_cpuCounter == null && s_processInstanceName != null)
                    m_cpuCounter = new PerformanceCounter("Process", "% Processor Time", s_processInstanceName, true);
                if (m_cpuCounter != null)
                    m_progress.m_cpuUsageValue.Text = string.Format("{0:0} %", m_cpuCounter.NextValue() / Environment.ProcessorCount);
            }
            catch (Exception)
            {
                m_cpuCounter = null;
            }
        }

        private void HandleRenderFinished(object sender, RenderStatusEventArgs args)
        {
            Dispatcher.Invoke(() =>
            {
                string file = args.RenderArgs?.OutputFile;
                m_progress.m_progressbarStatus.Value = args.Status == RenderStatus.Complete ? 100 : 0;
                m_progress.m_filePathText.Text = file ?? "";
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    m_progress.m_renderedFileSizeValueText.Text = string.Format("{0:0.0} MB", new FileInfo(file).Length / (1024.0 * 1024.0));
                    m_progress.m_diskSpaceValue.Text = string.Format("{0:0.0} GB", new DriveInfo(Path.GetFullPath(file)).AvailableFreeSpace / (1024.0 * 1024.0 * 1024.0));
                    if (args.Status == RenderStatus.Complete && m_progress.m_checkboxOpenFile.IsChecked == true)
                        Process.Start(file);
                }
                UpdatePerformance();
                if (m_progress.m_checkboxCloseDialog.IsChecked == true)
                    Close();
            });
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            var confirm = new ConfirmDialog(m_vegas, this) { Owner = this };
            confirm.ShowDialog();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            m_timer.Stop();
            m_vegas.RenderFinished -= HandleRenderFinished;
            m_cpuCounter?.Dispose();
        }

        private static string LRZ(string id)
        {
            return Vegas.LRZ(string.Format("DetailedRenderDlg.{0}", id));
        }
    }
}
