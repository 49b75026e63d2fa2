/*
 * Abstract base for folders in the browser tree, shared by disk folders and folders inside EncFS
 * volumes. Besides a name that raises change notifications, it declares the lock-state flags, lock
 * and unlock, the listing of child files and folders, and copying a local file in under a new
 * name, which returns the created file.
 */
using System.Collections.Generic;
using EncFSBrowser.Core.Notifiers;

namespace EncFSBrowser.DataObjects
{
    internal abstract class Folder : PropertyChangedNotifier
    {
        public const string UnderlyingPathPropertyName = "UnderlyingPath";

        private string _name;

        public const string NamePropertyName = "Name";

        public const string IsEncryptionRootPropertyName = "IsEncryptionRoot";

        public const string IsLockedPropertyName = "IsLocked";

        public const string IsEncryptedPropertyName = "IsEncrypted";

        public abstract string UnderlyingPath { get; }

        public abstract bool IsEncryptionRoot { get; }

        public abstract bool IsLocked { get; }

        public abstract bool IsEncrypted { get; }

        public string Name
        {
            get { return _name; }
            // Only subclasses can set the name; both subclasses shown set it once in their
            // constructors.
            protected set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(NamePropertyName);
                }
            }
        }

        public Folder()
        {
        }

        /// <summary>
        /// Passes overwrite as false, so this overload never replaces an existing target.
        /// </summary>
        public File CopyFrom(string sourcePath, string targetName)
        {
            return CopyFrom(sourcePath, targetName, false);
        }

        public abstract void Lock();

        public abstract void Unlock(string password);

        public abstract List<File> ListFiles();

        public abstract List<Folder> ListFolders();

        public abstract File CopyFrom(string sourcePath, string targetName, bool overwrite);
    }
}
