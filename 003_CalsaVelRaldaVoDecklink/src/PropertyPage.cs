/*
 * Builds a settings page for an SDI video device in either preview or print mode, and keeps it in
 * step with a shared Settings object. The host first calls Initialize with a locale and mode, then
 * adds the selectable video and audio configuration IDs and says whether 10-bit is available.
 * OnLoad then lays out only the controls for that mode. SetObject attaches the Settings object,
 * subscribes to its notifications and fills the controls with page-dirty marking suppressed. Apply
 * writes the controls back under a lock, so ReceiveMessage ignores the notifications caused by the
 * page's own writes and rereads only on outside changes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalsaVel.RaldaVo.ExternalVideoDevice;


namespace CalsaVel.RaldaVo.Decklink 
{
    public class PropertyPage : ManagedPropertyPage, IDecklinkPropertyPage, IMessageRecipient
	{
		#region Localized Resources

		static ResourceManager RC = new ResourceManager("DecklinkVideoProperties", Assembly.GetExecutingAssembly());
		/// <summary>
		/// Static, so Initialize on any instance changes the language that every page uses for
		/// lookups made after it.
		/// </summary>
		protected static CultureInfo theCultureInfo = CultureInfo.CurrentUICulture;
		/// <summary>
		/// Looks the key up in the current UI culture and falls back to the key itself, so a
		/// missing "lblVideo" entry shows the text "lblVideo".
		/// </summary>
		public static string LRZ(string rezName)
		{
			string s = RC.GetString(rezName, theCultureInfo);
			if ( null != s )
				return s;
			return rezName;
		}
		#endregion

		#region Member Variables
        /// <summary>
        /// Selects both the layout and the settings keys; while it is UNDEFINED, OnLoad adds an
        /// empty panel and ReadSettings and WriteSettings do nothing.
        /// </summary>
        private DeviceMode DeviceMode = DeviceMode.UNDEFINED;
		private TableLayoutPanel	myLayoutPanel	= new TableLayoutPanel();
		private ComboBox			myVideoFormatCombo = new ComboBox();
		private ComboBox			myAudioFormatCombo = new ComboBox();
		private CheckBox			myUse10BitCheckBox = new CheckBox();
		private CheckBox            myUsePSFCheckBox = new CheckBox();
		private RadioButton			myPreviewFormatUnlockButton = new RadioButton();
		private RadioButton			myPreviewFormatLockButton = new RadioButton();
		private NumericUpDown		myBiasBox = new NumericUpDown();
		private NumericUpDown		myRecBox = new NumericUpDown();
		private ComboBox			myTCSourceCombo = new ComboBox();
		private NumericUpDown		myTCOffsetBox = new NumericUpDown();

		private Padding IndentMargin = new Padding(12, 2, 2, 2);

		private Settings		mySettings = null;
		/// <summary>
		/// Keeps OnLoad from adding the controls again and hooking HandlePageDirty a second time if
		/// the page is loaded twice.
		/// </summary>
		private bool			myLoaded = false;
		/// <summary>
		/// Held for the whole of WriteSettings so that ReceiveMessage skips the change
		/// notifications our own writes raise.
		/// </summary>
		protected HandlerLock	myIgnoreSettingsMsgs = new HandlerLock();
		#endregion

		public PropertyPage()
		{
			BackColor = Color.White;
		}

		#region IDecklinkPropertyPage

		/// <summary>
		/// Sets the culture before any localized text is built, so it should come before the Add
		/// calls and before loading.
		/// </summary>
		public void Initialize(int lcid, DeviceMode mode)
		{
			theCultureInfo = new CultureInfo(lcid);
			DeviceMode = mode;
            if ( DeviceMode.PREVIEW == mode )
			{
				Height = 220;
			}

			// Bias takes whole numbers 0 to 15.
			myBiasBox.Minimum = 0;
			myBiasBox.Maximum = 15;

			// Record delay also tops out at 15 (0xF), but in half steps shown with one decimal,
			// e.g. 0, 0.5, 1.0.
			myRecBox.Minimum =   0;
			myRecBox.Maximum =   0xF;
			myRecBox.DecimalPlaces = 1;
			myRecBox.Increment     = new Decimal(0.5);

			myTCOffsetBox.Minimum = -100;
			myTCOffsetBox.Maximum =  100;
		}

		/// <summary>
		/// Wraps the ID so the combo shows localized text; items appear in the order they are
		/// added.
		/// </summary>
		public void AddVideoConfigID(SDIVideoConfigID id)
		{
			VideoFormatItem item = new VideoFormatItem(id);
			myVideoFormatCombo.Items.Add(item);
		}

		public void AddAudioConfigID(SDIAudioConfigID id)
		{
			AudioFormatItem item = new AudioFormatItem(id);
			myAudioFormatCombo.Items.Add(item);
		}

		/// <summary>
		/// Runs under the page-dirty lock so unchecking the box from code does not mark the page
		/// changed; a disabled box stays false because ReadSettings then skips the 10-bit key.
		/// </summary>
		public void Enable10Bit(bool enabled)
		{
			using ( myIgnorePageDirty.Lock() )
			{
				myUse10BitCheckBox.Enabled = enabled;
				if( !enabled )
				{
					myUse10BitCheckBox.Checked = false;
				}
			}
		}
		#endregion

		#region Layout
		protected override void OnLoad(EventArgs args)
		{
			if ( myLoaded )
				return;
			myLoaded = true;

			base.OnLoad(args);

			myLayoutPanel.Dock = DockStyle.Fill;

			// Column 0 is a fixed 120 wide, column 1 takes the rest and column 2 is a fixed 110;
			// AddRows lets controls flow left to right and wrap into new rows.
			myLayoutPanel.ColumnCount = 3;
			myLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); // Column 0
			myLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,  100)); // Column 1
			myLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110)); // Column 2
			myLayoutPanel.GrowStyle   = TableLayoutPanelGrowStyle.AddRows;

			myLayoutPanel.Margin = new Padding(4, 8, 4, 4);
			Controls.Add(myLayoutPanel);

			if (DeviceMode.PREVIEW == DeviceMode )
				OnLoadPreview();
			else if ( DeviceMode.PRINT == DeviceMode )
				OnLoadPrint();
		}

		/// <summary>
		/// Rows follow from add order and spans: heading (3 columns), then Video label plus combo
		/// (1+2), then the unlock, lock and 10-bit buttons (3 each), then the bias label (2) with
		/// its box in column 2.
		/// </summary>
		private void OnLoadPreview()
		{
			AddLabel(LRZ("lblDefaultPreviewFormat"), 3);

			Label lblVideo = AddLabel(LRZ("lblVideo"), 1);
			lblVideo.Margin = IndentMargin;
			LoadFormatCombo(myVideoFormatCombo);


			LoadButton(myPreviewFormatUnlockButton, LRZ("btnPreviewFormatUnlock"));
			myPreviewFormatUnlockButton.Margin = IndentMargin;

			LoadButton(myPreviewFormatLockButton, LRZ("btnPreviewFormatLock"));
			myPreviewFormatLockButton.Margin = IndentMargin;

			LoadButton( myUse10BitCheckBox, LRZ("btnUse10Bit") );
			myUse10BitCheckBox.Margin = IndentMargin;

			AddLabel( LRZ("lblPreviewBias"), 2);

			LoadNumeric(myBiasBox);
		}

		/// <summary>
		/// Same flow as preview, but with an Audio row after Video and the record-delay label and
		/// box as the last row instead of the lock buttons and bias.
		/// </summary>
		private void OnLoadPrint()
		{
			AddLabel(LRZ("lblPrintFormat"), 3);

			Label lblVideo = AddLabel(LRZ("lblVideo"), 1);
			lblVideo.Margin = IndentMargin;
			LoadFormatCombo(myVideoFormatCombo);
			
			Label lblAudio = AddLabel(LRZ("lblAudio"), 1);
			lblAudio.Margin = IndentMargin;
			LoadFormatCombo(myAudioFormatCombo);

			LoadButton(myUse10BitCheckBox, LRZ("btnUse10Bit"));
			myUse10BitCheckBox.Margin = IndentMargin;

			AddLabel(LRZ("lblRecEngageDelay"), 2);

			LoadNumeric(myRecBox);
		}

		private Label  AddLabel(string labelText, int colSpan)
		{
			Label lable = new Label();
			lable.AutoSize = false;
			lable.Text     = labelText;
			lable.Padding = new Padding(0,6,0,0);
			lable.Anchor   = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
			myLayoutPanel.Controls.Add(lable);

			if ( 1 < colSpan )
				myLayoutPanel.SetColumnSpan(lable, colSpan);

			return lable;
		}
		/// <summary>
		/// Every button spans the full row; the two radio buttons share the panel as their
		/// container, so checking one unchecks the other.
		/// </summary>
		private void LoadButton(ButtonBase btn, string text)
		{
			btn.FlatStyle  = FlatStyle.System;
			btn.AutoSize   = false;
			btn.Text       = text;
			btn.Anchor     = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;

			btn.Click += new EventHandler(HandlePageDirty);

			myLayoutPanel.Controls.Add(btn);
			myLayoutPanel.SetColumnSpan(btn, 3);
		}

		/// <summary>
		/// Placed after a label spanning two columns, so it lands in the fixed right-hand column.
		/// </summary>
		private void LoadNumeric(NumericUpDown box)
		{
			box.AutoSize = false;
			box.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			box.Margin = new Padding(52, 2, 2, 2);

			box.ValueChanged += new EventHandler(HandlePageDirty);

			myLayoutPanel.Controls.Add(box);
		}

		/// <summary>
		/// DropDownList forbids typed text, so SelectedItem is always an added item or null.
		/// </summary>
		private void LoadFormatCombo(ComboBox combo)
		{
			combo.DropDownStyle    = ComboBoxStyle.DropDownList;
			combo.Anchor           = AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;

			combo.SelectedValueChanged +=new EventHandler(HandlePageDirty);

			myLayoutPanel.Controls.Add(combo);
			myLayoutPanel.SetColumnSpan(combo, 2);
		}

		#endregion
		#region Settings implementation
		/// <summary>
		/// The display text is fixed when the item is built, using the culture current at that
		/// moment.
		/// </summary>
		private class VideoFormatItem
		{
			public readonly SDIVideoConfigID ConfigID;
			public readonly string Display;

			public VideoFormatItem(SDIVideoConfigID id)
			{
				this.ConfigID = id;
				this.Display = VideoConfigIDToString(id);
			}
			public override string ToString()
			{
				return this.Display;
			}
		}
		private class AudioFormatItem
		{
			public readonly SDIAudioConfigID ConfigID;
			public readonly string Display;

			public AudioFormatItem(SDIAudioConfigID id)
			{
				this.ConfigID = id;
				this.Display = AudioConfigIDToString(id);
			}
			public override string ToString()
			{
				return this.Display;
			}
		}
		private class TimecodeSourceItem
		{
			public readonly TimecodeSource Source;
			public readonly string Display;

			public TimecodeSourceItem(TimecodeSource source)
			{
				this.Source = source;
				this.Display = TimecodeSourceToString(source);
			}
			public override string ToString()
			{
				return this.Display;
			}
		}
		/// <summary>
		/// The enum member name doubles as the resource key, so an untranslated ID shows its raw
		/// name.
		/// </summary>
		private static string VideoConfigIDToString(SDIVideoConfigID id)
		{
			return LRZ(id.ToString());
		}
		private static string AudioConfigIDToString(SDIAudioConfigID id)
		{
			return LRZ(id.ToString());
		}
		private static string TimecodeSourceToString(TimecodeSource source)
		{
			return LRZ(source.ToString());
		}

		/// <summary>
		/// Selects the first item whose ID matches the stored value; if none matches, the current
		/// selection is left as it is.
		/// </summary>
		private void UpdateVideoFormatSelection(ISettingsEx settings, string name, uint flags)
		{
			int id = 0;
			mySettings.GetInt32(name, flags, out id);
			SDIVideoConfigID item = (SDIVideoConfigID)id;

			foreach( VideoFormatItem formatItem in myVideoFormatCombo.Items )
			{
				if ( formatItem.ConfigID == item )
				{
					myVideoFormatCombo.SelectedItem = formatItem;
					break;
				}
			}
		}

		private void UpdateAudioFormatSelection(ISettingsEx settings, string name, uint flags)
		{
			int id = 0;
			mySettings.GetInt32(name, flags, out id);
			SDIAudioConfigID item = (SDIAudioConfigID)id;

			foreach( AudioFormatItem formatItem in myAudioFormatCombo.Items )
			{
				if ( formatItem.ConfigID == item )
				{
					myAudioFormatCombo.SelectedItem = formatItem;
					break;
				}
			}
		}

		/// <summary>
		/// Unsubscribes from the previous Settings before replacing it; an object that is not a
		/// Settings leaves the page detached. Reading under the page-dirty lock stops the controls'
		/// change handlers from flagging the fresh values as edits.
		/// </summary>
		public override void SetObject(object pUnk)
		{
			if ( null != mySettings )
			{
				mySettings.EndNotifications(this);
			}

			this.mySettings = pUnk as Settings;

			if ( null != mySettings )
			{
				mySettings.BeginNotifications(this);

				using( myIgnorePageDirty.Lock() )
				{
					ReadSettings(mySettings);
				}
			}
		}

		/// <summary>
		/// Writes the controls first, then lets the base page finish applying.
		/// </summary>
		public override void Apply()
		{
			if ( null == this.mySettings )
			{
				throw new ApplicationException("Apply called when mySettings is null");
			}
			WriteSettings(mySettings);

			base.Apply();
		}

		/// <summary>
		/// Every message triggers a full reread, no matter what it contains.
		/// </summary>
		public void ReceiveMessage(IMessage msg)
		{
			if ( null == mySettings )
			{
				return;
			}
			if ( myIgnoreSettingsMsgs.Locked )
			{
				return;
			}

			using( myIgnorePageDirty.Lock() )
			{
				ReadSettings(mySettings);
			}
		}
        #endregion


        private void HandlePageDirty(object sender, EventArgs args)
		{
			OnPageDirty();
		}

		/// <summary>
		/// The result of GetBool is not checked; whatever lands in val is shown.
		/// </summary>
		private void UpdateCheckbox(ISettingsEx settings, CheckBox box, string name, uint flags)
		{
			bool val = false;
			settings.GetBool(name, flags, out val);
			box.Checked = val;
		}

		/// <summary>
		/// Setting Value outside the box's Minimum/Maximum makes NumericUpDown throw, so a stored
		/// bias of 20 would fail here.
		/// </summary>
		private void UpdateNumeric(ISettingsEx settings, NumericUpDown box, string name, uint flags)
		{
			int val = 0;
			settings.GetInt32(name, flags, out val);
			box.Value = val;
		}

		private void UpdateNumericU(ISettingsEx settings, NumericUpDown box, string name, uint flags)
		{
			uint val = 0;
			settings.GetUInt32(name, flags, out val);
			box.Value = val;
		}

		/// <summary>
		/// The double becomes a decimal for the box, e.g. a stored 2.5 shows as 2.5.
		/// </summary>
		private void UpdateNumericD(ISettingsEx settings, NumericUpDown box, string name, uint flags)
		{
			double val = 0;
			settings.GetDouble(name, flags, out val);
			box.Value = Convert.ToDecimal(val);
		}

		/// <summary>
		/// The device flag (1 for preview, 2 for print) is passed with every key; the two radio
		/// buttons are always set as opposites.
		/// </summary>
		protected void ReadSettings(ISettingsEx settings)
		{
            uint deviceFlag;

            if ( DeviceMode.PREVIEW == DeviceMode )
            {
                deviceFlag = 1;
                UpdateVideoFormatSelection( settings, "PreviewVideoFormatID", deviceFlag);

				bool isLock = false;
				settings.GetBool("PreviewFormatLock", deviceFlag, out isLock);
				myPreviewFormatLockButton.Checked = isLock;
				myPreviewFormatUnlockButton.Checked = ! isLock;

				if ( myUse10BitCheckBox.Enabled )
				{
					UpdateCheckbox( settings, myUse10BitCheckBox, "PreviewUse10Bit", deviceFlag);
				}

                UpdateNumericU( settings, myBiasBox, "PreviewBias", deviceFlag);
            }
            else if( DeviceMode.PRINT == DeviceMode )
            {
                deviceFlag = 2;

                UpdateVideoFormatSelection( settings, "PrintVideoFormatID", deviceFlag);
                UpdateAudioFormatSelection( settings, "PrintAudioFormatID", deviceFlag);

				if ( myUse10BitCheckBox.Enabled )
				{
					UpdateCheckbox( settings, myUse10BitCheckBox, "PrintUse10Bit", deviceFlag);
				}
	
				UpdateNumericD( settings, myRecBox,    "RecEngageDelay", deviceFlag);
			}
		}

		/// <summary>
		/// A combo with no selection skips its write, so the stored ID keeps its old value.
		/// </summary>
		protected void WriteSettings(ISettingsEx settings)
		{
			using ( myIgnoreSettingsMsgs.Lock() )
			{
				if ( DeviceMode.PREVIEW == DeviceMode )
				{
					uint deviceFlag = 1;

					VideoFormatItem video = myVideoFormatCombo.SelectedItem as VideoFormatItem;
					if ( null != video )
					{
						settings.SetInt32("PreviewVideoFormatID", deviceFlag, (int)video.ConfigID);
					}
					settings.SetBool("PreviewFormatLock",  deviceFlag, myPreviewFormatLockButton.Checked);
					settings.SetBool("PreviewUse10Bit",    deviceFlag, myUse10BitCheckBox.Checked);
					// The bias box has no decimal places, so the cast to uint loses nothing.
					settings.SetUInt32("PreviewBias",      deviceFlag, (uint)myBiasBox.Value);
				}
				else if( DeviceMode.PRINT == DeviceMode )
				{
					uint deviceFlag = 2;
                    VideoFormatItem video = myVideoFormatCombo.SelectedItem as VideoFormatItem;
					if ( null != video )
					{
						settings.SetInt32("PrintVideoFormatID", deviceFlag, (int)video.ConfigID);
					}
					AudioFormatItem audio = myAudioFormatCombo.SelectedItem as AudioFormatItem;
					if ( null != audio )
					{
						settings.SetInt32("PrintAudioFormatID", deviceFlag, (int)audio.ConfigID);
					}

					settings.SetBool("PrintUse10Bit",   deviceFlag, myUse10BitCheckBox.Checked);

					// Half steps survive the round trip, e.g. 1.5 is stored as 1.5.
					settings.SetDouble("RecEngageDelay", deviceFlag, Convert.ToDouble(myRecBox.Value));
				}
			}
		}
	}

	/// <summary>
	/// COM interface the host uses to set the page up before it is shown.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("5AB7FB5D-A4E7-4a33-B888-1FA66D92FC64")]
	public interface IDecklinkPropertyPage
	{
		void Initialize([In] int lcid, [In] DeviceMode mode);

		void AddVideoConfigID([In] SDIVideoConfigID id);

		void AddAudioConfigID([In] SDIAudioConfigID id);

        /// <summary>
        /// Marshalled as a four-byte Win32 BOOL.
        /// </summary>
        void Enable10Bit([In, MarshalAs(UnmanagedType.Bool)] bool enabled);
	}
}
