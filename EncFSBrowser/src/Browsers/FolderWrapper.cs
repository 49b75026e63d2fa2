/*
 * Wraps a Folder as a tree node that loads its subfolders on demand. Until LoadChildren succeeds,
 * the children list holds one null placeholder and IsLoaded is false, and Invalidate returns a
 * node to that state. Expand changes go to a callback that is passed down to every child, and
 * Parent links let callers walk up the tree.
 */
using EncFSBrowser.Core.Extensions;
using EncFSBrowser.Core.Notifiers;
using EncFSBrowser.CoreUI.Wrappers;
using EncFSBrowser.DataObjects;
using System;
using System.Linq;

namespace EncFSBrowser.Browsers
{
    class FolderWrapper : ItemWrapperWithChildren<Folder, FolderWrapper>
    {
        public FolderWrapper(Folder folder, FolderWrapper parent, Action<FolderWrapper> expandedCallback)
            : base(folder, new FolderWrapper[] { null })
        {
            if (folder == null)
                throw new ArgumentNullException("folder");

            _expandedCallback = expandedCallback;
            IsLoaded = false;
            Parent = parent;
        }

        protected override void OnExpandedChanged()
        {
            if (_expandedCallback != null)
                _expandedCallback(this);
        }

        public FolderWrapper Parent
        {
            get { return _parent; }
            private set
            {
                if (_parent != value)
                {
                    _parent = value;
                    OnPropertyChanged(ParentPropertyName);
                }
            }
        }

        public bool IsLoaded
        {
            get { return _isLoaded; }
            private set
            {
                if (_isLoaded != value)
                {
                    _isLoaded = value;
                    OnPropertyChanged(IsLoadedPropertyName);
                }
            }
        }

        public void LoadChildren()
        {
            try
            {
                // Each child takes this node as parent and the same callback. If listing throws,
                // the old children and IsLoaded stay as they were.
                Children = Content.ListFolders().Select(f => new FolderWrapper(f, this, _expandedCallback)).ToObservableCollection();
                IsLoaded = true;
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Collapses first, then swaps the placeholder back in, so the next expansion loads the
        /// children afresh.
        /// </summary>
        internal void Invalidate()
        {
            IsExpanded = false;
            Children = new FolderWrapper[] { null }.ToObservableCollection();
            IsLoaded = false;
        }

        private FolderWrapper _parent;
        public const string ParentPropertyName = "Parent";

        private bool _isLoaded;
        public const string IsLoadedPropertyName = "IsLoaded";

        private Action<FolderWrapper> _expandedCallback;
    }
}
