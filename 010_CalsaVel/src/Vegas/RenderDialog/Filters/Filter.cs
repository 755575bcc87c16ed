/*
 * Filters over template items. An inactive filter lets every item pass; an active one asks its
 * predicate. Switching a filter on or off raises PropertyChanged and FilterChanged. A FilterList
 * passes an item only when every one of its sub-filters does, and forwards their changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CalsaVel.Vegas.RenderDialog.Filters
{
    public interface IFilter<T>
    {
        bool IsActive { get; set; }
        event Action FilterChanged;
        bool Evaluate(T c);
    }

    public class Filter<T> : IFilter<T>, INotifyPropertyChanged
    {
        private readonly Func<T, bool> _predicate;
        private bool _isActive;

        public Filter(Func<T, bool> predicate)
        {
            _predicate = predicate;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action FilterChanged;

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    NotifyPropertyChanged();
                    FilterChanged?.Invoke();
                }
            }
        }

        public bool Evaluate(T c) => !IsActive || _predicate(c);

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class FilterList<T> : IFilter<T>, INotifyPropertyChanged
    {
        private readonly List<IFilter<T>> _filters;
        private bool _isActive;

        public FilterList(List<IFilter<T>> filters)
        {
            _filters = filters;
            foreach (var filter in _filters)
            {
                filter.FilterChanged += OnSubFilterChanged;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public event Action FilterChanged;

        public bool IsActive
        {
            get => _isActive;
            set
            {
                if (_isActive != value)
                {
                    _isActive = value;
                    NotifyPropertyChanged();
                    FilterChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// True when every sub-filter is active, false when none is, null when they differ. Setting
        /// true or false switches every sub-filter; null changes nothing.
        /// </summary>
        public bool? AreSubFiltersActive
        {
            get
            {
                if (_filters.All(f => f.IsActive)) return true;
                if (_filters.All(f => !f.IsActive)) return false;
                return null;
            }
            set
            {
                if (!value.HasValue) return;
                foreach (var filter in _filters)
                {
                    filter.IsActive = value.Value;
                }
            }
        }

        public bool Evaluate(T c) => !IsActive || _filters.All(f => f.Evaluate(c));

        private void OnSubFilterChanged()
        {
            NotifyPropertyChanged(nameof(AreSubFiltersActive));
            FilterChanged?.Invoke();
        }

        private void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
