/*
 * Combines three audio sub-filters (sample rate, channels and audio bit depth) into one FilterList
 * and exposes that list as a single filter. Each sub-filter tests the matching flag on the item's
 * PropertyMatch. Activation, evaluation and FilterChanged are all delegated to the list. The
 * list's property notifications are re-raised with this object as sender.
 */
using CalsaVel.Vegas.RenderDialog.Filters;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace CalsaVel.Vegas.RenderDialog.RenderTemplateItemFilters
{
    public class AudioFilter : IFilter<IRenderTemplateItem>, INotifyPropertyChanged
    {
        private FilterList<IRenderTemplateItem> _filterList;
        /// <summary>
        /// Property initializers run before the constructor body, so these three filters already
        /// exist when the list below is built from them.
        /// </summary>
        public IFilter<IRenderTemplateItem> SampleRate { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.SampleRate);
        public IFilter<IRenderTemplateItem> Channels { get; }
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.Channels);
        public IFilter<IRenderTemplateItem> AudioBitDepth { get; } 
            = new Filter<IRenderTemplateItem>((IRenderTemplateItem template) => template.PropertyMatch.AudioBitDepth);

        public AudioFilter()
        {
            _filterList = new FilterList<IRenderTemplateItem>(
                new List<IFilter<IRenderTemplateItem>>()
                {
                    SampleRate,
                    Channels,
                    AudioBitDepth,
                });
            // hook up the filter notification from filter list
            _filterList.PropertyChanged += ForwardPropertyChanged;
        }

        /// <summary>
        /// The nullable value is passed to and from the inner list unchanged.
        /// </summary>
        public bool? AreSubFiltersActive {
            get
            {
                return _filterList.AreSubFiltersActive;
            }
            set
            {
                _filterList.AreSubFiltersActive = value;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Re-raises with this as sender, so listeners see the AudioFilter rather than the inner
        /// list, while the property name in args is kept.
        /// </summary>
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
        /// Handlers attach directly to the list's own event and nothing is stored here, so removing
        /// a handler through this event removes it from the list.
        /// </summary>
        public event Action FilterChanged
        {
            add { _filterList.FilterChanged += value; }
            remove { _filterList.FilterChanged -= value; }
        }

        public bool Evaluate(IRenderTemplateItem c)
        {
            return _filterList.Evaluate(c);
        }
    }
}
