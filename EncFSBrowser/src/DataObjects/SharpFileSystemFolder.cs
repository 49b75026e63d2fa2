/*
 * Represents a folder in an ordinary SharpFileSystem that may also be the root of an EncFS volume.
 * At construction it becomes an encryption root if an external local path was given or if
 * EncFSFileSystem.IsEncFSFileSystem accepts the file system. A root starts locked: Unlock opens an
 * EncFSFileSystem over the same file system, and Lock disposes it. While a root is unlocked,
 * listing and copying go through that volume and yield encrypted wrappers. For non-root folders,
 * they go through the plain file system and yield plain wrappers.
 */
using EncFS.SharpFileSystem;
using EncFSBrowser.Core.Extensions;
using SharpFileSystem;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EncFSBrowser.DataObjects
{
    class SharpFileSystemFolder : Folder
    {
        /// <summary>
        /// When set, this makes the folder an encryption root, and Unlock passes a read stream of
        /// the file at this local path to EncFSFileSystem.
        /// </summary>
        private readonly string _externalEncFSLocalPath;

        private bool _isEncryptionRoot;

        /// <summary>
        /// Holds the open volume while unlocked and null while locked. Only Unlock sets it, and
        /// only Lock or a failed Unlock clears it.
        /// </summary>
        private IFileSystem _encFSVolume;

        private IFileSystem _fileSystem;

        private IFileSystemPath _path;
        
        public override string UnderlyingPath
        {
            get { return null; }
        }

        public override bool IsEncryptionRoot
        {
            get { return _isEncryptionRoot; }
        }

        private void SetIsEncryptionRoot(bool value)
        {
            if (_isEncryptionRoot != value)
            {
                _isEncryptionRoot = value;
                // IsLocked depends on IsEncryptionRoot, so both changes are announced together.
                OnPropertyChanged(IsEncryptionRootPropertyName, IsLockedPropertyName);
            }
        }

        public override bool IsLocked
        {
            // A folder that is not a root is never locked, even though no volume is open.
            get { return IsEncryptionRoot && _encFSVolume == null; }
        }

        public override bool IsEncrypted
        {
            get { return false; }
        }
        
        public SharpFileSystemFolder(IFileSystem fileSystem, IFileSystemPath path, 
            string nameToShow, string externalEncFSLocalPath)
        {
            if (fileSystem == null) throw new ArgumentNullException("fileSystem");
            if (path == null) throw new ArgumentNullException("path");
            
            _encFSVolume = null;

            _fileSystem = fileSystem;
            _path = path;
            _externalEncFSLocalPath = externalEncFSLocalPath;

            Name = nameToShow;

            // Runs last because it reads _fileSystem and _externalEncFSLocalPath, which must
            // already be assigned.
            ReadFolderType();
        }

        public override void Lock()
        {
            // Locking needs a root with an open volume; a plain folder or an already locked root
            // throws.
            if (!IsEncryptionRoot || _encFSVolume == null)
            {
                throw new InvalidOperationException("folder can not be locked");
            }

            // The volume is disposed before the reference is cleared, and afterwards IsLocked is
            // true again.
            _encFSVolume.Dispose();
            _encFSVolume = null;

            OnPropertyChanged(IsLockedPropertyName);
        }

        public override void Unlock(string password)
        {
            // IsLocked is false both for an already unlocked root and for a non-root folder, so
            // either case throws.
            if (!IsLocked)
            {
                throw new InvalidOperationException("folder is not locked");
            }

            try
            {
                if (!_externalEncFSLocalPath.IsNullOrEmpty())
                {
                    _encFSVolume = new EncFSFileSystem(_fileSystem, password, System.IO.File.OpenRead(_externalEncFSLocalPath));
                }
                else
                {
                    _encFSVolume = new EncFSFileSystem(_fileSystem, password);
                }

                OnPropertyChanged(IsLockedPropertyName);
            }
            catch (Exception)
            {
                // On any failure the folder stays locked, listeners are told so, and the original
                // exception is rethrown to the caller.
                _encFSVolume = null;

                OnPropertyChanged(IsLockedPropertyName);

                throw;
            }
        }


        public override List<File> ListFiles()
        {
            // Roots list through the open volume; a locked root throws instead of showing the raw
            // stored entries.
            if (IsEncryptionRoot)
            {
                if (IsLocked)
                {
                    throw new InvalidOperationException("folder is locked");
                }

                return _encFSVolume
                    .GetEntities(_path)
                    .Where(d => !d.IsDirectory)
                    .OrderBy(d => d.Path)
                    .Select(d => new SharpFileSystemEncryptedFile(_encFSVolume, d, d.EntityName, true))
                    .Cast<File>()
                    .ToList();
            }


            // Non-root folders list plain files; children get exists true because they came from
            // the listing.
            return _fileSystem
                .GetEntities(_path)
                .Where(d => !d.IsDirectory)
                .OrderBy(d => d.Path)
                .Select(d => new SharpFileSystemFile(_fileSystem, d, d.EntityName, true))
                .Cast<File>()
                .ToList();
        }

        public override List<Folder> ListFolders()
        {
            if (IsEncryptionRoot)
            {
                if (IsLocked)
                {
                    throw new InvalidOperationException("folder is locked");
                }

                return _encFSVolume
                    .GetEntities(_path)
                    .Where(d => d.IsDirectory)
                    .OrderBy(d => d.Path)
                    .Select(d => new SharpFileSystemEncryptedFolder(_encFSVolume, d, d.EntityName, true))
                    .Cast<Folder>()
                    .ToList();
            }

            return _fileSystem
                .GetEntities(_path)
                .Where(d => d.IsDirectory)
                .OrderBy(d => d.Path)
                .Select(d => new SharpFileSystemFolder(_fileSystem, d, d.EntityName, null))
                .Cast<Folder>()
                .ToList();
        }
        
        public override File CopyFrom(string sourcePath, string targetName, bool overwrite)
        {
            // The destination is the open volume for an unlocked root and the plain file system
            // otherwise; a locked root throws.
            IFileSystem fileSystem;

            if (IsEncryptionRoot)
            {
                if (IsLocked)
                {
                    throw new InvalidOperationException("folder is locked");
                }

                fileSystem = _encFSVolume;
            }
            else
            {
                fileSystem = _fileSystem;
            }

            var targetPath = _path.AppendFile(targetName);

            // Without overwrite, an existing target is reported as IOException before anything is
            // written.
            if (!overwrite && fileSystem.Exists(targetPath))
            {
                throw new IOException("File already exists");
            }

            using (var targetStream = fileSystem.CreateFile(targetPath))
            using (var sourceStream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
            {
                targetStream.WriteStream(sourceStream);
            }

            // The wrapper type matches the file system written to, so a copy into a root shows up
            // as an encrypted file.
            if (IsEncryptionRoot)
            {
                return new SharpFileSystemEncryptedFile(fileSystem, targetPath, targetPath.EntityName, true);
            }
            else
            {
                return new SharpFileSystemFile(fileSystem, targetPath, targetPath.EntityName, true);
            }
        }

        private void ReadFolderType()
        {
            SetIsEncryptionRoot(!_externalEncFSLocalPath.IsNullOrEmpty() || EncFSFileSystem.IsEncFSFileSystem(_fileSystem));
        }
    }
}
