/*
 * Wraps a plain, unencrypted file reached through a SharpFileSystem IFileSystem. It mirrors
 * SharpFileSystemEncryptedFile except that no underlying path is kept. One GetInfo call in the
 * constructor supplies size and local modification time, and CopyTo streams the content into a
 * local file.
 */
using EncFSBrowser.Core.Extensions;
using SharpFileSystem;
using System;
using System.IO;

namespace EncFSBrowser.DataObjects
{
    class SharpFileSystemFile : File
    {
        private DateTime? _lastModified;
        private long? _size;
        private IFileSystemPath _path;
        private IFileSystem _fileSystem;
        
        /// <summary>
        /// Unencrypted files have no separate stored name, so this is always null.
        /// </summary>
        public override string UnderlyingPath
        {
            get { return null; }
        }

        public override DateTime? LastModified
        {
            get { return _lastModified; }
        }

        private void SetLastModified(DateTime? value)
        {
            if (_lastModified != value)
            {
                _lastModified = value;
                OnPropertyChanged(LastModifiedPropertyName);
            }
        }

        public override long? Size
        {
            get { return _size; }
        }

        private void SetSize(long? value)
        {
            if (_size != value)
            {
                _size = value;
                OnPropertyChanged(SizePropertyName);
            }
        }

        public SharpFileSystemFile(IFileSystem fileSystem, IFileSystemPath path, string nameToShow, bool? exists)
        {
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (path == null) throw new ArgumentNullException("path");
            // Folders are handled by SharpFileSystemFolder, so passing a directory path fails
            // here.
            if (path.IsDirectory) throw new ArgumentException("fileInfo has to be a file");

            Name = nameToShow;

            _fileSystem = fileSystem;
            _path = path;

            try
            {
                // exists is forwarded to GetInfo unchanged; listings pass true.
                var info = _fileSystem.GetInfo(path, exists);
                SetSize(info.Length);
                SetLastModified(info.LastWriteTimeUtc == null ? (DateTime?)null : info.LastWriteTimeUtc.Value.ToLocalTime());
            }
            catch (Exception)
            {
                // If GetInfo or reading its values fails, size and date stay null and the object
                // is still created.
                SetSize(null);
                SetLastModified(null);
            }
        }

        public override void CopyTo(string targetPath, bool overwrite)
        {
            using (var stream = _fileSystem.OpenFileRead(_path))
            using (var targetStream = new FileStream(targetPath, overwrite ? FileMode.Create : FileMode.CreateNew))
            {
                targetStream.WriteStream(stream);
            }
        }
    }
}
