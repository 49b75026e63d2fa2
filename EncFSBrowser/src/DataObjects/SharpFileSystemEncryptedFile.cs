/*
 * Represents a file inside an unlocked EncFS volume seen through a SharpFileSystem IFileSystem.
 * The constructor makes one GetInfo call to read the size, the local modification time and the
 * entity name of the underlying stored path. CopyTo later streams the file's content out of the
 * same file system into a local file.
 */
using EncFSBrowser.Core.Extensions;
using SharpFileSystem;
using System;
using System.IO;

namespace EncFSBrowser.DataObjects
{
    class SharpFileSystemEncryptedFile : File
    {
        private string _underlyingPath;
        private DateTime? _lastModified;
        private long? _size;
        private IFileSystemPath _path;
        private IFileSystem _fileSystem;

        public override string UnderlyingPath
        {
            get { return _underlyingPath; }
        }

        private void SetUnderlyingPath(string value)
        {
            if (_underlyingPath != value)
            {
                _underlyingPath = value;
                OnPropertyChanged(UnderlyingPathPropertyName);
            }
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

        public SharpFileSystemEncryptedFile(IFileSystem fileSystem, IFileSystemPath path, string nameToShow, bool? exists)
        {
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (path == null) throw new ArgumentNullException("path");
            // Directories are rejected here; SharpFileSystemEncryptedFolder covers those.
            if (path.IsDirectory) throw new ArgumentException("path has to be a file");

            Name = nameToShow;

            _fileSystem = fileSystem;
            _path = path;
            
            try
            {
                // The exists flag is passed through to GetInfo unchanged; the folder listings pass
                // true because the entity came from an enumeration.
                var info = _fileSystem.GetInfo(path, exists);
                SetSize(info.Length);
                // A null UTC write time stays null instead of being converted.
                SetLastModified(info.LastWriteTimeUtc == null ? (DateTime?)null : info.LastWriteTimeUtc.Value.ToLocalTime());
                var underlyingPath = info.UnderlyingPath0;
                // Only the entity name of the underlying path is kept, not the full path.
                SetUnderlyingPath(underlyingPath == null ? null : underlyingPath.EntityName);
            }
            catch (Exception)
            {
                // Any failure while reading info leaves all three values null, so a listing still
                // shows the file by its name.
                SetSize(null);
                SetLastModified(null);
                SetUnderlyingPath(null);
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
