/*
 * Holds the dialog's global filter over render template items. It combines a video filter, an
 * audio filter, a renderer-based format filter and an enabled-state filter, and all four start
 * active. Every evaluation, activation and FilterChanged subscription goes through one shared
 * FilterList. Restore and Store copy the active flags of the individual sub-filters to and from a
 * FilterData object, so saved filter states can be applied again later. IsAnyFilterActive tells
 * bindings whether any sub-filter is on, and its change notice is raised from the list's
 * FilterChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Documents;
using CalsaVel.Vegas.RenderDialog.Filters;
using CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters;

namespace CalsaVel.Vegas.RenderDialog
{
    public class RenderTemplateItemFilter : IFilter<IRenderTemplateItem>, INotifyPropertyChanged
    {
        /// <summary>
        /// All filtering goes through this list: Evaluate, IsActive and FilterChanged are only
        /// forwarded to it, so the four filters below take part only through this list.
        /// </summary>
        private FilterList<IRenderTemplateItem> _filterList;
        public VideoFilter Video { get; } = new VideoFilter(){IsActive=true};
        public AudioFilter Audio { get; } = new AudioFilter(){IsActive=true};
        /// <summary>
        /// While active, this only passes templates for which IsDefaultFormat returns true, which
        /// means templates whose renderer GUID is not in that method's table.
        /// </summary>
        public IFilter<IRenderTemplateItem> DefaultFormats { get; } = new Filter<IRenderTemplateItem>(IsDefaultFormat){IsActive=true};
        /// <summary>
        /// While active, this only passes templates whose IsEnabled is true.
        /// </summary>
        public IFilter<IRenderTemplateItem> EnabledFormats { get; } = new Filter<IRenderTemplateItem>((template) => template.IsEnabled){IsActive=true};

        public RenderTemplateItemFilter()
        {
            // The list wraps the same instances that the public properties expose, so toggling
            // Video.Resolution or DefaultFormats through the properties changes what the list
            // evaluates.
            _filterList = new FilterList<IRenderTemplateItem>(new List<IFilter<IRenderTemplateItem>>(){Video,Audio, DefaultFormats, EnabledFormats});
            // Property changes from the list are passed on with this object as the sender, so
            // bindings to this filter see changes made inside the list.
            _filterList.PropertyChanged += ForwardPropertyChanged;
            // IsAnyFilterActive is computed and has no setter of its own, so its change is
            // announced on every FilterChanged of the list.
            _filterList.FilterChanged += () => NotifyPropertyChanged(nameof(IsAnyFilterActive));
            // This sets IsActive on the list, not on any sub-filter.
            IsActive = true; // always active
        }

        /// <summary>
        /// Copies the twelve saved flags onto the sub-filters; it must stay field-for-field
        /// symmetric with Store, or a restored state will differ from the stored one.
        /// </summary>
        public void Restore(FilterData filterData)
        {
            Audio.SampleRate.IsActive = filterData.SampleRateActive;
            Audio.Channels.IsActive = filterData.ChannelsActive;
            Audio.AudioBitDepth.IsActive = filterData.AudioBitDepthActive;
            Video.Resolution.IsActive = filterData.ResolutionActive;
            Video.FrameRate.IsActive = filterData.FrameRateActive;
            Video.Ratio.IsActive = filterData.RatioActive;
            Video.HDRMode.IsActive = filterData.HDRModeActive;
            Video.PixelRatio.IsActive = filterData.PixelRatioActive;
            Video.FieldOrder.IsActive = filterData.FieldOrderActive;
            Video.ColorDepth.IsActive = filterData.ColorDepthActive;
            DefaultFormats.IsActive = filterData.DefaultFormats;
            EnabledFormats.IsActive = filterData.EnabledFormats;
        }

        /// <summary>
        /// Writes the same twelve flags that Restore reads; a new sub-filter has to be added here,
        /// in Restore and in IsAnyFilterActive.
        /// </summary>
        public void Store(FilterData filterData)
        {
            filterData.SampleRateActive = Audio.SampleRate.IsActive;
            filterData.ChannelsActive = Audio.Channels.IsActive;
            filterData.AudioBitDepthActive = Audio.AudioBitDepth.IsActive;
            filterData.ResolutionActive = Video.Resolution.IsActive;
            filterData.FrameRateActive = Video.FrameRate.IsActive;
            filterData.RatioActive = Video.Ratio.IsActive;
            filterData.HDRModeActive = Video.HDRMode.IsActive;
            filterData.PixelRatioActive = Video.PixelRatio.IsActive;
            filterData.FieldOrderActive = Video.FieldOrder.IsActive;
            filterData.ColorDepthActive = Video.ColorDepth.IsActive;
            filterData.DefaultFormats = DefaultFormats.IsActive;
            filterData.EnabledFormats = EnabledFormats.IsActive;
        }

        /// <summary>
        /// Checks the individual sub-filters, not Video.IsActive or Audio.IsActive, so it is false
        /// only when every one of the twelve flags is off.
        /// </summary>
        public bool IsAnyFilterActive => 
            Video.Resolution.IsActive || 
            Video.FrameRate.IsActive || 
            Video.Ratio.IsActive || 
            Video.HDRMode.IsActive ||
            Video.PixelRatio.IsActive || 
            Video.FieldOrder.IsActive ||
            Video.ColorDepth.IsActive ||
            
            Audio.AudioBitDepth.IsActive ||
            Audio.Channels.IsActive ||
            Audio.SampleRate.IsActive ||

            DefaultFormats.IsActive ||
            EnabledFormats.IsActive;
        
        
        /// <summary>
        /// Returns true when the template's RendererGuid is not in the table below; a template from
        /// one of the listed renderers returns false and is dropped while DefaultFormats is active.
        /// </summary>
        private static bool IsDefaultFormat(IRenderTemplateItem renderTemplate)
        {
            var defaultFormats = new[]
            {
                Renderer.CLSID_CSfAC3StudioRenderFileClass,
                Renderer.CLSID_CSfAIFRenderFileClass,
                Renderer.CLSID_CSfAVIRenderFileClass,
                Renderer.CLSID_CXDCAMEXRenderFileClass,
                Renderer.CLSID_CAACRenderFileClass,
                Renderer.CLSID_CSfMCMP4RenderFileClass_XAVCS,
                Renderer.CLSID_CSfMCMPEG1RenderFileClass,
                Renderer.CLSID_CMPEG2RenderFileClass,
                Renderer.CLSID_CSfMP4v2RenderFileClass,
                Renderer.CLSID_CMXFRenderFileClass,
                Renderer.CLSID_CSfMXFRenderFileClass_XAVC,
                Renderer.CLSID_CSfPCARenderFileClass,
                Renderer.CLSID_SfWave64RenderClass,
                Renderer.CLSID_CSfWMFRenderFileClassWMV_V11,
                Renderer.CLSID_CSfWMFRenderFileClassWMA_V11,
                Renderer.CLSID_CMXFHDCAMSRRenderFileClass,
            };
            
            // The table is built again on every call and searched linearly with Contains.
            return !defaultFormats.Contains(renderTemplate.RendererGuid);
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises this object's PropertyChanged with the list's original arguments, so the property
        /// name stays the same.
        /// </summary>
        private void ForwardPropertyChanged(Object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Reads and writes the list's active state; the constructor sets it to true.
        /// </summary>
        public bool IsActive
        {
            get => _filterList.IsActive;
            set => _filterList.IsActive = value;
        }

        /// <summary>
        /// Handlers are attached to the list's event directly, so they fire whenever the list
        /// raises FilterChanged.
        /// </summary>
        public event Action FilterChanged
        {
            add => _filterList.FilterChanged += value;
            remove => _filterList.FilterChanged -= value;
        }

        /// <summary>
        /// The result depends only on the list's own evaluation of the four sub-filters.
        /// </summary>
        public bool Evaluate(IRenderTemplateItem c)
        {
            return _filterList.Evaluate(c);
        }
        
        
        // Additional filters from outside

        public static IFilter<IRenderTemplateItem> DemoFilter = new Filter<IRenderTemplateItem>(UsecaseFilters.FilterForDemo);
    }
}
