/*
 * Abstract base for files shown in the browser. It holds a name that raises change notifications
 * and requires subclasses to supply the modification time, underlying path and size, any of which
 * may be null, plus a copy-out operation. The property-name constants let listeners refer to
 * notified properties without string literals.
 */
using System;
using EncFSBrowser.Core.Notifiers;

namespace EncFSBrowser.DataObjects
{
    internal abstract class File : PropertyChangedNotifier
    {
        private string _name;

        public const string NamePropertyName = "Name";

        public const string LastModifiedPropertyName = "LastModified";

        public const string UnderlyingPathPropertyName = "UnderlyingPath";

        public const string SizePropertyName = "Size";

        public abstract DateTime? LastModified { get; }

        public abstract string UnderlyingPath { get; }

        public abstract long? Size { get; }

        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(NamePropertyName);
                }
            }
        }

        public File()
        {
        }

        public void CopyTo(string targetPath)
        {
            // Passes overwrite as false, so an existing target is never replaced by this overload.
            CopyTo(targetPath, false);
        }

        public abstract void CopyTo(string targetPath, bool overwrite);
    }
}
