/*
 * The render-as dialog the six commands open, in the mode they pass. It lists the host's renderers
 * (the formats the mode allows) with their templates, filters them by search text and by the audio
 * and video buttons, shows the render options the chosen format supports, and starts the host's
 * render of the project with the chosen template, output file and options.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace CalsaVel.Vegas
{
    public partial class RenderAsDialog : Window
    {
        private readonly Vegas m_vegas;
        private readonly RenderAsType m_type;
        private readonly ObservableCollection<RenderItem> m_renderItems = new ObservableCollection<RenderItem>();
        private readonly List<RenderOption> m_options = new List<RenderOption>();

        public static String LRZ(String id)
        {
            return Vegas.LRZ(String.Format("RenderAs.{0}", id));
        }

        public RenderAsDialog(Vegas vegas, RenderAsType type)
        {
            m_vegas = vegas;
            m_type = type;
            InitializeComponent();
            Title = LRZ("Title." + type);

            foreach (Renderer renderer in vegas.Renderers.Where(AllowedByType))
            {
                RenderItem item = new RenderItem(renderer);
                foreach (RenderTemplate template in renderer.Templates.Where(t => t.IsValid()))
                    item.Templates.Add(new PlateItem(template));
                m_renderItems.Add(item);
            }
            RendererList.ItemsSource = m_renderItems;

            for (int i = 0; i < (int)RenderAsOption.RAO_NUM_OF_OPTIONS; i++)
                m_options.Add(new RenderOption((RenderAsOption)i) { Enabled = true, Visible = true });
            // The host's render arguments have no switch for these two.
            Option(RenderAsOption.RAO_SWAP_PROXIES).Visible = false;
            Option(RenderAsOption.RAO_REFRAME).Visible = false;
            OptionList.ItemsSource = m_options;

            ApplySearch();
            RendererList.SelectedItem = m_renderItems.FirstOrDefault();
        }

        // The mode decides which formats can be chosen.
        private bool AllowedByType(Renderer renderer)
        {
            switch (m_type)
            {
                case RenderAsType.RAT_AUDIO_ONLY:
                    return renderer.SupportsAudio && !renderer.SupportsVideo;
                case RenderAsType.RAT_VIDEO_ONLY:
                case RenderAsType.RAT_PRERENDER:
                    return renderer.SupportsVideo;
                default:
                    return true;
            }
        }

        private RenderOption Option(RenderAsOption type)
        {
            return m_options[(int)type];
        }

        // A template shows when every search term is in its format's or its own name; a format shows
        // when it passes the audio/video buttons and one of its templates shows.
        private void ApplySearch()
        {
            List<String> terms = RenderItemBase.MakeSearchTerms(SearchBox.Text);
            foreach (RenderItem item in m_renderItems)
            {
                bool passesFilter = (AudioFilter.IsChecked != true || item.SupportsAudio) && (VideoFilter.IsChecked != true || item.SupportsVideo);
                bool anyShown = false;
                foreach (PlateItem plate in item.Templates)
                {
                    String text = (item.Name + " " + plate.Name + " " + plate.Description).ToLower();
                    bool shown = passesFilter && terms.All(t => text.Contains(t));
                    plate.SearchViz = shown ? Visibility.Visible : Visibility.Collapsed;
                    anyShown |= shown;
                }
                item.SearchViz = anyShown ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            ApplySearch();
        }

        private void OnFilterChanged(object sender, RoutedEventArgs e)
        {
            if (IsInitialized)
                ApplySearch();
        }

        // The options follow what the chosen format supports.
        private void OnRendererChanged(object sender, SelectionChangedEventArgs e)
        {
            RenderItem item = RendererList.SelectedItem as RenderItem;
            if (item == null)
                return;
            Option(RenderAsOption.RAO_SAVE_PROJECT_MARKERS).Enabled = item.SupportsMarkers;
            Option(RenderAsOption.RAO_SAVE_PROJECT_PATH).Enabled = item.SupportsLinkedProject;
            Option(RenderAsOption.RAO_USE_MULTICHANNEL_MAPPINGS).Visible = item.SupportsMultichannel;
            Option(RenderAsOption.RAO_STRETCH_TO_FILL).Enabled = item.SupportsVideo && m_type != RenderAsType.RAT_TO_NEW_TAKE;
            Option(RenderAsOption.RAO_USE_PROJECT_ROTATION).Enabled = item.SupportsVideo;
            // A new take and a prerender cover their events' whole length, never the loop region.
            bool wholeLength = m_type == RenderAsType.RAT_TO_NEW_TAKE || m_type == RenderAsType.RAT_PRERENDER;
            Option(RenderAsOption.RAO_RENDER_LOOP_REGION).Enabled = !wholeLength && m_vegas.Transport.LoopRegionLength != null && m_vegas.Transport.LoopRegionLength.Nanos > 0;
            TemplateList.SelectedItem = item.Templates.FirstOrDefault(p => p.SearchViz == Visibility.Visible);
        }

        // The output file keeps its folder and name and takes the template's extension.
        private void OnTemplateChanged(object sender, SelectionChangedEventArgs e)
        {
            PlateItem plate = TemplateList.SelectedItem as PlateItem;
            RenderButton.IsEnabled = plate != null;
            if (plate == null)
                return;
            String extension = plate.GetFileExtension().TrimStart('*');
            String current = OutputFile.Text;
            if (String.IsNullOrEmpty(current))
                current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Untitled");
            OutputFile.Text = Path.ChangeExtension(current, extension);
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            PlateItem plate = TemplateList.SelectedItem as PlateItem;
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.FileName = OutputFile.Text;
            if (plate != null)
                dialog.Filter = plate.Name + "|" + plate.AllExtensions();
            if (dialog.ShowDialog(this) == true)
                OutputFile.Text = dialog.FileName;
        }

        private void OnRender(object sender, RoutedEventArgs e)
        {
            PlateItem plate = TemplateList.SelectedItem as PlateItem;
            if (plate == null || String.IsNullOrEmpty(OutputFile.Text))
                return;
            RenderArgs args = new RenderArgs(m_vegas.Project);
            args.RenderTemplate = plate.Template;
            args.OutputFile = OutputFile.Text;
            args.UseSelection = IsOn(RenderAsOption.RAO_RENDER_LOOP_REGION);
            args.StretchVideo = IsOn(RenderAsOption.RAO_STRETCH_TO_FILL);
            args.UseProjectRotation = IsOn(RenderAsOption.RAO_USE_PROJECT_ROTATION);
            args.IncludeMarkers = IsOn(RenderAsOption.RAO_SAVE_PROJECT_MARKERS);
            args.SaveProjectPathLink = IsOn(RenderAsOption.RAO_SAVE_PROJECT_PATH);
            args.GenerateLoudnessLog = IsOn(RenderAsOption.RAO_GENERATE_LOUDNESS_LOG);
            args.UseChannelMapping = IsOn(RenderAsOption.RAO_USE_MULTICHANNEL_MAPPINGS);
            m_vegas.BeginRender(args);
            DialogResult = true;
        }

        private bool IsOn(RenderAsOption type)
        {
            RenderOption option = Option(type);
            return option.Visible && option.Enabled && option.IsChecked();
        }
    }
}
