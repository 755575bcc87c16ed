/*
 * Exposes the icon DataTemplates of a XAML resource dictionary as named properties, so code can
 * use an icon by property instead of by resource key. Each getter looks its key up on every access
 * and returns null if the key is missing or holds something other than a DataTemplate.
 */
using System.Windows;

namespace CalsaVel.Vegas.RenderDialog
{
	public partial class TabIcons : ResourceDictionary
	{
		/// <summary>
		/// InitializeComponent loads the XAML entries, so every getter depends on the constructor
		/// having run.
		/// </summary>
		public TabIcons()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Returns a shared template instance from the dictionary, not a copy.
		/// </summary>
		public DataTemplate Folder { get { return this["ic_render_folder"] as DataTemplate; } }
		public DataTemplate File { get { return this["ic_render_file"] as DataTemplate; } }
		public DataTemplate AudioFile { get { return this["ic_render_audio_file"] as DataTemplate; } }
		public DataTemplate VideoFile { get { return this["ic_render_video_file"] as DataTemplate; } }
		public DataTemplate ImageFile { get { return this["ic_render_image_file"] as DataTemplate; } }
		public DataTemplate Favorites { get { return this["ic_render_favorites"] as DataTemplate; } }
		public DataTemplate Search { get { return this["ic_render_search"] as DataTemplate; } }
		public DataTemplate Match { get { return this["ic_render_match"] as DataTemplate; } }
		public DataTemplate Usecase { get { return this["ic_render_usecase"] as DataTemplate; } }
		public DataTemplate Video { get { return this["ic_render_video"] as DataTemplate; } }
		public DataTemplate Audio { get { return this["ic_render_audio"] as DataTemplate; } }
		public DataTemplate Image { get { return this["ic_render_image"] as DataTemplate; } }
		public DataTemplate UsecaseVFX { get { return this["ic_render_usecase_vfx"] as DataTemplate; } }
		public DataTemplate UsecaseYoutube { get { return this["ic_render_usecase_youtube"] as DataTemplate; } }
		public DataTemplate UsecaseDrive { get { return this["ic_render_usecase_drive"] as DataTemplate; } }
		public DataTemplate UsecaseAudio { get { return this["ic_render_usecase_audio"] as DataTemplate; } }
		public DataTemplate UsecaseScreen { get { return this["ic_render_usecase_screen"] as DataTemplate; } }
		public DataTemplate UsecaseDisc { get { return this["ic_render_usecase_disc"] as DataTemplate; } }
		public DataTemplate UsecasePodcast { get { return this["ic_render_usecase_podcast"] as DataTemplate; } }
		public DataTemplate UsecaseMobile { get { return this["ic_render_usecase_mobile"] as DataTemplate; } }
		public DataTemplate Recent { get { return this["ic_render_recent"] as DataTemplate; } }
    /// <summary>
    /// These two keys use the ic_filter prefix instead of ic_render.
    /// </summary>
    public DataTemplate FilterOff { get { return this["ic_filter_off"] as DataTemplate; } }
    public DataTemplate FilterOn { get { return this["ic_filter_on"] as DataTemplate; } }
  }
}
