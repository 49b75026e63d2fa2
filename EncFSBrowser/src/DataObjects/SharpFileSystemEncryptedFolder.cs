/*
 * Represents a directory inside an unlocked EncFS volume. It is never an encryption root and never
 * locked, so Lock and Unlock always throw. ListFiles and ListFolders enumerate the volume's
 * entities at this path, sort them by path and wrap each one as an encrypted file or folder that
 * shares the same IFileSystem. CopyFrom writes a local file into the volume and returns a wrapper
 * for the new entry.
 */
using EncFS;
using EncFS.SharpFileSystem;
using EncFSBrowser.Core.Extensions;
using SharpFileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EncFSBrowser.DataObjects
{
    class SharpFileSystemEncryptedFolder : Folder
    {
        private string _underlyingPath;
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

        /// <summary>
        /// Nested folders share the volume opened by their root, so they report neither being a
        /// root nor being locked.
        /// </summary>
        public override bool IsEncryptionRoot
        {
            get { return false; }
        }

        public override bool IsLocked
        {
            get { return false; }
        }

        public override bool IsEncrypted
        {
            get { return true; }
        }
        
        public SharpFileSystemEncryptedFolder(IFileSystem fileSystem, IFileSystemPath path, string nameToShow, bool? exists)
        {
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (path == null) throw new ArgumentNullException("path");
            if (!path.IsDirectory) throw new ArgumentException("path has to be a directory");
            
            Name = nameToShow;

            _fileSystem = fileSystem;
            _path = path;

            try
            {
                // Only the underlying path is read here; any exception from GetInfo leaves it
                // null.
                var underlyingPath = _fileSystem.GetInfo(path, exists).UnderlyingPath0;
                SetUnderlyingPath(underlyingPath == null ? null : underlyingPath.EntityName);
            }
            catch (Exception)
            {
                SetUnderlyingPath(null);
            }
        }


        public override void Lock()
        {
            throw new InvalidOperationException("folder can not be locked");
        }

        public override void Unlock(string password)
        {
            throw new InvalidOperationException("folder is not locked");
        }


        public override List<File> ListFiles()
        {
            // Each call queries GetEntities again, so the file list and the folder list are two
            // separate snapshots of the directory.
            return _fileSystem
                .GetEntities(_path)
                .Where(d => !d.IsDirectory)
                .OrderBy(d => d.Path)
                .Select(d => new SharpFileSystemEncryptedFile(_fileSystem, d, d.EntityName, true))
                .Cast<File>()
                .ToList();
        }

        public override List<Folder> ListFolders()
        {
            return _fileSystem
                .GetEntities(_path)
                .Where(d => d.IsDirectory)
                .OrderBy(d => d.Path)
                .Select(d => new SharpFileSystemEncryptedFolder(_fileSystem, d, d.EntityName, true))
                .Cast<Folder>()
                .ToList();
        }

        public override File CopyFrom(string sourcePath, string targetName, bool overwrite)
        {
            // Appending targetName as a file entry of this folder's path gives the destination
            // inside the volume.
            var targetPath = _path.AppendFile(targetName);

            // Without overwrite, an existing entry is reported as IOException before anything is
            // created.
            if (!overwrite && _fileSystem.Exists(targetPath))
            {
                throw new IOException("File already exists");
            }

            // The target is created before the source is opened, so a missing source file throws
            // only after CreateFile has run.
            using (var targetStream = _fileSystem.CreateFile(targetPath))
            using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
            {
                targetStream.WriteStream(sourceStream);
            }

            // The returned wrapper reads its info from the volume again, so its size reflects what
            // was just written.
            return new SharpFileSystemEncryptedFile(_fileSystem, targetPath, targetPath.EntityName, true);
        }
    }
}
