/*
 * Keeps a flat, optionally filtered copy of a source sequence. It rebuilds that copy completely
 * whenever the filter is set or the source itself reports a collection change.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;

namespace VallaTix.Helpers
{
    /// <summary>
    /// A minimal C# implementation of AdvancedCollectionView (ACV).
    /// Supports filtering via a Predicate. 
    /// </summary>
    public class AdvancedCollectionView : ObservableCollection<object>
    {
        private readonly IList _source;
        private Predicate<object> _filter;

        public AdvancedCollectionView(IEnumerable source, bool isLiveShaping = true)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            
            // An IList source is kept by reference, so later changes show up on the next refresh;
            // any other sequence is copied once into a new list that does not change afterward.
            _source = source as IList ?? source.Cast<object>().ToList();

            if (_source is System.Collections.Specialized.INotifyCollectionChanged observable)
            {
                // Each change event triggers a full rebuild rather than applying just the reported
                // change.
                observable.CollectionChanged += (s, e) => Refresh();
            }

            Refresh();
        }

        public Predicate<object> Filter
        {
            get => _filter;
            set
            {
                _filter = value;
                Refresh();
            }
        }

        public void Refresh()
        {
            var items = _filter == null 
                ? _source.Cast<object>() 
                : _source.Cast<object>().Where(x => _filter(x));

            // Clearing and then inserting at Count raises one reset followed by one add per kept
            // item, so bound views see the whole list replaced.
            ClearItems();
            foreach (var item in items)
            {
                InsertItem(Count, item);
            }
        }
    }
}
