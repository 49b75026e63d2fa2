/*
 * Wraps a content object with the selection and expansion flags that a list or tree view binds to,
 * and raises PropertyChanged for each through the shared notifier base. The non-generic class
 * exists only so the type argument can be inferred at the call site. Subclasses react to flag
 * changes by overriding the two hooks. The hooks run after the field is updated and before the
 * change notification.
 */
using EncFSBrowser.Core.Notifiers;

namespace EncFSBrowser.CoreUI.Wrappers
{
    public static class ItemWrapper
    {
        public static ItemWrapper<T> Create<T>(T content)
        {
            return new ItemWrapper<T>(content);
        }
    }

    public class ItemWrapper<T> : PropertyChangedNotifier
    {
        private T _content;

        public const string ContentPropertyName = "Content";
        private bool _isSelected;

        public const string IsSelectedPropertyName = "IsSelected";

        private bool _isExpanded;

        public const string IsExpandedPropertyName = "IsExpanded";

        public T Content
        {
            get { return _content; }
            set
            {
                // Content is compared by reference. Assigning an equal but distinct object still
                // notifies, and for value types boxing makes every assignment count as a change.
                if (!ReferenceEquals(_content, value))
                {
                    _content = value;
                    OnPropertyChanged(ContentPropertyName);
                }
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnSelectedChanged();
                    OnPropertyChanged(IsSelectedPropertyName);
                }
            }
        }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    OnExpandedChanged();
                    OnPropertyChanged(IsExpandedPropertyName);
                }
            }
        }

        public ItemWrapper(T content)
        {
            Content = content;
            // These match the field defaults, so they fire no hook or event; only the Content
            // assignment above can notify, and only when content is not null.
            IsSelected = false;
            IsExpanded = false;
        }

        protected virtual void OnSelectedChanged()
        {
        }

        protected virtual void OnExpandedChanged()
        {
        }
    }
}
