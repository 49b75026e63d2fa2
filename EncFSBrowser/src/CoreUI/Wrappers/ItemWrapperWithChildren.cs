/*
 * Extends the item wrapper with an observable child collection for hierarchical views such as a
 * tree.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using EncFSBrowser.Core.Extensions;

namespace EncFSBrowser.CoreUI.Wrappers
{
    internal class ItemWrapperWithChildren<T, TChild> : ItemWrapper<T>
    {
        private ObservableCollection<TChild> _children;

        public const string ChildrenPropertyName = "Children";

        public ObservableCollection<TChild> Children
        {
            get { return _children; }
            set
            {
                // Compared by reference, so notification fires only when a different collection
                // instance is assigned.
                if (_children != value)
                {
                    _children = value;
                    OnPropertyChanged(ChildrenPropertyName);
                }
            }
        }

        public ItemWrapperWithChildren(T content)
            : this(content, null)
        {
        }

        public ItemWrapperWithChildren(T content, IEnumerable<TChild> children)
            : base(content)
        {
            // A null children sequence leaves Children null rather than empty. Otherwise the items
            // are copied into a new ObservableCollection, so later changes to the source sequence
            // are not seen.
            Children = children?.ToObservableCollection();
        }
    }
}
