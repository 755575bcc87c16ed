/*
 * Drives a five-tab guided panel that builds a VEGAS project from the user's choices. The media
 * list (mediaList) holds the clip order. Adding files and drag-and-drop edit that list, and
 * UpdateTimeline rebuilds track 0 and an audio track from it. Each clip's video and audio events
 * are grouped so TrackEventsSync can move them together. Each Next button applies its step inside
 * an undo block and first removes what that step added before, so a step can be revisited without
 * stacking effects; most Previous buttons also undo their step's timeline changes. The title step
 * shifts every event five seconds later and the music step spans the project length at that
 * moment, so the steps depend on being run in tab order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using CalsaVel.Vegas;
using System.Windows.Shapes;
using CalsaVel.RaldaVo.Skins;
using System.IO;
using Microsoft.Win32;
using System.Windows.Resources;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Windows.Interop;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Drawing.Imaging;

namespace CalsaVel.Vegas.GPCLibrary {
    /// <summary>
    /// Interaction logic for gpclibrarypane.xaml
    /// </summary>
    public partial class UserControl1 : UserControl {
        /// <summary>
        /// The host application object; every project, dialog, preference, plug-in lookup and frame
        /// command in this panel goes through it.
        /// </summary>
        private Vegas m_vegas = null;   // Object to hold the original Vegas panel.
        /// <summary>
        /// Taken once in the constructor, so every step edits the project that was open when the
        /// panel was built.
        /// </summary>
        private Project m_proj;         // Convenient object representing the current project.
        /// <summary>
        /// A separate window owned by the main window; it is closed when the user switches to
        /// power-user mode or a render completes.
        /// </summary>
        private TimelineBlocker timelineBlocker;
        private ProgressBar progressBar;

        /// <summary>
        /// One static instance is shared by every uniqueNum call, so calls in quick succession do
        /// not get generators seeded from the same clock value.
        /// </summary>
        private readonly static Random random = new Random();

        /// <summary>
        /// Stills get five seconds each on the timeline, and the opening title fills the first five
        /// seconds that every other event is pushed past.
        /// </summary>
        private Timecode FIVE_SEC = new Timecode("00:00:05.000");
        /// <summary>
        /// Zero length. A stream or media of this length is treated as a still image, and this
        /// value is also the start time for the title and the music.
        /// </summary>
        private Timecode NO_LENGTH = new Timecode("00:00:00.000");
        /// <summary>
        /// Used as the overlap between neighbouring events in the fade step and as the length of
        /// the title's fade-out.
        /// </summary>
        private Timecode HALF_SEC = new Timecode(500);
        /// <summary>
        /// Indices uniqueNum has already handed out in the current round; the list is emptied once
        /// it holds all 24.
        /// </summary>
        List<int> generated = new List<int>(24);
        /// <summary>
        /// Bound as the ListView's ItemsSource, so adds, removes and reorders show in the list at
        /// once; UpdateTimeline lays clips out in this order.
        /// </summary>
        private ObservableCollection<MediaData> mediaList = new ObservableCollection<MediaData>();

        /// <summary>
        /// False until UpdateTimeline first runs. That first run deletes every track the project
        /// already had; later runs only rebuild the tracks this panel creates.
        /// </summary>
        bool hasCleared = false;

        /// <summary>
        /// Backing store for TransitionDict, shared by all instances and filled on first read.
        /// </summary>
        static Dictionary<string, Guid> dictionary;
        /// <summary>
        /// Maps each display name in Keys to the class ID that NextButton2_Click passes to
        /// FindChildByClassID to find the transition plug-in.
        /// </summary>
        public static Dictionary<string, Guid> TransitionDict
        {
            get
            {
                // Built lazily, so the table is only created once a transition is first needed.
                if (dictionary == null)
                {
                    dictionary = new Dictionary<string, Guid>();
                    dictionary.Add("Sony Page Roll", new Guid("1683f168-fa47-4a82-98f4-be52a7f36a31"));
                    dictionary.Add("Sony Page Peel", new Guid("99418c6a-19fd-4c62-b692-24a0d315a878"));
                    dictionary.Add("Sony Page Loop", new Guid("f8e30798-ee56-49e1-82be-bd56e52e4007"));
                    dictionary.Add("Sony Portals", new Guid("5856937c-3603-4378-83cf-889423820f39"));
                    dictionary.Add("Sony Swap", new Guid("59caf1a5-1c2f-11d4-817e-00b0d0205515"));
                    dictionary.Add("Sony Split", new Guid("af080382-201f-11d4-817e-00b0d0205515"));
                    dictionary.Add("Sony Slide", new Guid("3f2b7302-211c-11d4-817e-00b0d0205515"));
                    dictionary.Add("Sony Spiral", new Guid("1d96d3e2-227c-11d4-817e-00b0d0205515"));
                    dictionary.Add("Sony Cross Effect", new Guid("e6206561-24cf-11d4-817e-00b0d0205515"));
                    dictionary.Add("Sony Venetian Blinds", new Guid("bf8ef6da-4ed5-4f9c-b549-919490f88b2f"));
                    dictionary.Add("Sony 3D Cascade", new Guid("f4d82040-d40f-44ad-bb24-6aab29dc21f1"));
                    dictionary.Add("Sony 3D Fly In/Out", new Guid("573fa5a1-f314-4539-9bb1-77fa92d4e7cd"));
                    dictionary.Add("Sony 3D Shuffle", new Guid("e38b2b4a-ba99-4f67-b533-1997297850dd"));
                    dictionary.Add("Sony 3D Blinds", new Guid("c843a552-aaeb-411c-8481-cf4c52a336e3"));
                    dictionary.Add("Sony Flash", new Guid("51a37fe8-9c77-430d-b32a-ab5db25739e9"));
                    dictionary.Add("Sony Dissolve", new Guid("a6c9ef42-1467-47be-8dff-0fc2fec07502"));
                    dictionary.Add("Sony Clock Wipe", new Guid("af87b431-d301-11d2-8305-00c04f68f454"));
                    dictionary.Add("Sony Iris", new Guid("b520e402-3dee-11d3-afd4-00c04f6b807e"));
                    dictionary.Add("Sony Push", new Guid("f611a8e3-d63c-11d2-8305-00c04f68f454"));
                    dictionary.Add("Sony Squeeze", new Guid("f611a8e7-d63c-11d2-8305-00c04f68f454"));
                    dictionary.Add("Sony Linear Wipe", new Guid("a09106d0-5344-11d2-95cc-00c04f8edc2d"));
                    dictionary.Add("Sony Barn Door", new Guid("b3b78e01-d147-11d2-8305-00c04f68f454"));
                    dictionary.Add("Sony Zoom", new Guid("f611a8e5-d63c-11d2-8305-00c04f68f454"));
                    dictionary.Add("Sony Gradient Wipe", new Guid("e97a8331-d099-440d-aac5-9b7cc856ae9f"));



                }
                return dictionary;
            }
        }
       /// <summary>
       /// Indexed by uniqueNum, which returns 0 to 23, so only the first 24 names can be drawn;
       /// each of those 24 has an entry in TransitionDict.
       /// </summary>
       string[] Keys = { "Sony Page Roll","Sony Page Peel","Sony Page Loop" ,"Sony Portals" ,"Sony Swap" ,"Sony Split" 
,"Sony Slide" ,"Sony Spiral" ,"Sony Cross Effect","Sony Venetian Blinds","Sony 3D Cascade","Sony 3D Fly In/Out","Sony 3D Shuffle","Sony 3D Blinds" ,"Sony Flash"
,"Sony Dissolve" ,"Sony Clock Wipe","Sony Iris","Sony Push","Sony Squeeze","Sony Linear Wipe","Sony Barn Door","Sony Zoom","Sony Gradient Wipe","Sony Morph Wipe","Sony Heart Wipe" };



        /// <summary>
        /// UserControl class constructor.
        /// </summary>
        /// <param name="vegas">Object to hold the original Vegas panel.</param>
        public UserControl1(Vegas vegas) {
            //
            // Required to initialize variables
            //
            m_vegas = vegas;
            // Read before InitializeComponent; the XAML-created controls are only usable after
            // InitializeComponent returns.
            m_proj = m_vegas.Project;
            InitializeComponent();
            // The blocker window is created here and stays open until closed by
            // PowerUserButton_Click or by a completed render.
            timelineBlocker = new TimelineBlocker(m_vegas);
            timelineBlocker.AdjustPlexiglass();
            // Setting Owner to the main window handle makes the host window own this WPF window,
            // so it stays above the main window and minimizes with it.
            WindowInteropHelper helper = new WindowInteropHelper(timelineBlocker);
            helper.Owner = m_vegas.MainWindow.Handle;
            // Both setup calls paint or label named XAML elements, so they must run after
            // InitializeComponent.
            SetupSkins();
            SetupStrings();


            // Quick starter!
            m_addButton.RaiseEvent( new RoutedEventArgs(Button.ClickEvent));

        }
        #region Skin Support
        /// <summary>
        /// Copies the alpha, red, green and blue bytes one by one, because System.Drawing and WPF
        /// use different Color types.
        /// </summary>
        private global::System.Windows.Media.Color GetWPFColor(System.Drawing.Color c)
        {
            // Stupid color conversion!! Why are Colors different in WPF than Winforms?????
            return global::System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        public Brush NormalColor { get; set; }
        public Brush HoverColor { get; set; }
        public Brush PressColor { get; set; }
        public Brush TextColor { get; set; }
        public Brush SelectedColor { get; set; }
        public Brush HighlightTextColor { get; set; }
        public Brush GrayTextColor { get; set; }
        public Brush BorderLineColor { get; set; }
        public Brush BackgroundColor { get; set; }
        /// <summary>
        /// Builds one brush per skin color from the host's current theme and applies them to the
        /// tabs, grids and panels so the panel matches the editor.
        /// </summary>
        private void SetupSkins()
        {
            this.BackgroundColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlLightLight));
            this.NormalColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlLight));
            this.HoverColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlDark));
            this.PressColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.ControlDarkDark));
            this.TextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.WindowText));
            this.SelectedColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.Highlight));
            this.HighlightTextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.HighlightText));
            this.GrayTextColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.GrayText));
            this.BorderLineColor = new System.Windows.Media.SolidColorBrush(GetWPFColor(Skins.Colors.Background));

            // Chained assignment is evaluated right to left, so every element in the chain gets
            // the same NormalColor brush.
            m_audioStackPanel.Background = m_fadesStackPanel.Background = m_titleStackPanel.Background = m_deliveryStackPanel.Background = this.NormalColor;
            m_List1.Background = m_fadesStackPanel.Background = m_titleStackPanel.Background = this.NormalColor;
            // The control's own background takes the darker hover shade, which shows around the
            // lighter tab contents.
            this.Background = this.HoverColor;

            m_tabs.Background = m_grid1.Background = m_grid2.Background = m_grid3.Background = m_grid4.Background = m_grid5.Background = this.BackgroundColor;
            m_tab1.Background = m_tab2.Background = m_tab3.Background = m_tab4.Background = m_tab5.Background = this.BackgroundColor;

            m_tabs.BorderBrush = this.BorderLineColor;
        }
        #endregion
        /// <summary>
        /// Fills every label and button from the localized string table through LRZ; the XAML sets
        /// no text of its own.
        /// </summary>
        private void SetupStrings()
        {
            m_videosAndImages.Text = UserControl1.LRZ("VideosAndImagesText");

            m_addButton.Content = UserControl1.LRZ("AddButton");
            m_removeButton.Content = UserControl1.LRZ("RemoveButton");
            m_clearAllButton.Content = UserControl1.LRZ("ClearAllButton");

            m_updateTimeline.Content = UserControl1.LRZ("UpdateTimeline");

            m_fadesAndTransitions.Text = UserControl1.LRZ("FadesAndTransitionsText");
            m_noFadesOrTransitions.Content = UserControl1.LRZ("NoFadesOrTransitions");
            m_fades.Content = UserControl1.LRZ("Fades");
            m_transitions.Content = UserControl1.LRZ("Transitions");

            m_addTitle.Text = UserControl1.LRZ("AddTitleText");
            m_removeTitleButton.Content = UserControl1.LRZ("RemoveButton");

            m_musicOrAudio.Text = UserControl1.LRZ("MusicOrAudioText");
            m_browseButton.Content = UserControl1.LRZ("BrowseButton");
            m_removeAudioButton.Content = UserControl1.LRZ("RemoveButton");
            m_audioLabel.Content = UserControl1.LRZ("TitleLabel");
            m_audioFilePath.Text = UserControl1.LRZ("AudioFilePathInfo");

            m_delivery.Text = UserControl1.LRZ("DeliveryText");
            m_createVideo.Content = UserControl1.LRZ("CreateVideo");
            m_deleteAndStartAgain.Content = UserControl1.LRZ("DeleteAndStartAgain");
            m_saveProj.Content = UserControl1.LRZ("SaveProject");
            m_videoRenderer.Content = UserControl1.LRZ("VideoRenderer");
            m_upload.Content = UserControl1.LRZ("Upload");
            m_youtube.Content = UserControl1.LRZ("YouTube");
            m_vimeo.Content = UserControl1.LRZ("Vimeo");

            m_applyButton.Content = UserControl1.LRZ("ApplyButton");
            m_nextButton1.Content = m_nextButton2.Content = m_nextButton3.Content = m_nextButton4.Content = UserControl1.LRZ("NextButton");
            m_preButton1.Content = m_preButton2.Content = m_preButton3.Content = m_preButton4.Content = UserControl1.LRZ("PreviousButton");
            // The power-user buttons use the host's own string key directly instead of the
            // GuidedVideoCreator prefix that LRZ adds.
            m_powerUserButton1.Content = m_powerUserButton2.Content = m_powerUserButton3.Content = m_powerUserButton4.Content = m_powerUserButton5.Content= Vegas.LRZ("QuickStart.PowerUserModeTitle");
        }
        /// <summary>
        /// Prefixes the id with the panel's namespace: LRZ("AddButton") looks up
        /// "GuidedVideoCreator.AddButton".
        /// </summary>
        public static string LRZ(string id) {
            return Vegas.LRZ(string.Format("GuidedVideoCreator.{0}", id));
        }

        /// <summary>
        /// Lets the user pick several clips or pictures, adds each to the media pool and to
        /// mediaList with a title and thumbnail, and shows a progress window while the files are
        /// processed.
        /// </summary>
        private async void AddButton_Click(object sender, RoutedEventArgs e)
        {
          
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = Vegas.LRZ("QuickStart.ProjMediaTitle");
            // The filter holds three label and pattern pairs separated by bars; the first pair
            // combines the video and image patterns.
            dlg.Filter = " All files(*.*)| *.MP4; *.AVI; *.MOV; *.M2T; *.TS; *.mts; *.m2ts; *.AVC; *.BSF; *.264; *.MPG; *.MPEG; *.MMV; *.M2P; *.WMV; *.ASF;*.BMP; *.JPG; *.JPE; *JPEG; *.GIF; *.PNG;|Video files| *.MP4; *.AVI; *.MOV; *.M2T; *.TS; *.mts; *.m2ts; *.AVC; *.BSF; *.264; *.MPG; *.MPEG; *.MMV; *.M2P; *.WMV; *.ASF; |Image Files| *.BMP; *.JPG; *.JPE; *JPEG; *.GIF; *.PNG;";
            dlg.Multiselect = true;
            Stream stream;
            
            if (dlg.ShowDialog() == true)
            {


                // The work queued on the pool thread only hands the window creation straight back
                // to the UI thread, because the progress window must be created on the UI thread.
                await Task.Run(() =>
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        progressBar = new ProgressBar(m_vegas);
                        progressBar.AdjustPosition();
                        WindowInteropHelper helper = new WindowInteropHelper(progressBar);
                        helper.Owner = m_vegas.MainWindow.Handle;
                    });
                });
                
                foreach (string fileName in dlg.FileNames)
                {
                    try
                    {
                        // OpenRead opens this file for reading; an unreadable file throws,
                        // which lands in the catch for that file only.
                        if ((stream = File.OpenRead(fileName)) != null)
                        {
                            using (stream)
                            {
                                

                                MediaData media = new MediaData();
                                if (File.Exists(fileName))
                                {
                                    
                                    // Adding to the pool here lets UpdateTimeline later find the
                                    // media by path instead of creating a new instance.
                                    m_proj.MediaPool.AddMedia(fileName);
                                    media.FullPath = fileName;

                                    // Keeps the text after the last backslash: "clips\beach.mp4"
                                    // gives "beach.mp4". With no backslash, LastIndexOf returns -1
                                    // and the whole name is kept.
                                    media.Title = fileName.Substring(fileName.LastIndexOf('\\') + 1,
                                                fileName.Length - fileName.LastIndexOf('\\') - 1);
                                    // The thumbnail is set before the item is added, so the row is
                                    // created with its picture already present.
                                    ThumbnailGenerator(fileName, media);

                                    mediaList.Add(media);

                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // The error is shown per file and the loop goes on with the next file.
                        VegasUtilities.InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), UserControl1.LRZ("PluralError"));
                    }
                }

                // Closed only after every selected file has been handled.
                progressBar.Close();
            }

            // Assigned even when the dialog is cancelled, so the list is bound after the
            // constructor's automatic click whatever the user chose.
            m_List1.ItemsSource = mediaList;
        }
        
        /// <summary>
        /// Removes the selected clips from the list, from every track that uses them and from the
        /// media pool, all as one undo step.
        /// </summary>
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add videos/still-images")))
            {
                if (m_List1.SelectedItems.Count > 0)
                {
                    // Walks backward because removing an item from mediaList also drops it from
                    // SelectedItems, which shifts the indices of later selections.
                    for (int i = m_List1.SelectedItems.Count - 1; i > -1; i--)
                    {
                        MediaData SelectedMedia = (MediaData)m_List1.SelectedItems[i];
                        // Events on any track are removed when their active take plays this media,
                        // so no event is left pointing at pool media that is about to be removed.
                        Media x = m_proj.MediaPool.Find(SelectedMedia.FullPath);
                        foreach (Track track in m_proj.Tracks)
                        {
                            for (int j = track.Events.Count - 1; j > -1; j--)
                            {
                                TrackEvent Event = track.Events[j];
                                if (Event.ActiveTake.Media == x)
                                {
                                    track.Events.Remove(Event);
                                }
                            }
                        }
                        mediaList.Remove(SelectedMedia);
                        // The pool entry is removed only after the events that referenced it are
                        // gone.
                        m_proj.MediaPool.Remove(SelectedMedia.FullPath);
                    }
                }
            }


        }

        /// <summary>
        /// Deletes every track in the project, then every pool entry that came from the list, then
        /// the list itself, as one undo step.
        /// </summary>
        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add videos/still-images")))
            {

                m_proj.Tracks.Clear();

                foreach (MediaData x in mediaList)
                {
                    m_proj.MediaPool.Remove(x.FullPath);
                }

                mediaList.Clear();
            }

        }

        /// <summary>
        /// Rebuilds the timeline from the list before moving to the fades step, because that step
        /// works on the events of track 0.
        /// </summary>
        private void NextButton1_Click(object sender, RoutedEventArgs e)
        {

            UpdateTimeline();
            m_tab2.IsSelected = true;

        }

        /// <summary>
        /// Lets the user see the current list order on the timeline without leaving the first step.
        /// </summary>
        private void UpdateTimeline_Click(object sender, RoutedEventArgs e) {

           

            UpdateTimeline();

        }

        /// <summary>
        /// Undoes the fade overlaps before going back. Events are laid end to end from zero again:
        /// 5-second events at 0, 4.5 and 9 move to 0, 5 and 10.
        /// </summary>
        private void PreviousButton1_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Fades/Transitions"))) {

                TrackEvents es = m_proj.Tracks.Count > 0 ? m_proj.Tracks[0].Events : null;
                Timecode pos = new Timecode("00:00:00.000");
                for (int i = 0; es != null && i < es.Count; i++)
                {
                    es[i].AdjustStartLength(pos, es[i].Length, false);
                    // Moves the grouped audio events to the new start of their video event.
                    TrackEventsSync(es[i]);
                    // pos is advanced after the event has moved, so the next event starts where
                    // this one now ends.
                    pos = pos + es[i].Length;
                }
            }

            m_tab1.IsSelected = true;
        }

        /// <summary>
        /// Applies the chosen fade mode to the events of track 0, then moves to the title step.
        /// </summary>
        private void NextButton2_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Fades/Transitions"))) {

                // Only works when the first track is a video track, as UpdateTimeline creates it;
                // otherwise the step does nothing except switch tabs.
                if (m_proj.Tracks.Count > 0 && m_proj.Tracks[0].IsVideo())
                {
                    TrackEvents es = m_proj.Tracks[0].Events;
                    if (m_noFadesOrTransitions.IsChecked == true)
                    {
                        // if NOne selected, just adjust the video events
                        Timecode pos = new Timecode("00:00:00.000");
                        // "None" packs the events end to end from zero, which removes any overlap
                        // left by an earlier fade pass.
                        for (int i = 0; i < es.Count; i++)
                        {

                            es[i].AdjustStartLength(pos, es[i].Length, false);
                            pos = pos + es[i].Length;
                            TrackEventsSync(es[i]);

                        }

                    }
                    else if (m_fades.IsChecked == true || m_transitions.IsChecked == true)
                    {
                        // At least two events are needed for an overlap.
                        if (es.Count > 1)
                        {
                            // Starts at 1, so the first event keeps its position and each later
                            // event is placed relative to the one before it, which has already
                            // moved.
                            for (int i = 1; i < es.Count; i++)
                            {
                                // Events of half a second or less are left where they are.
                                if (es[i].Length > HALF_SEC)
                                {
                                    // Starts each event half a second before the previous one
                                    // ends: 5-second events at 0, 5 and 10 become 0, 4.5 and 9,
                                    // and that overlap forms the fade between them.
                                    es[i].AdjustStartLength(es[i - 1].End - HALF_SEC, es[i].Length, false);
                                    TrackEventsSync(es[i]);
                                    // Clears any transition set by an earlier pass, so the fades
                                    // option leaves plain fades; the transitions option then
                                    // attaches a new one.
                                    es[i].FadeIn.Transition = null;
                                    if (m_transitions.IsChecked == true)
                                    {
                                        // This starting value is always replaced, because
                                        // TryGetValue writes the out parameter whether or not the
                                        // key is found.
                                        Guid x = new Guid("1683f168-fa47-4a82-98f4-be52a7f36a31");
                                        // Each event draws an index not used yet in the current
                                        // round of 24, so the same transition does not repeat
                                        // until the round is exhausted.
                                        int UniqueRandom = uniqueNum();
                                        String val = Keys[UniqueRandom];

                                        if (TransitionDict.TryGetValue(val, out x))
                                        {

                                            // Finds the transition plug-in by class ID among the
                                            // host's transitions and wraps it in a new Effect for
                                            // this event's fade-in.
                                            PlugInNode pluginNode = m_vegas.Transitions.FindChildByClassID(x);

                                            Effect addEffect = new Effect(pluginNode);

                                            es[i].FadeIn.Transition = addEffect;

                                        }

                                    }
                                }

                            }
                        }

                    }
                }
            }
            // The tab changes even when there was no video track to work on.
            m_tab3.IsSelected = true;
        }

        /// <summary>
        /// Going back from the title step removes the title and shifts the events back, so the fade
        /// step sees the layout it created.
        /// </summary>
        private void PreviousButton2_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Openning Title"))) {


                ResetOpenningTitle();

            }
            m_tab2.IsSelected = true;
        }

        /// <summary>
        /// Inserts a five-second centered title at the start of track 0, holding the text typed by
        /// the user, and moves everything else five seconds later.
        /// </summary>
        private void NextButton3_Click(object sender, RoutedEventArgs e) {

            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Openning Title"))) {

                // An earlier title is removed first, so repeated visits do not stack titles or
                // push the events further out.
                ResetOpenningTitle();

                // An empty text box means no title is added, and the earlier title has already
                // been removed.
                if (m_proj.Tracks.Count > 0 && m_proj.Tracks[0].IsVideo() && m_openTitle.Text != "")
                {

                    Track videoTrack = m_proj.Tracks[0];

                    // Looks up the titles-and-text generator by its unique ID and creates
                    // generated media from its "(Default)" preset.
                    PlugInNode plugInNode = m_vegas.Generators.FindChildByUniqueID("{Svfx:com.vegascreativesoftware:titlesandtext}");

                    Media newMedia = new Media(plugInNode, "(Default)");

                    // Walks from the last event backward, so no event is moved onto a later event
                    // that has not moved yet.
                    for (int i = videoTrack.Events.Count - 1; i > -1; i--)
                    {
                        TrackEvent x = videoTrack.Events[i];
                        x.AdjustStartLength(x.Start + FIVE_SEC, x.Length, false);
                        TrackEventsSync(x);
                    }


                    Effect newEffect = newMedia.Generator;
                    OFXEffect oFXEffect = newEffect.OFXEffect;
                    if (oFXEffect != null)
                    {
                        // Find its Text property
                        var parameter = oFXEffect.FindParameterByName("Text") as OFXStringParameter;

                        if (parameter != null)
                        {
                            
                            // A Windows Forms RichTextBox is used to parse and rewrite the RTF
                            // held by the generator's Text parameter.
                            System.Windows.Forms.RichTextBox richTextBox = new System.Windows.Forms.RichTextBox();

                            richTextBox.Rtf = parameter.Value;
                           
                            richTextBox.SelectAll();
                           
                            // The preset's font is read before Clear, which discards the selection
                            // formatting.
                            var selectedFont = richTextBox.SelectionFont;
                           
                            richTextBox.Clear();
                           
                            richTextBox.AppendText(m_openTitle.Text);
                           
                            richTextBox.SelectAll();
                           
                            // Keeps the preset's font name, style and unit but sets the size to
                            // 14, then centers the text.
                            using (System.Drawing.Font titleFont = new System.Drawing.Font(selectedFont.Name, 14, selectedFont.Style, selectedFont.Unit))
                            {
                                richTextBox.SelectionFont = titleFont;
                            }
                            
                            richTextBox.SelectionAlignment = System.Windows.Forms.HorizontalAlignment.Center;

                            // Writing the new RTF back makes the generated media render the user's
                            // title.
                            parameter.Value = richTextBox.Rtf;
                            richTextBox.Dispose();
                        }
                    }

                    MediaStream stream2 = newMedia.Streams[0];
                    // Starts at zero with a length of five seconds, which is the gap opened by the
                    // shift above.
                    VideoEvent videoEvent = new VideoEvent(NO_LENGTH, FIVE_SEC);
                    videoTrack.Events.Add(videoEvent);
                    // The title fades out over its last half second.
                    videoEvent.FadeOut.Length = HALF_SEC;
                    Take concretTake = new Take(stream2);
                    // The take is attached after the event is on the track and plays the
                    // generator's first stream.
                    videoEvent.Takes.Add(concretTake);
                }
            }

            m_tab4.IsSelected = true;
        }

        /// <summary>
        /// Stores the chosen audio file path in m_audioFilePath; NextButton4_Click reads that text
        /// later, and nothing is added to the project here.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e) {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

            dlg.Filter = "Audio files |*.AA3; *.AIF; *.AIFF; *.FLAC; *.MP3; *.OGG; *.PCA; *.SND; *.W64; *.WAV; *.WMA";
            dlg.Multiselect = false;
            Stream stream;
            if (dlg.ShowDialog() == true)
            {
                foreach (string fileName in dlg.FileNames)
                {
                    try
                    {
                        // Opening the stream checks that the file can be read; a failure shows the
                        // error dialog and leaves the stored path unchanged.
                        if ((stream = dlg.OpenFile()) != null)
                        {
                            using (stream)
                            {
                                m_audioFilePath.Text = fileName;

                            }
                        }
                    }
                    catch (Exception)
                    {
                        VegasUtilities.InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), UserControl1.LRZ("SingularError"));
                    }
                }
            }
        }

        /// <summary>
        /// Going back from the music step removes the Music track first.
        /// </summary>
        private void PreviousButton3_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Music/Audio"))) {
                
                ResetMusciTrack();

            }

            m_tab3.IsSelected = true;
        }

        /// <summary>
        /// Adds the chosen audio file on a new "Music" track at a quarter volume, spanning the
        /// whole project with a two-second fade-out.
        /// </summary>
        private void NextButton4_Click(object sender, RoutedEventArgs e) {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Music/Audio"))) {

                // Any earlier Music track is removed first, so repeated visits do not add a second
                // one.
                ResetMusciTrack();

                string y = m_audioFilePath.Text;

                // The text still equal to the placeholder means no file was picked, and no track
                // is added.
                if (y != LRZ("AudioFilePathInfo"))
                {
                    // Added at the end so ResetMusciTrack can recognise it as the last track by
                    // its name.
                    AudioTrack Music = new AudioTrack(m_proj, m_proj.Tracks.Count, "Music");
                    m_proj.Tracks.Add(Music);
                    Music.Volume = 0.25F;
                    m_proj.MediaPool.AddMedia(y);
                    Media audioFile2 = m_proj.MediaPool.Find(y);
                    // The project length at this point already includes the title and every clip,
                    // so the music runs from zero to the end of the video.
                    AudioEvent newAudioEvent = Music.AddAudioEvent(NO_LENGTH, m_proj.Length);
                    newAudioEvent.AddTake(audioFile2.Streams[0], true);
                    newAudioEvent.AdjustStartLength(newAudioEvent.Start, m_proj.Length, true);
                    // The music fades out over its last two seconds.
                    newAudioEvent.FadeOut.Length = new Timecode("00:00:02.000");
                }
            }
            m_tab5.IsSelected = true;
        }

        private void PreviousButton4_Click(object sender, RoutedEventArgs e)
        {
            m_tab4.IsSelected = true;
        }

        /// <summary>
        /// Runs the chosen final action as one undo step: save, render, or upload under "create
        /// video", or delete all tracks and return to the first tab.
        /// </summary>
        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            bool projectSaved = false;

            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Apply")))
            {
                if (m_createVideo.IsChecked == true)
                {
                    if (m_saveProj.IsChecked == true)
                    {
                        // Opens the save dialog, starting from the project's current path.
                        m_vegas.SaveProjectDialog(m_proj.FilePath);
                    }
                    if (m_videoRenderer.IsChecked == true)
                    {
                        // The class ID selects the renderer and the template GUID selects one of
                        // its render templates.
                        Guid CLASS_ID = new Guid("4c184f1e-4d99-4353-9de0-e49da388cb63");
                        Guid templateGUID = new Guid("{19992e30-a368-4cd2-bd1e-c94fe048d632}");
                        RenderArgs args = new RenderArgs();
                        Renderer renderer = m_vegas.Renderers.FindByClassID(CLASS_ID);
                        RenderTemplate theTemplate = renderer.Templates.FindByGuid(templateGUID);
                        // A project with no file path must be saved first, because the output file
                        // name is derived from the project path.
                        if (m_proj.FilePath == null) {
                            projectSaved = m_vegas.SaveProjectDialog(m_proj.FilePath);
                        } else
                        {
                            projectSaved = true;
                        }
                        if (projectSaved == true) {
                            // Replaces the last three characters of the project path with "mp4":
                            // "trip.veg" becomes "trip.mp4".
                            String outputFile = m_proj.FilePath.Substring(0, m_proj.FilePath.Length - 3) + "mp4";
                            args.OutputFile = outputFile;
                            args.RenderTemplate = theTemplate;
                            // use the following setting if you want the the project file path saved and linked
                            // to the mp4 file
                            args.SaveProjectPathLink = true;
                            args.ShowOpenButtonsOnComplete = true;
                            // Render returns a status once the render ends; only a complete render
                            // closes the blocker and posts the frame command.
                            RenderStatus status = m_proj.Render(args);
                            if (status == RenderStatus.Complete)
                            {
                                // The same close-and-post pair is used by PowerUserButton_Click.
                                timelineBlocker.Close();
                                Vegas.COM.PostFrameCommand(33473);
                            }
                        }
                    }
                    // Each checked upload choice posts its own frame command to the host.
                    if (m_upload.IsChecked == true)
                    {
                        if (m_youtube.IsChecked == true)
                        {
                            Vegas.COM.PostFrameCommand(33241);
                        }
                        if (m_vimeo.IsChecked == true)
                        {
                            Vegas.COM.PostFrameCommand(3439);
                        }

                    }

                }
                else if (m_deleteAndStartAgain.IsChecked == true)
                {
                    // Tracks are removed from the last index down, so each RemoveAt index stays
                    // valid.
                    for (int i = m_proj.Tracks.Count - 1; i > -1; i--)
                    {
                        m_proj.Tracks.RemoveAt(i);
                    }

                    mediaList.Clear();
                    // Returns to the first step with an empty list.
                    m_tab1.IsSelected = true;

                }
            }

        }
        /// <summary>
        /// Unchecking "create video" also unchecks its sub-options; the XAML disables them, and
        /// they would otherwise still be read as checked by ApplyButton_Click.
        /// </summary>
        private void CreateVideo_UnChecked(object sender, RoutedEventArgs e)
        {
            m_saveProj.IsChecked = false;
            m_videoRenderer.IsChecked = false;
            m_upload.IsChecked = false;
        }

        /// <summary>
        /// Clears both upload choices when upload is turned off, for the same reason.
        /// </summary>
        private void Upload_UnChecked(object sender, RoutedEventArgs e)
        {
            m_youtube.IsChecked = false;
            m_vimeo.IsChecked = false;
        }

        /// <summary>
        /// Removes the title if track 0 is a video track whose first event plays generated media,
        /// then moves every remaining event five seconds earlier.
        /// </summary>
        private void ResetOpenningTitle() {

            Track track = null;

            if (m_proj.Tracks.Count > 0)
            {
                track = m_proj.Tracks[0];
                if (track.Events.Count > 0)
                {
                    TrackEvent e = track.Events[0];

                    // Any generated media at the start of track 0 is treated as the title that
                    // NextButton3_Click added.
                    if (track.IsVideo() && e.ActiveTake.Media.IsGenerated() == true)
                    {
                        track.Events.RemoveAt(0);
                        // Drops the title's generated media from the pool now that no event uses
                        // it.
                        m_proj.MediaPool.RemoveUnusedMedia();

                        foreach (TrackEvent x in track.Events)
                        {
                            // Reverses the five-second shift made when the title was added.
                            x.AdjustStartLength(x.Start - FIVE_SEC, x.Length, false);
                            TrackEventsSync(x);
                        }
                    }
                }
            }

           
       }


        /// <summary>
        /// Removes the last track only when it is an audio track named "Music", which is where
        /// NextButton4_Click puts it, then drops pool media that no event uses.
        /// </summary>
        private void ResetMusciTrack() {

            Track track = null;

            if ( m_proj.Tracks.Count > 0)
            {
                track = m_proj.Tracks[m_proj.Tracks.Count - 1];

            }
            if (track != null && track.IsAudio() && track.Name == "Music")
            {
                m_proj.Tracks.RemoveAt(m_proj.Tracks.Count - 1);
            }

            m_proj.MediaPool.RemoveUnusedMedia();
        }

        /// <summary>
        /// Moves every event in the given event's group to that event's start, keeping each event's
        /// own length, so a clip's audio stays lined up with its video.
        /// </summary>
        public void TrackEventsSync(TrackEvent trackEvent)
        {
            // sync up events in a group with item being dragged
            if (trackEvent.Group != null)
            {
                for (int i = trackEvent.Group.Count - 1; i > -1; i--)
                {
                    TrackEvent x = trackEvent.Group[i];
                    x.AdjustStartLength(trackEvent.Start, x.Length, false);

                }

            }

        }

        /// <summary>
        /// After confirmation, closes the blocker window and posts a frame command to the host.
        /// </summary>
        private void PowerUserButton_Click(object sender, RoutedEventArgs e)
        {
            
            if (UserConfirm())
            {
                timelineBlocker.Close();
                Vegas.COM.PostFrameCommand(33473);
            }


        }

        /// <summary>
        /// Clears the title text as well, so the next pass through NextButton3_Click adds no title.
        /// </summary>
        private void RemoveTitleButton_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Openning Title"))) {
               
                ResetOpenningTitle();
            }
            m_openTitle.Text = "";
        }

        /// <summary>
        /// Puts back the placeholder text, which NextButton4_Click treats as "no music".
        /// </summary>
        private void RemoveAudioButton_Click(object sender, RoutedEventArgs e)
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add Music/Audio"))) {
               
                ResetMusciTrack();
               
            }
            m_audioFilePath.Text = LRZ("AudioFilePathInfo");
        }

        /// <summary>
        /// The dialog is only shown while the host's confirm preference is on; GetResult is
        /// returned either way.
        /// </summary>
        private bool UserConfirm()
        {
            ConfirmDialog confirmDialog = new ConfirmDialog(m_vegas);
            // Vegas "Hide this dialog from now/always" Preference/setting 
            if (m_vegas.GetPreference(TPreferenceBOOLType.ConfirmPowerUserMode))
            {
                confirmDialog.ShowDialog();
            }

            return confirmDialog.GetResult();
        }


        #region ListView Drag and Drop methods to help rearrange the List order

        /// <summary>
        /// Starts a move drag of the item's MediaData when the left button is down over a row;
        /// DoDragDrop returns only after the drag ends, and the item is then selected.
        /// </summary>
        private void m_List1_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (sender is System.Windows.Controls.ListBoxItem
           && e.LeftButton == MouseButtonState.Pressed)
            {
                var listBoxItem = sender as ListViewItem;

                DragDrop.DoDragDrop(listBoxItem,
                                    listBoxItem.DataContext,
                                    System.Windows.DragDropEffects.Move);
                listBoxItem.IsSelected = true;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first descendant of the requested
        /// type, or null if there is none; used to reach the ListView's ScrollViewer.
        /// </summary>
        public static childItem FindVisualChild<childItem>(DependencyObject obj)
    where childItem : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child != null && child is childItem)
                    return (childItem)child;
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);
                    if (childOfChild != null)
                        return childOfChild;
                }
            }

            return null;
        }

        /// <summary>
        /// Marks where the dragged item will land and scrolls the list while the pointer is near
        /// its top or bottom edge.
        /// </summary>
        private void m_List1_DragOver(object sender, System.Windows.DragEventArgs e)
        {
            ListViewItem listBoxItem = (ListViewItem)sender;
            MediaData data1 = (e.Data.GetData(typeof(MediaData)) as MediaData);
            MediaData data2 = (((ListViewItem)sender).DataContext as MediaData);

            int removedIdx = this.m_List1.Items.IndexOf(data1);
            int targetIdx = this.m_List1.Items.IndexOf(data2);

            // Dragging downward puts the item after the target, shown by a right border; otherwise
            // it goes before the target, shown by a left border. This matches the Drop logic.
            if (removedIdx < targetIdx)
            {
                listBoxItem.BorderThickness = new System.Windows.Thickness(0, 0, 2, 0);
            }
            else
            {
                int remIdx = removedIdx + 1;
                if (mediaList.Count + 1 > remIdx)
                {
                    listBoxItem.BorderThickness = new System.Windows.Thickness(2, 0, 0, 0);
                }
            }
            listBoxItem.BorderBrush = System.Windows.Media.Brushes.Black;

            var scrollViewer = FindVisualChild<ScrollViewer>(this.m_List1);

            // The top and bottom thirds scroll the list: with a list 300 high, a pointer at 50
            // scrolls up, at 250 scrolls down, and at 150 does nothing.
            var targetPosition = this.m_List1.ActualHeight / 3;

            var position = e.GetPosition(this.m_List1).Y;

            // Five units per DragOver event, which fires repeatedly while the pointer stays over
            // an item.
            double delta = 5;
            if (position < targetPosition)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - delta);
            }
            else if (position > this.m_List1.ActualHeight - targetPosition)
            {
                scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + delta);
            }

        }

        /// <summary>
        /// Clears the drop marker when the pointer leaves an item.
        /// </summary>
        private void m_List1_DragLeave(object sender, System.Windows.DragEventArgs e)
        {
            ListViewItem listBoxItem = (ListViewItem)sender;
            listBoxItem.BorderThickness = new System.Windows.Thickness(0);
            listBoxItem.BorderBrush = System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Reorders mediaList only; the timeline changes on the next UpdateTimeline.
        /// </summary>
        private void m_List1_Drop(object sender, System.Windows.DragEventArgs e)
        {
            ListViewItem listBoxItem = (ListViewItem)sender;
            listBoxItem.BorderThickness = new System.Windows.Thickness(0);
            listBoxItem.BorderBrush = System.Windows.Media.Brushes.Transparent;

            MediaData dataItem = (e.Data.GetData(typeof(MediaData)) as MediaData);
            if (dataItem == null)
            {
                return;
            }
            MediaData data = (((ListViewItem)sender).DataContext as MediaData);
            int removedIdx = this.m_List1.Items.IndexOf(dataItem);
            int targetIdx = this.m_List1.Items.IndexOf(data);

            // Moving down, the insert comes before the removal so the target index is still
            // correct: in A,B,C,D, dropping A on C inserts at 3 to give A,B,C,A,D, then removes
            // index 0 to give B,C,A,D.
            if (removedIdx < targetIdx)
            {
                mediaList.Insert(targetIdx + 1, dataItem);
                mediaList.RemoveAt(removedIdx);
            }
            else
            {
                // Moving up, the copy is inserted first, so the original sits one place further
                // on: in A,B,C,D, dropping D on B inserts at 1 to give A,D,B,C,D, then removes
                // index 4 to give A,D,B,C.
                int remIdx = removedIdx + 1;
                if (mediaList.Count + 1 > remIdx)
                {
                    mediaList.Insert(targetIdx, dataItem);
                    mediaList.RemoveAt(remIdx);
                }
            }
        }

        #endregion

        /// <summary>
        /// Rebuilds the timeline from mediaList as one undo step. Old events are cleared, then each
        /// clip's video stream goes on a "Video" track at index 0 and its audio on an "Audio"
        /// track, laid end to end.
        /// </summary>
        private void UpdateTimeline()
        {
            using (UndoBlock undo = new UndoBlock(m_proj, LRZ("GVC - Add videos/still-images"))) {

                // Unused pool media is dropped first, so media removed from the list does not
                // linger.
                m_proj.MediaPool.RemoveUnusedMedia();
                Timecode pos = new Timecode("00:00:00.000");
                bool hasVideo = false;
                bool hasAudio = false;
                VideoTrack videoTrack = null;
                AudioTrack audioTrack = null;
                // Only the first run clears all tracks; later runs keep tracks such as Music and
                // reuse or replace their own.
                if (hasCleared == false)
                {
                    m_proj.Tracks.Clear();
                    hasCleared = true;
                }

                try
                {

                    if (m_proj.Tracks.Count > 0)
                    {
                        // Every event on every track is cleared, including the title and the
                        // music, which the later steps add again.
                        foreach (Track y in m_proj.Tracks)
                        {
                            y.Events.Clear();

                        }
                        // The old Video and Audio tracks are removed so new ones can be created at
                        // the same positions below.
                        if (m_proj.Tracks[0].Name == "Video")
                        {
                            m_proj.Tracks.RemoveAt(0);
                        }
                        if (m_proj.Tracks.Count > 0 && m_proj.Tracks[m_proj.Tracks.Count - 1].Name == "Audio")
                        {
                            m_proj.Tracks.RemoveAt(m_proj.Tracks.Count - 1);
                        }
                    }

                    foreach (MediaData x in mediaList)
                    {
                        string fullFileName = x.FullPath;
                        Media media = null;

                        // Pool media is looked up only for files that still exist; otherwise, or
                        // when the lookup finds nothing, a new media instance is created from the
                        // path.
                        if (File.Exists(fullFileName))
                        {
                            media = m_vegas.Project.MediaPool.Find(fullFileName);
                        }
                        if (media == null)
                        {
                            media = Media.CreateInstance(m_proj, fullFileName);
                        }

                        // One group per clip ties its video and audio events together, which
                        // TrackEventsSync relies on.
                        TrackEventGroup eventGroup = new TrackEventGroup(m_proj);
                        m_proj.Groups.Add(eventGroup);
                        // A file with a single audio stream is skipped entirely, so audio-only
                        // files never reach the timeline here.
                        if (media.Streams.Count != 1 || media.Streams[0].MediaType != MediaType.Audio)
                        {
                            foreach (MediaStream stream in media.Streams)
                            {
                                // There are a limited number of posible tracks if the file is a 6 channnels or some other multi-channel file
                                if (media.Streams.IndexOf(stream) > 1)
                                {
                                    // Only streams 0 and 1 are used; later streams of multi-stream
                                    // files are ignored.
                                    break;
                                }
                                if (stream.MediaType == MediaType.Video)
                                {
                                    // create the video track

                                    VideoEvent videoEvent = null;
                                    // The first video stream creates the "Video" track at index 0;
                                    // later clips reuse the track at index 0 when it is a video
                                    // track.
                                    if (hasVideo == false)
                                    {
                                        videoTrack = new VideoTrack(m_proj, 0, "Video");
                                        m_proj.Tracks.Add(videoTrack);
                                        hasVideo = true;
                                    }
                                    else if (m_proj.Tracks[0].MediaType == MediaType.Video)
                                    {
                                        videoTrack = (VideoTrack)m_proj.Tracks[0];
                                    }
                                    // A zero-length stream is a still and gets five seconds; other
                                    // streams get the full media length.
                                    if (stream.Length == NO_LENGTH)
                                    {
                                        videoEvent = videoTrack.AddVideoEvent(pos, FIVE_SEC);
                                        videoEvent.AddTake(stream, true);
                                    }
                                    else
                                    {
                                        videoEvent = videoTrack.AddVideoEvent(pos, media.Length);
                                        videoEvent.AddTake(stream, true);
                                    }
                                    eventGroup.Add(videoEvent);
                                }
                                else if (stream.MediaType == MediaType.Audio)
                                {

                                    AudioStream stream2 = (AudioStream)stream;

                                    // Six-channel audio switches the master bus to 5.1 and places
                                    // events only on audio tracks that already exist with the
                                    // names Front, Center, LFE or Rear, each given different
                                    // channel arguments.
                                    if (stream2.Channels == 6)
                                    {
                                        m_proj.Audio.MasterBusMode = AudioBusMode.Surround51;
                                        m_proj.Audio.MasterBusMode = AudioBusMode.Stereo;
                                        m_proj.Audio.MasterBusMode = AudioBusMode.Surround51;
                                        
                                        foreach (Track track in m_proj.Tracks)
                                        {
                                            if (track.IsAudio() == true)
                                            {
                                                AudioTrack audio = (AudioTrack)track;
                                                if (track.Name == "Front")
                                                {
                                                    AudioEvent audioEvent = audio.AddAudioEvent(pos, media.Length);
                                                    audioEvent.AddTake(stream, true);
                                                    audioEvent.ActiveTake.SetAudioChannels(0, 2);
                                                    if (eventGroup != null)
                                                    {
                                                        eventGroup.Add(audioEvent); }
                                                }
                                                if (track.Name == "Center")
                                                {
                                                    AudioEvent audioEvent = audio.AddAudioEvent(pos, media.Length);
                                                    audioEvent.AddTake(stream, true);
                                                    audioEvent.ActiveTake.SetAudioChannels(2, 1);
                                                    if (eventGroup != null)
                                                    {
                                                        eventGroup.Add(audioEvent);
                                                    }
                                                }
                                                if (track.Name == "LFE")
                                                {
                                                    AudioEvent audioEvent = audio.AddAudioEvent(pos, media.Length);
                                                    audioEvent.AddTake(stream, true);
                                                    audioEvent.ActiveTake.SetAudioChannels(3, 1);
                                                    if (eventGroup != null)
                                                    {
                                                        eventGroup.Add(audioEvent);
                                                    }
                                                }
                                                if (track.Name == "Rear")
                                                {
                                                    AudioEvent audioEvent = audio.AddAudioEvent(pos, media.Length);
                                                    audioEvent.AddTake(stream, true);
                                                    audioEvent.ActiveTake.SetAudioChannels(4, 2);
                                                    if (eventGroup != null)
                                                    {
                                                        eventGroup.Add(audioEvent);
                                                    }
                                                }
                                            }
                                        }
                                        
                                    }
                                    else
                                    {
                                        // The first other audio stream creates an "Audio" track at
                                        // the end of the track list.
                                        if (hasAudio == false)
                                        {
                                            audioTrack = new AudioTrack(m_proj, m_proj.Tracks.Count, "Audio");
                                            m_proj.Tracks.Add(audioTrack);
                                            hasAudio = true;
                                        }
                                        else if (m_proj.Tracks[0].MediaType == MediaType.Audio)
                                        {
                                            audioTrack = (AudioTrack)m_proj.Tracks[m_proj.Tracks.Count - 1];
                                        }
                                        AudioEvent audioEvent = audioTrack.AddAudioEvent(pos, media.Length);
                                        audioEvent.AddTake(stream, true);
                                        if (eventGroup != null)
                                        {
                                            eventGroup.Add(audioEvent);
                                        }
                                    }
                                }

                            }

                            // pos moves on by five seconds for a still, or by the media length
                            // otherwise: a picture and then a 12-second clip start at 0 and 5, and
                            // pos ends at 17.
                            if (media.Length == NO_LENGTH)
                            {
                                pos += FIVE_SEC;
                            }
                            else
                            {
                                pos += media.Length;
                            }
                        }

                    }
                }
                catch (Exception Exception)
                {
                    // A failure stops the rest of the rebuild, and the exception text is appended
                    // to the error message; clips placed before the failure stay on the timeline.
                    VegasUtilities.InformationDialog.ShowDialogOk(Vegas.LRZ("QuickStart.ProjMediaTitle"), UserControl1.LRZ("SingularError") + Exception);
                }
            }
       
        }

        

        /// <summary>
        /// Renders a 160 by 90 thumbnail for the file and converts it to a WPF image on
        /// media.Thumbnail; if the host finds no frame, the thumbnail is left unset.
        /// </summary>
        private void ThumbnailGenerator(string FullFilePath, MediaData media)
        {
            int width = 160;
            int height = 90;
            System.Drawing.Bitmap image1 = null;

            System.Drawing.Imaging.PixelFormat format = System.Drawing.Imaging.PixelFormat.Format32bppRgb;
            image1 = new System.Drawing.Bitmap(width, height, format);
            System.Drawing.Rectangle rectangle = new System.Drawing.Rectangle(0, 0, width, height);

            // The bitmap is locked so the host can write pixels straight into its memory through
            // Scan0.
            BitmapData bitmapData = image1.LockBits(rectangle, ImageLockMode.ReadWrite, format);

            long actualTime;

            m_vegas.GetBestThumbForFile(FullFilePath, bitmapData.Scan0, width, height, out actualTime);
            image1.UnlockBits(bitmapData);

            // A negative frame time means no thumbnail was produced.
            if (actualTime < 0)
            {
                image1 = null;
                return;
            }
            using (MemoryStream memory = new MemoryStream())
            {
                // The GDI+ bitmap is encoded as PNG in memory because WPF cannot display a
                // System.Drawing bitmap directly.
                image1.Save(memory, ImageFormat.Png);
                memory.Position = 0;
                BitmapImage bitImage = new BitmapImage();
                bitImage.BeginInit();
                // OnLoad makes the image read the whole stream inside EndInit, so it still works
                // after the using block disposes the stream.
                bitImage.CacheOption = BitmapCacheOption.OnLoad;
                bitImage.StreamSource = memory;
                bitImage.EndInit();
                media.Thumbnail = bitImage;
            }


        }

        /// <summary>
        /// Draws indices 0 to 23 at random without repeats until all 24 have been used, then starts
        /// a new round. A repeated draw retries through recursion, so late in a round it may take
        /// several tries.
        /// </summary>
        private int uniqueNum()
        {
            // This is for selecting a random transition, hate it but it is all I could get to work.
            int i = random.Next(0, 24);
            if (!generated.Contains(i))
            {
                generated.Add(i);
                if (generated.Count == 24)
                {
                    generated.Clear();
                }

                return i;
            }
            else
            {
                return uniqueNum();
            }

        }

        /// <summary>
        /// Sets WPF's render mode for the whole process from the host's hardware-rendering
        /// preference when the panel loads.
        /// </summary>
        private void OnLoad(object sender, RoutedEventArgs e) {
            bool hardwareRendering = m_vegas.GetPreference(TPreferenceBOOLType.AllowHardwareRendering); // HardwareRendering
            if (hardwareRendering == true) {
                RenderOptions.ProcessRenderMode = RenderMode.Default;
            } else {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
        }
    }
}
