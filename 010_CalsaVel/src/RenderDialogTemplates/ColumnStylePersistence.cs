/*
 * Groups the saved layout of every template list column, one ColumnProperties per column. Each
 * column starts visible with its own default width, and its Index is left at -1.
 */
using System;

namespace RenderDialogTemplates {
	[Serializable]
	public class ColumnStylePersistence {
		/// <summary>
		/// Initializers run before XmlSerializer fills properties, so a column missing from saved
		/// XML keeps these defaults; a column that is present gets a new ColumnProperties, whose
		/// absent attributes fall back to Index -1, Visible true and Width NaN rather than to the
		/// widths here.
		/// </summary>
		public ColumnProperties Match { get; set; } = new ColumnProperties { Visible=true, Width=64 };
		/// <summary>
		/// Name has the widest default width, 192, and Container the narrowest, 48.
		/// </summary>
		public ColumnProperties Name { get; set; } = new ColumnProperties { Visible=true, Width=192 };
		public ColumnProperties Favorite { get; set; } = new ColumnProperties { Visible=true, Width=72 };
		public ColumnProperties Container { get; set; } = new ColumnProperties { Visible=true, Width=48 };
		public ColumnProperties Codec { get; set; } = new ColumnProperties { Visible=true, Width=144 };
		public ColumnProperties Resolution { get; set; } = new ColumnProperties { Visible=true, Width=112 };
		public ColumnProperties Framerate { get; set; } = new ColumnProperties { Visible=true, Width=96 };
		public ColumnProperties Ratio { get; set; } = new ColumnProperties { Visible=true, Width=64 };
		public ColumnProperties ColorDepth { get; set; } = new ColumnProperties { Visible=true, Width=72 };
		public ColumnProperties Fieldorder { get; set; } = new ColumnProperties { Visible=true, Width=144 };
		public ColumnProperties AudioBitDepth { get; set; } = new ColumnProperties { Visible=true, Width=72 };
		public ColumnProperties Samplerate { get; set; } = new ColumnProperties { Visible=true, Width=96 };
		public ColumnProperties Channels { get; set; } = new ColumnProperties { Visible=true, Width=96 };
		public ColumnProperties Type { get; set; } = new ColumnProperties { Visible=true, Width=64 };
		public ColumnProperties HDRMode { get; set; } = new ColumnProperties { Visible=true, Width=64 };
		public ColumnProperties AudioCodec { get; set; } = new ColumnProperties { Visible=true, Width=96 };
		public ColumnProperties PixelAspect { get; set; } = new ColumnProperties { Visible=true, Width=72 };
		public ColumnProperties VideoBPS { get; set; } = new ColumnProperties { Visible=true, Width=72 };
		public ColumnProperties AudioBPS { get; set; } = new ColumnProperties { Visible=true, Width=72 };
	}
}
