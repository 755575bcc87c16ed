/*
 * Combines the seven video sub-filters (resolution, frame rate, ratio, HDR mode, pixel ratio, field
 * order and colour depth) into one FilterList, as AudioFilter does for audio. Each sub-filter tests
 * the matching flag on the item's PropertyMatch.
 */
using CalsaVel.Vegas.RenderDialog.Filters;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters
{
    public class VideoFilter : IFilter<IRenderTemplateItem>, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the same seven filter instances that the properties below expose, so switching one
        /// of those properties changes what Evaluate returns.
        /// </summary>
        private FilterList<IRenderTemplateItem> _filterList;
        /// <summary>
        /// Each sub-filter passes an item only when the matching flag on its PropertyMatch is set;
        /// these are built before the constructor runs, so they are ready to go into the list.
        /// </summary>
        public IFilter<IRenderTemplateItem> Resolution { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.Resolution);
        public IFilter<IRenderTemplateItem> FrameRate { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.FrameRate);
        public IFilter<IRenderTemplateItem> Ratio { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.Ratio);
        public IFilter<IRenderTemplateItem> HDRMode { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.HDRMode);
        public IFilter<IRenderTemplateItem> PixelRatio { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.PixelRatio);
        public IFilter<IRenderTemplateItem> FieldOrder { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.FieldOrder);
        public IFilter<IRenderTemplateItem> ColorDepth { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.ColorDepth);

        public VideoFilter()
        {
            _filterList = new FilterList<IRenderTemplateItem>(
                new List<IFilter<IRenderTemplateItem>>()
                {
                    Resolution,
                    FrameRate,
                    Ratio,
                    HDRMode,
                    PixelRatio,
                    FieldOrder,
                    ColorDepth,
                });
            // The list's events are raised again with this object as sender and the original
            // arguments, so a binding to VideoFilter sees the list's own property names.
            _filterList.PropertyChanged += ForwardPropertyChanged;
        }

        /// <summary>
        /// Reads and writes go straight to the list; no state is kept here.
        /// </summary>
        public bool? AreSubFiltersActive
        {
            get { return _filterList.AreSubFiltersActive; }
            set { _filterList.AreSubFiltersActive = value; }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void ForwardPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            PropertyChanged?.Invoke(this, args);
        }

        public bool IsActive
        {
            get { return _filterList.IsActive; }
            set { _filterList.IsActive = value; }
        }

        /// <summary>
        /// Handlers are attached to the list's own event, so a change in any of the seven
        /// sub-filters reaches them. Removing works only with the same delegate instance that was
        /// added.
        /// </summary>
        public event Action FilterChanged
        {
            add { _filterList.FilterChanged += value; }
            remove { _filterList.FilterChanged -= value; }
        }

        /// <summary>
        /// The result is whatever the list computes over the seven sub-filters.
        /// </summary>
        public bool Evaluate(IRenderTemplateItem c)
        {
            return _filterList.Evaluate(c);
        }
    }
}
