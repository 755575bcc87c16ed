/*
 * Collects log lines in memory, then writes them to a file and optionally shows them in a modal
 * dialog. Entries added through AddLogEntry are only persisted by WriteLog, which does nothing
 * when the list is empty. GetLogText returns the same lines joined with line breaks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace VegasScripts
{
    public class Logger
    {
        private string logFilePath;
        public string LogFilePath => logFilePath;

        public string GetLogText()
        {
            return String.Join(Environment.NewLine, log.ToArray());
        }

        List<string> log = new List<string>();
        public Logger(string logFilePath)
        {
            this.logFilePath = logFilePath;
        }

        public void ShowLogAsDialog(string title)
        {
            // a form-based log
            Form f = new Form();
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.StartPosition = FormStartPosition.CenterParent;

            f.MaximizeBox = f.MinimizeBox = f.HelpButton = false;
            f.ShowInTaskbar = false;

            f.Text = String.IsNullOrEmpty(title) ? "Log" : title;
            
            // GrowOnly lets the form expand to fit the table panel but never shrink below its
            // initial size.
            f.AutoSizeMode = AutoSizeMode.GrowOnly;
            f.AutoSize = true;

            var tlayout = new TableLayoutPanel();
            tlayout.AutoSize = true;
            tlayout.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // One column with AddRows stacks each added control on its own row: the file label
            // first, then the text box.
            tlayout.GrowStyle = TableLayoutPanelGrowStyle.AddRows;
            tlayout.ColumnCount = 1;

            f.Controls.Add(tlayout);

            var labelText = new Label();
            labelText.Text = "Log file: " + logFilePath;
            labelText.AutoSize = true;
            labelText.Margin = new Padding(8, 8, 8, 8);
            labelText.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            tlayout.Controls.Add(labelText);

            var tb = new TextBox();
            tb.Lines = log.ToArray();
            tb.ReadOnly = true;
            tb.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            tb.Margin = new Padding(8, 0, 8, 8);
            tb.Multiline = true;
            tb.ScrollBars = ScrollBars.Both;
            // The text box keeps a fixed 300 by 300 size and scrolls both ways instead of growing
            // with long logs.
            tb.Size = new System.Drawing.Size(300, 300);
            

            tlayout.Controls.Add(tb);

            // ShowDialog blocks until the dialog is closed; the form is disposed in finally even
            // if showing it throws.
            try { f.ShowDialog(); }
            finally { f.Dispose(); }
        }

        public void WriteLog()
        {
            WriteLog(true);
        }

        public void WriteLog(bool showDialog)
        {
            // An empty log writes no file and shows no dialog.
            if (log.Count > 0)
            {
                // StreamWriter on a path replaces any existing file, so each call writes the full
                // current list rather than appending.
                using (TextWriter writer = new StreamWriter(logFilePath))
                {
                    foreach (string line in log)
                    {
                        writer.WriteLine(line);
                    }
                }

                if (showDialog)
                {
                    ShowLogAsDialog("Log");
                }
            }
        }

        public void AddLogEntry(string entry)
        {
            log.Add(entry);
        }
    }
}
