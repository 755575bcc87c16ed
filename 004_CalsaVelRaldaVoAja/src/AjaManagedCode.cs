/*
 * Holds the enums and COM interfaces that native code uses to drive a managed settings page for a
 * video device, plus that page and its factory. Native code creates the factory, calls Initialize
 * with an LCID to pick the resource culture, then obtains a page and calls its Initialize with a
 * device mode, followed by repeated InitSourceType, InitVideoConfig and InitAudioConfig calls that
 * fill the choice lists before the page loads. On load the page builds a table layout for either
 * Firewire or Preview mode and copies values from the Settings object attached through SetObject.
 * Apply writes the values back, and Settings notifications re-read the page unless they come from
 * the page's own writes. Display text comes from a resource lookup that falls back to the key
 * name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Resources;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using CalsaVel.RaldaVo.ExternalVideoDevice;

namespace CalsaVel.RaldaVo.Aja {
//---------------------------- Enums ------------------------------------------

public enum AjaSourceType {
  /// <summary>
  /// The ordinal matters: HandleSourceChanged computes 1 &lt;&lt; ordinal, so SDI (0) maps to flag
  /// 1 and HDMI (1) maps to flag 2, matching AjaSourceTypeFlags.
  /// </summary>
  SDI,
  HDMI,
}

[Flags]
public enum AjaSourceTypeFlags {
  None= 0,
  SDI = 1,
  HDMI = 2,
  /// <summary>
  /// All is SDI | HDMI (1 | 2 = 3), so an audio config initialised with All is kept for either
  /// source.
  /// </summary>
  All = 3,
}

/// <summary>
/// Each member's ordinal is what gets stored as an Int32 setting through VideoFormatItem, and its
/// name is the resource key for the display text, so reordering or renaming changes both.
/// </summary>
public enum AjaVideoConfigID {
  SD_5994i,
  SD_WS_5994i,
  SD_5000i,
  SD_WS_5000i,
  SD_2400p,
  SD_2397p,
  HD_720_6000p,
  HD_720_5994p,
  HD_720_5000p,
  HD_720_3000p,
  HD_720_2997p,
  HD_720_2500p,
  HD_720_2400p,
  HD_720_2397p,
  HD_1080_5994i,
  HD_1080_5000i,
  HD_1080_2997p,
  HD_1080_2500p,
  HD_1080_2400p,
  HD_1080_2397p,
  H2K_1556p_1498,
  H2K_1556p_1500,
  H2K_1556p_2398,
  H2K_1556p_2400,
  H2K_1556p_2500,
  A2K_1080p_2398,
  A2K_1080p_2400,
  A2K_1080p_2500,
  A2K_1080p_2997,
  A2K_1080p_3000,
  A2K_1080p_4795,
  A2K_1080p_4800,
  A2K_1080p_5000,
  A2K_1080p_5994,
  A2K_1080p_6000,
  UHD_2160p_2398,
  UHD_2160p_2400,
  UHD_2160p_2500,
  UHD_2160p_2997,
  UHD_2160p_3000,
  UHD_2160p_5000,
  UHD_2160p_5994,
  UHD_2160p_6000,
  A4K_2160p_2398,
  A4K_2160p_2400,
  A4K_2160p_2997,
  A4K_2160p_3000,
  A4K_2160p_4795,
  A4K_2160p_4800,
  A4K_2160p_5000,
  A4K_2160p_5994,
  A4K_2160p_6000,
  A4K_2160p_11988,
  A4K_2160p_12000,
  DV_5994i,
  DV_5000i,
  DV_WS_5994i,
  DV_WS_5000i,
  IMX_5994i,
  IMX_WS_5994i,
  HDV_1080_5994i,
  HDV_1080_5000i,
}

/// <summary>
/// As with video configs, the ordinal is the stored setting value and the member name is the
/// resource key passed to LRZ.
/// </summary>
public enum AjaAudioConfigID {
  Hz48000_16_2,
  Hz48000_16_4,
  Hz48000_16_6,
  Hz48000_16_8,
  Hz48000_16_10,
  Hz48000_16_12,
  Hz48000_24_2,
  Hz48000_24_4,
  Hz48000_24_6,
  Hz48000_24_8,
  Hz48000_24_10,
  Hz48000_24_12,
}

/// <summary>
/// LoadGenlockCombo lists all three members in this order, and their ordinals are the stored
/// PrintGenlock or PreviewGenlock values.
/// </summary>
public enum AjaGenlock {
  FreeRun,
  RefIn,
  VideoIn,
}

public enum AjaTimecodeSource {
  RS422,
  VITC,
  RP188,
}

//---------------------------- Interfaces -------------------------------------

[ComImport,
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
 Guid("C6BDF854-ED04-4a43-86FB-0415F0FC4D20")]
public interface IAjaVideoProperties {
  /// <summary>
  /// Must be called before the page loads, because OnLoad chooses the layout from this mode and
  /// Read/WriteSettings choose keys from it.
  /// </summary>
  void Initialize([In] DeviceMode mode);
  void InitSourceType([In] AjaSourceType sourceType);
  void InitVideoConfig([In] AjaVideoConfigID id);
  /// <summary>
  /// sourceFlags lists the source types this audio config applies to, and HandleSourceChanged uses
  /// it to filter the audio list.
  /// </summary>
  void InitAudioConfig([In] AjaAudioConfigID id,
                       [In] AjaSourceTypeFlags sourceFlags);
}

[ComImport,
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown),
 Guid("F8AEE67F-3B84-45d1-814E-138D90905742")]
public interface IAjaManagedClassFactory {
  /// <summary>
  /// Sets the static culture used by every later LRZ lookup, including lookups made by pages that
  /// already exist.
  /// </summary>
  void Initialize([In] Int32 lcid);
  /// <summary>
  /// When no resource exists for name, value is name itself.
  /// </summary>
  void GetResourceString([In, MarshalAs(UnmanagedType.LPWStr)] string name,
                         [Out] out string value);
  /// <summary>
  /// Each call returns a new page instance.
  /// </summary>
  void GetPropertyPage([Out] out IAjaVideoProperties page);
}

//---------------------------- Classes ----------------------------------------

/// <summary>
/// Property page implementation (C#-only)
/// </summary>
public class AjaVideoProperties : ManagedPropertyPage, IAjaVideoProperties,
                                  IMessageRecipient {
  // Settings object is what we're hooked to...
  Settings mySettings;
  /// <summary>
  /// Guards OnLoad so the controls are added to the panel only once, even if loading runs again.
  /// </summary>
  bool myLoaded;

  // Use myIgnoreMsgs to ignore the messages sent from when we write to the
  // settings object. This data has already been synced, so we can just ignore
  // these messages. We use a counter rather than a boolean so that this can
  // work recursively
  HandlerLock myIgnoreMsgs= new HandlerLock();

  /// <summary>
  /// Holds -1 until Initialize assigns the real mode.
  /// </summary>
  DeviceMode myDeviceMode= (DeviceMode)(-1);

  /// <summary>
  /// Keeps the default page width but fixes the height at 240.
  /// </summary>
  public AjaVideoProperties() {
    BackColor= Color.White;
    Size size= DefaultPageSize;
    size.Height= 240;
    Size= size;
  }

  public void Initialize(DeviceMode mode) {
    myDeviceMode= mode;

    // Preview latency accepts whole numbers from 0 to 15, and WriteSettings casts it to uint.
    myPreviewLatencyBox.Minimum= 0;
    myPreviewLatencyBox.Maximum= 15;

    myCaptureTimecodeOffsetBox.Minimum= -100;
    myCaptureTimecodeOffsetBox.Maximum= 100;

    // Record engage delay ranges from 0 to 15 in half steps with one decimal place, such as 2.5.
    myRecordEngageDelayBox.Minimum= 0;
    myRecordEngageDelayBox.Maximum= 15;
    myRecordEngageDelayBox.DecimalPlaces= 1;
    myRecordEngageDelayBox.Increment= .5M;
  }

  // Used for initialization; there's nothing particularly special about these
  // values except that the C++ code enumerates the supported types and
  // provides no easy way to get their names in C++, so we pick them up here.
  public void InitSourceType(AjaSourceType sourceType) {
    // Calls append in order, so the native enumeration order becomes the combo item order.
    mySourceTypes.Add(new SourceTypeItem(sourceType));
  }

  public void InitVideoConfig(AjaVideoConfigID id) {
    myVideoFormats.Add(new VideoFormatItem(id));
  }

  public void InitAudioConfig(AjaAudioConfigID id,
                              AjaSourceTypeFlags sourceFlags) {
    // The full list is kept, and HandleSourceChanged copies only the matching subset into the
    // audio combo.
    myAudioFormats.Add(new AudioFormatItem(id, sourceFlags));
  }

  public void ReceiveMessage(IMessage msg) {
    // While WriteSettings holds the lock, notifications caused by its own writes are dropped so
    // the page does not re-read values it just wrote.
    if (myIgnoreMsgs.Locked) return;
    ReadSettings();
  }

  protected override void OnLoad(EventArgs args) {
    if (myLoaded) return;
    myLoaded= true;
    using (myIgnorePageDirty.Lock()) {
      base.OnLoad(args);
      myContentPanel.Dock= DockStyle.Fill;
      // Columns are a fixed 120 for labels, a stretching middle column and a fixed 110 at the
      // right; with AddRows, controls fill cells left to right and add rows as needed.
      myContentPanel.ColumnCount= 3;
      myContentPanel.ColumnStyles.Add(
          new ColumnStyle(SizeType.Absolute, 120));
      myContentPanel.ColumnStyles.Add(
          new ColumnStyle(SizeType.Percent, 100));
      myContentPanel.ColumnStyles.Add(
          new ColumnStyle(SizeType.Absolute, 110));
      myContentPanel.GrowStyle= TableLayoutPanelGrowStyle.AddRows;
      myContentPanel.Margin= new Padding(4, 8, 4, 4);
      Controls.Add(myContentPanel);

      if (DeviceMode.Firewire == myDeviceMode) {
        OnLoadPrint();
      }
      else if (DeviceMode.Preview == myDeviceMode) {
        OnLoadPreview();
      }

      // Runs last so every combo already holds its items when SelectSettingsItem looks for
      // matches.
      ReadSettings();
    }
  }

  void Indent(Control c) {
    c.Margin= new Padding(12, 2, 2, 2);
  }

  void AddLabel(string text, int colSpan) {
    Label label= new Label();
    // With AutoSize off and 6 pixels of top padding, the text lines up with the controls beside it
    // in the same row.
    label.AutoSize= false;
    label.Anchor= AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    label.Padding= new Padding(0, 6, 0, 0);
    if (text != null) {
      label.Text= text;
    }
    myContentPanel.Controls.Add(label);
    if (1 < colSpan) {
      myContentPanel.SetColumnSpan(label, colSpan);
    }
  }

  static AnchorStyles StandardAnchor= AnchorStyles.Top | AnchorStyles.Left |
                                      AnchorStyles.Right;

  void LoadNumeric(NumericUpDown box) {
    box.AutoSize= false;
    box.Anchor= AnchorStyles.Top | AnchorStyles.Right;
    // The 52-pixel left margin and right anchor push the numeric box to the right edge of its
    // cell.
    box.Margin= new Padding(52, 2, 2, 2);
    box.ValueChanged += HandlePageDirty;
    myContentPanel.Controls.Add(box);
  }

  void InitBox(ComboBox box, AnchorStyles anchor) {
    box.FlatStyle= FlatStyle.System;
    // DropDownList stops free typing, so SelectedItem is always one of the SettingsItem objects or
    // null.
    box.DropDownStyle= ComboBoxStyle.DropDownList;
    box.Anchor= anchor;
    box.SelectedIndexChanged += HandlePageDirty;
  }

  void InitBox(ComboBox box, AnchorStyles anchor, System.Collections.IEnumerable items) {
    InitBox(box, anchor);
    foreach (object item in items) box.Items.Add(item);
  }

  void InitRadio(RadioButton button) {
    button.FlatStyle= FlatStyle.System;
    button.Anchor= AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
    button.Click += HandlePageDirty;
  }

  void InitSlider(TrackBar slider, int min, int max, int small, int large,
                  AnchorStyles anchor) {
    slider.AutoSize= false;
    slider.Height= 24;
    slider.Minimum= min;
    slider.Maximum= max;
    slider.SmallChange= small;
    slider.LargeChange= large;
    slider.TickStyle= TickStyle.None;
    slider.Anchor= anchor;
  }

  void InitCheckbox(CheckBox box) {
    box.FlatStyle= FlatStyle.System;
    box.Anchor= AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
  }

  public void OnLoadPrint() {
    // The label takes the first column and the combo spans the other two, which fills one row.
    AddLabel(LRZ("lblOutput"), 1);
    InitBox(mySourceBox, StandardAnchor, mySourceTypes);
    mySourceBox.SelectedIndexChanged += HandleSourceChanged;
    myContentPanel.Controls.Add(mySourceBox);
    myContentPanel.SetColumnSpan(mySourceBox, 2);

    AddLabel(LRZ("lblVideoFormat"), 1);
    InitBox(myVideoFormatBox, StandardAnchor, myVideoFormats);
    myContentPanel.Controls.Add(myVideoFormatBox);
    myContentPanel.SetColumnSpan(myVideoFormatBox, 2);

    AddLabel(LRZ("lblAudioFormat"), 1);
    // Starts empty; HandleSourceChanged fills it with the audio configs that suit the selected
    // source.
    InitBox(myAudioFormatBox, StandardAnchor);
    myContentPanel.Controls.Add(myAudioFormatBox);
    myContentPanel.SetColumnSpan(myAudioFormatBox, 2);

    LoadPSFCheckBox();
    Load10BitCheckBox();

    // The label spans two columns so the numeric box lands in the right-hand column.
    AddLabel(LRZ("lblRecEngageDelay"), 2);
    LoadNumeric(myRecordEngageDelayBox);

    LoadGenlockCombo();

    // At this point the source combo has no selection, so flag stays None and the audio combo
    // stays empty. It is filled when ReadSettings selects the source, which raises
    // SelectedIndexChanged.
    HandleSourceChanged(null, null);
  }

  public void OnLoadPreview() {
    // In preview mode the heading spans the whole row and the indented combo sits on its own row
    // beneath it.
    AddLabel(LRZ("lblDefaultPreviewFormat"), 3);
    InitBox(myVideoFormatBox, StandardAnchor, myVideoFormats);
    Indent(myVideoFormatBox);
    myContentPanel.Controls.Add(myVideoFormatBox);
    myContentPanel.SetColumnSpan(myVideoFormatBox, 3);

    // Both radio buttons share one container, so checking one clears the other; only the Lock
    // button's state is written.
    InitRadio(myUnlockPreviewFormatButton);
    Indent(myUnlockPreviewFormatButton);
    myUnlockPreviewFormatButton.Text= LRZ("btnPreviewFormatUnlock");
    myContentPanel.Controls.Add(myUnlockPreviewFormatButton);
    myContentPanel.SetColumnSpan(myUnlockPreviewFormatButton, 3);

    InitRadio(myLockPreviewFormatButton);
    Indent(myLockPreviewFormatButton);
    myLockPreviewFormatButton.Text= LRZ("btnPreviewFormatLock");
    myContentPanel.Controls.Add(myLockPreviewFormatButton);
    myContentPanel.SetColumnSpan(myLockPreviewFormatButton, 3);

    LoadPSFCheckBox();
    Load10BitCheckBox();

    AddLabel(LRZ("lblPreviewLatency"), 2);
    LoadNumeric(myPreviewLatencyBox);

    LoadGenlockCombo();
  }

  void LoadPSFCheckBox() {
    InitCheckbox(myPSFCheckBox);
    myPSFCheckBox.Text= LRZ("btnUsePSF");
    myContentPanel.Controls.Add(myPSFCheckBox);
    myContentPanel.SetColumnSpan(myPSFCheckBox, 3);
    myPSFCheckBox.CheckedChanged += HandlePageDirty;
  }

  void Load10BitCheckBox() {
    InitCheckbox(my10BitCheckBox);
    my10BitCheckBox.Text= LRZ("btnUse10Bit");
    myContentPanel.Controls.Add(my10BitCheckBox);
    myContentPanel.SetColumnSpan(my10BitCheckBox, 3);
    my10BitCheckBox.CheckedChanged += HandlePageDirty;
  }

  void LoadGenlockCombo() {
    // Builds new option objects on each call, so their order fixes the combo order: FreeRun,
    // RefIn, VideoIn.
    GenlockOption[] genlockOptions= new GenlockOption[]  {
        new GenlockOption(AjaGenlock.FreeRun),
        new GenlockOption(AjaGenlock.RefIn),
        new GenlockOption(AjaGenlock.VideoIn) };

    AddLabel(LRZ("lblGenlock"), 2);
    InitBox(myGenlockBox, StandardAnchor, genlockOptions);
    myGenlockBox.SelectedIndexChanged += HandlePageDirty;
    myContentPanel.Controls.Add(myGenlockBox);
  }
  
  protected void HandlePageDirty(object sender, EventArgs args) {
    OnPageDirty();
  }

  /// <summary>
  /// Example: with HDMI selected, flag = 1 &lt;&lt; 1 = 2, and only audio items whose SourceFlags
  /// include bit 2 (HDMI or All) are kept. The previous audio selection is restored if it survives
  /// the filter; otherwise index 0 is chosen.
  /// </summary>
  public void HandleSourceChanged(object sender, EventArgs args) {
    AjaSourceTypeFlags flag= AjaSourceTypeFlags.None;
    SourceTypeItem sti= mySourceBox.SelectedItem as SourceTypeItem;
    if (sti != null) {
      flag= (AjaSourceTypeFlags)(1 << (int)sti.SourceType);
    }

    AudioFormatItem afi= myAudioFormatBox.SelectedItem as AudioFormatItem;
    myAudioFormatBox.Items.Clear();
    int index= 0;
    foreach (AudioFormatItem item in myAudioFormats) {
      if ((item.SourceFlags & flag) == AjaSourceTypeFlags.None) continue;
      myAudioFormatBox.Items.Add(item);
      // Reference comparison works because the combo always holds the same objects stored in
      // myAudioFormats.
      if (afi == item) index= myAudioFormatBox.Items.Count - 1;
    }
    if (0 < myAudioFormatBox.Items.Count) {
      myAudioFormatBox.SelectedIndex= index;
    }
    
    // The page is marked dirty even when the rebuilt list restores the same selection.
    OnPageDirty();
  }

  public override void SetObject(object pUnk) {
    // Unsubscribes from the old Settings before switching, so a replaced object stops notifying
    // this page.
    if (mySettings != null)
      mySettings.EndNotifications(this);

    // A non-Settings or null argument leaves mySettings null, and ReadSettings then does nothing.
    mySettings= pUnk as Settings;

    if (mySettings != null)
      mySettings.BeginNotifications(this);
  }

  public override void Apply() {
    // The values are written before the base Apply runs.
    WriteSettings();
    base.Apply();
  }

  void WriteSettings() {
    // The lock covers every write, so every notification they trigger is ignored by
    // ReceiveMessage.
    using(myIgnoreMsgs.Lock()) {
      uint flags;

      if (DeviceMode.Firewire == myDeviceMode) {
        // Print keys use flags 2 and preview keys use flags 1; ReadSettings uses the same pairing,
        // so the two methods must change together.
        flags= 2;
        WriteSettingsItem(mySourceBox, "PrintSourceType", flags);
        WriteSettingsItem(myVideoFormatBox, "PrintVideoConfigID", flags);
        WriteSettingsItem(myAudioFormatBox, "PrintAudioConfigID", flags);
        // The box holds a decimal, and the setting is stored as a double.
        mySettings.SetDouble("RecordEngageDelay", flags,
                             Convert.ToDouble(myRecordEngageDelayBox.Value));
        mySettings.SetBool("PrintUsePSF", flags, myPSFCheckBox.Checked);
        mySettings.SetBool("PrintUse10Bit", flags, my10BitCheckBox.Checked);
        WriteSettingsItem(myGenlockBox, "PrintGenlock", flags);
      }
      else if (DeviceMode.Preview == myDeviceMode) {
        flags= 1;
        mySettings.SetBool("PreviewFormatLock", flags,
            myLockPreviewFormatButton.Checked);
        WriteSettingsItem(myVideoFormatBox, "PreviewVideoConfigID", flags);
        // The cast cannot go negative because the box minimum is 0.
        mySettings.SetUInt32("PreviewLatencyFrames", flags,
          (uint)myPreviewLatencyBox.Value);
        mySettings.SetBool("PreviewUsePSF", flags, myPSFCheckBox.Checked);
        mySettings.SetBool("PreviewUse10Bit", flags, my10BitCheckBox.Checked);
        WriteSettingsItem(myGenlockBox, "PreviewGenlock", flags);
      }
    }
  }

  void WriteSettingsItem(ComboBox box, string name, uint flags) {
    // A combo with no selection writes nothing, so the stored value stays unchanged.
    SettingsItem item= box.SelectedItem as SettingsItem;
    if (item != null) {
      mySettings.SetInt32(name, flags, item.SettingsValue);
    }
  }

  void ReadSettings() {
    if (mySettings == null) return;
    uint flags;

    if (DeviceMode.Firewire == myDeviceMode) {
      flags= 2;
      // The source is selected before the audio format because selecting it rebuilds the audio
      // item list through HandleSourceChanged.
      SelectSettingsItem(mySourceBox, "PrintSourceType", flags);
      SelectSettingsItem(myVideoFormatBox, "PrintVideoConfigID", flags);
      SelectSettingsItem(myAudioFormatBox, "PrintAudioConfigID", flags);
      // NumericUpDown rejects values outside 0 to 15 with an exception, so a stored delay outside
      // that range fails here.
      myRecordEngageDelayBox.Value=
          Convert.ToDecimal(mySettings.GetDouble("RecordEngageDelay", flags));
      myPSFCheckBox.Checked= mySettings.GetBool("PrintUsePSF", flags);
      my10BitCheckBox.Checked= mySettings.GetBool("PrintUse10Bit", flags);
      SelectSettingsItem(myGenlockBox, "PrintGenlock", flags);
    }
    else if (DeviceMode.Preview == myDeviceMode) {
      flags= 1;
      bool lockFormat= mySettings.GetBool("PreviewFormatLock", flags);
      myLockPreviewFormatButton.Checked= lockFormat;
      myUnlockPreviewFormatButton.Checked= !lockFormat;
      SelectSettingsItem(myVideoFormatBox, "PreviewVideoConfigID", flags);
      // The uint widens to decimal; a stored value above 15 is outside the box range and throws.
      myPreviewLatencyBox.Value=
          mySettings.GetUInt32("PreviewLatencyFrames", flags);
      myPSFCheckBox.Checked= mySettings.GetBool("PreviewUsePSF", flags);
      my10BitCheckBox.Checked= mySettings.GetBool("PreviewUse10Bit", flags);
      SelectSettingsItem(myGenlockBox, "PreviewGenlock", flags);
    }
  }

  /// <summary>
  /// Selection falls back in three steps: the stored value, then the key's default, then the first
  /// item. For example, a stored 99 that matches no item selects the default's item, and if that
  /// also fails, the first item is chosen.
  /// </summary>
  void SelectSettingsItem(ComboBox box, string name, uint flags) {
    int settingsValue= mySettings.GetInt32(name, flags);
    foreach (SettingsItem item in box.Items) {
      if (item.SettingsValue == settingsValue) {
        box.SelectedItem= item;
        return;
      }
    }

    // If the settings value in the settings object was not found in our
    // wizard items, then use the default item
    settingsValue= mySettings.GetInt32Default(name, flags);
    foreach (SettingsItem item in box.Items) {
      if (item.SettingsValue == settingsValue) {
        box.SelectedItem= item;
        return;
      }
    }

    // If nothing matched, select the first item
    if (0 < box.Items.Count) box.SelectedIndex= 0;
  }

  /// <summary>
  /// Delegates to the factory so the culture set by its Initialize applies here too.
  /// </summary>
  static string LRZ(string rezName) {
    return AjaManagedClassFactory.LRZ(rezName);
  }

  /// <summary>
  /// SettingsValue is the enum ordinal that is stored in Settings; ToString returns the localized
  /// Name, which is the text the combo displays.
  /// </summary>
  abstract class SettingsItem {
    public readonly int SettingsValue;
    protected string Name;
    
    protected SettingsItem(int value) {
      SettingsValue= value;
    }

    public override string ToString() {
      return Name;
    }
  }

  class SourceTypeItem : SettingsItem {
    public readonly AjaSourceType SourceType;
    
    public SourceTypeItem(AjaSourceType value) : base((int)value) {
      SourceType= value;
      // The resource key is the enum member name, such as "SDI"; a missing resource shows that
      // name unchanged.
      Name= LRZ(value.ToString());
    }
  }

  class VideoFormatItem : SettingsItem {
    public readonly AjaVideoConfigID ConfigID;
    
    public VideoFormatItem(AjaVideoConfigID value) : base((int)value) {
      ConfigID= value;
      Name= LRZ(value.ToString());
    }
  }

  class AudioFormatItem : SettingsItem {
    public readonly AjaAudioConfigID ConfigID;
    public readonly AjaSourceTypeFlags SourceFlags;
    
    public AudioFormatItem(AjaAudioConfigID value,
                           AjaSourceTypeFlags sourceFlags) : base((int)value) {
      ConfigID= value;
      SourceFlags= sourceFlags;
      Name= LRZ(value.ToString());
    }
  }

  class TimecodeSourceItem : SettingsItem {
    public readonly AjaTimecodeSource TimecodeSource;
    
    public TimecodeSourceItem(AjaTimecodeSource value) : base((int)value) {
      TimecodeSource= value;
      Name= LRZ(value.ToString());
    }
  }

  class GenlockOption : SettingsItem {
    public readonly AjaGenlock Genlock;

    public GenlockOption(AjaGenlock value) : base((int)value) {
      Genlock= value;
      Name= LRZ(value.ToString());
    }
  }

#pragma warning disable CS0169
  /// <summary>
  /// Every control on the page is added to this panel in row order.
  /// </summary>
  TableLayoutPanel myContentPanel= new TableLayoutPanel();
#pragma warning disable CS0414
  
  NumericUpDown myCaptureTimecodeOffsetBox= new NumericUpDown();

  NumericUpDown myRecordEngageDelayBox= new NumericUpDown();
  
  RadioButton myUnlockPreviewFormatButton= new RadioButton();
  RadioButton myLockPreviewFormatButton= new RadioButton();

  NumericUpDown myPreviewLatencyBox= new NumericUpDown();

  ComboBox mySourceBox= new ComboBox();
  /// <summary>
  /// These lists are filled only by the Init calls from native code, and OnLoad binds them to the
  /// combos.
  /// </summary>
  List<SourceTypeItem> mySourceTypes= new List<SourceTypeItem>();
  
  ComboBox myVideoFormatBox= new ComboBox();
  List<VideoFormatItem> myVideoFormats= new List<VideoFormatItem>();
  
  ComboBox myAudioFormatBox= new ComboBox();
  List<AudioFormatItem> myAudioFormats= new List<AudioFormatItem>();
  
  ComboBox myTimecodeSourceBox= new ComboBox();
  List<TimecodeSourceItem> myTimecodeSources= new List<TimecodeSourceItem>();
  
  CheckBox myPSFCheckBox= new CheckBox();
  CheckBox my10BitCheckBox= new CheckBox();

  ComboBox myGenlockBox= new ComboBox();
}

/// <summary>
/// Factory for creating managed objects of this assembly
/// </summary>
public class AjaManagedClassFactory : IAjaManagedClassFactory {
  public static string LRZ(string rezName) {
    // GetString returns null for an unknown name, so the key itself is shown; for example, a
    // missing "lblGenlock" shows "lblGenlock".
    string res= RC.GetString(rezName, theCultureInfo);
    if (res == null) return rezName;
    return res;
  }

  public void Initialize(Int32 lcid) {
    // Replaces the shared static culture for all later lookups.
    theCultureInfo= new CultureInfo(lcid);
  }

  public void GetResourceString(string name, out string value) {
    value= LRZ(name);
  }

  public void GetPropertyPage(out IAjaVideoProperties page) {
    page= new AjaVideoProperties();
  }

  /// <summary>
  /// Loads the "AjaVideoProperties" resources embedded in this assembly.
  /// </summary>
  static ResourceManager     RC=
      new ResourceManager("AjaVideoProperties",
                          Assembly.GetExecutingAssembly());

#pragma warning disable CA2211
  /// <summary>
  /// Defaults to the current UI culture until Initialize supplies an LCID; it is static, so every
  /// page shares it.
  /// </summary>
  public static CultureInfo theCultureInfo= CultureInfo.CurrentUICulture;
#pragma warning restore CA2211
}

} // namespace
