/*
 * A dialog that lets the user pick audio tracks, or a new track, to select and arm for recording.
 * The constructor fills a list with a create-new entry followed by the project's audio tracks,
 * then applies skin colours and localized text. OK clears every track's selection and selects the
 * chosen ones inside an undo block, and can switch off the always-arm preference. Closing the
 * window sets the don't-ask preference depending on whether OK closed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using CalsaVel.Vegas;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CalsaVel.RaldaVo.Skins;

namespace VegasUtilities
{
    public partial class NoArmedTrackForRecord : Window
    {
        private Vegas m_Vegas = null;
        private Project proj = null;
        List<int> trackSelected = new List<int>();
        /// <summary>
        /// Display strings for the list: the create-new label first, then one string per audio
        /// track; OkButton_Click parses these strings back into track numbers.
        /// </summary>
        List<string> audioTracks = new List<string>();
        /// <summary>
        /// Set only by OkButton_Click and read in Window_Closing to tell an OK close apart from any
        /// other close.
        /// </summary>
        bool closeFromOK = false;

        public NoArmedTrackForRecord(Vegas vegas)
        {
           try
           {
              m_Vegas = vegas;
              proj = vegas.Project;
              // A failure anywhere in setup is only logged, and the constructor still returns a
              // window.
              using (UndoBlock undo = new UndoBlock(proj, LRZ("RecordingAlert.Title")))
              {
                 InitializeComponent();
                 CheckBoxLoad(m_Vegas);
                 SetupSkins();
                 SetupStrings();
              }
           }
           catch(Exception ex)
           {
              m_Vegas.LogEvent("NoArmedTrackForRecord Init Failed: " + ex.Message);
           }
        }

        private void SetupStrings()
        {
            this.Title = LRZ("RecordingAlert.Title");
            m_Label1.Content = LRZ("RecordingAlert.Info");
            m_button1.Content = LRZ("RecordingAlert.OneTimeOption");
            m_text.Text = LRZ("RecordingAlert.DefaultOption");
            m_okButton.Content = LRZ("Button.ok");
            m_cancelButton.Content = LRZ("Button.cancel");
        }

        /// <summary>
        /// Copies the alpha, red, green and blue channels from a System.Drawing colour into a WPF
        /// colour.
        /// </summary>
        private Color GetWPFColor(System.Drawing.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public System.Windows.Media.Brush NormalColor { get; set; }
        public System.Windows.Media.Brush HoverColor { get; set; }
        public System.Windows.Media.Brush PressColor { get; set; }
        public System.Windows.Media.Brush TextColor { get; set; }
        public System.Windows.Media.Brush SelectedColor { get; set; }
        public System.Windows.Media.Brush HighlightTextColor { get; set; }
        public System.Windows.Media.Brush GrayTextColor { get; set; }
        public System.Windows.Media.Brush BorderLineColor { get; set; }
        public System.Windows.Media.Brush BackgroundColor { get; set; }

        private void SetupSkins()
        {
            BackgroundColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            NormalColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            HoverColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            PressColor = new SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            TextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.WindowText));
            SelectedColor = new SolidColorBrush(GetWPFColor(Skins.Colors.Highlight));
            HighlightTextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            GrayTextColor = new SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));
            BorderLineColor = new SolidColorBrush(GetWPFColor(Skins.Colors.Background));

            // The window and both panels use HoverColor, while the list and the two lines use
            // BackgroundColor; the other brushes are only exposed as properties.
            this.Background = HoverColor;
            m_Panel1.Background = m_Panel3.Background = HoverColor;
            m_List1.Background = BackgroundColor;
            m_Line1.Fill = BackgroundColor;
            m_Line2.Fill = BackgroundColor;
        }

        public static string LRZ(string id)
        {
            // Prefixes the id before lookup, so "Button.ok" is looked up as
            // "VegasUtilities.Button.ok".
            return Vegas.LRZ(String.Format("VegasUtilities.{0}", id));
        }

        private void CheckBoxLoad(Vegas vegas)
        {
           audioTracks.Add(LRZ("RecordingAlert.CreateNewTrack"));
           int count = 0;
           foreach (Track t in proj.Tracks)
           {
              if (t.IsAudio())
              {
                  // Each entry is the track label, the track's DisplayIndex, four spaces and the
                  // track name; OkButton_Click uses the four spaces as its separator.
                  audioTracks.Add(LRZ("RecordingAlert.TrackNumber") + t.DisplayIndex.ToString() + "    " + t.Name);
                 ++count;
              }
              // count only rises for audio tracks, so the list stops after 99 audio tracks plus
              // the create-new entry.
              if (count >= 99) break;
           }

           m_List1.ItemsSource = audioTracks;
        }

        private void OkButton_Click(Object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(proj, LRZ("RecordingAlert.Title")))
            {
                foreach (Track track in proj.Tracks)
                {
                    track.Selected = false;
                }

                foreach (object i in m_List1.SelectedItems)
                {
                    string selectedTrack = i.ToString();

                    // The create-new entry is recognised by comparing it with the localized label
                    // text.
                    if (selectedTrack == LRZ("RecordingAlert.CreateNewTrack"))
                    {
                        // The new track is created at index Tracks.Count, which places it after
                        // every existing track.
                        AudioTrack newTrack = new AudioTrack(proj, proj.Tracks.Count, "new audio track");
                        proj.Tracks.Add(newTrack);
                        newTrack.Selected = true;
                        var isRecord = newTrack.ArmRecord;
                    }
                    else
                    {
                        string trackLabel = LRZ("RecordingAlert.TrackNumber");
                        // Recovers the track number by stripping the label prefix, cutting at the
                        // four-space separator and keeping only digits. For example, with the
                        // label "Track ", the entry "Track 3    Vocals" gives "3", which selects
                        // Tracks[2], so the displayed number is used as a 1-based index.
                        string numberPart = selectedTrack.StartsWith(trackLabel) ? selectedTrack.Substring(trackLabel.Length) : selectedTrack;
                        int separator = numberPart.IndexOf("    ");
                        if (separator >= 0)
                            numberPart = numberPart.Substring(0, separator);
                        string extractedNumber = new string(numberPart.Where(c => char.IsDigit(c)).ToArray());
                        int trackNumber = -1;
                        int.TryParse(extractedNumber, out trackNumber);
                        AudioTrack existedTrack = (AudioTrack)proj.Tracks[trackNumber - 1];
                        existedTrack.Selected = true;
                        var isRecord = existedTrack.ArmRecord;
                    }
                }
            }

           // This preference change happens after the undo block has closed.
           if (m_button2.IsChecked.GetValueOrDefault()) 
              m_Vegas.SetPreference(TPreferenceBOOLType.PREF_BOOL_ALWAYS_ARM_TRACK_AND_RECORD, false);

           closeFromOK = true;
           this.Close();
        }

        private void CancelButton_Click(Object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
           // Runs on every close, including Cancel and the title-bar button: the preference is set
           // to false first and then to true only when OK closed the window.
           m_Vegas.SetPreference(TPreferenceBOOLType.PREF_BOOL_DONT_ASK_ARM_RECORD, false);
           if(closeFromOK)
              m_Vegas.SetPreference(TPreferenceBOOLType.PREF_BOOL_DONT_ASK_ARM_RECORD, true);
        }

        private void ListViewScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ScrollViewer scrollviewer = (ScrollViewer)sender;
            // Moves the offset by the raw wheel delta and marks the event handled, so the default
            // wheel scrolling does not also run.
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta);
            e.Handled = true;
        }
    }
}
