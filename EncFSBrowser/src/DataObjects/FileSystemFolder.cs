/*
 * Represents a real directory or drive root on the local disk. On construction it checks whether
 * the directory is the root of an EncFS volume; such a root starts locked. Unlock opens the volume
 * with a password, and Lock disposes it. While a root is unlocked, listing and copying go through
 * the volume's root directory and produce encrypted files and folders, and a locked root refuses
 * both. Ordinary directories are listed and copied on the disk directly. The open volume is kept
 * in a field that every call shares until Lock, and whether that field is null decides IsLocked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EncFS;
using EncFSBrowser.Core.Extensions;
using Exception = System.Exception;

namespace EncFSBrowser.DataObjects
{
    internal class FileSystemFolder : Folder
    {
        private DirectoryInfo _directory;

        public const string DirectoryPropertyName = "Directory";

        /// <summary>
        /// Set once during construction and not checked again if the directory later becomes, or
        /// stops being, a volume.
        /// </summary>
        private bool _isEncryptionRoot;

        /// <summary>
        /// Null for ordinary directories and for locked roots. Only a successful Unlock sets it,
        /// and Lock clears it.
        /// </summary>
        private EncFSVolume _encFSVolume;

        public override string UnderlyingPath
        {
            // Disk folders report no separate underlying path.
            get { return null; }
        }

        public DirectoryInfo Directory
        {
            get { return _directory; }
            private set
            {
                if (_directory != value)
                {
                    _directory = value;
                    OnPropertyChanged(DirectoryPropertyName);
                }
            }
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
                // Both names are raised because IsLocked is derived from this flag.
                OnPropertyChanged(IsEncryptionRootPropertyName, IsLockedPropertyName);
            }
        }

        public override bool IsLocked
        {
            // A root with no open volume is locked; an ordinary directory never is, because the
            // first test already fails.
            get { return IsEncryptionRoot && _encFSVolume == null; }
        }

        public override bool IsEncrypted
        {
            get { return false; }
        }

        public FileSystemFolder(DriveInfo drive)
        {
            if (drive == null)
            {
                throw new ArgumentNullException(nameof(drive));
            }

            // Every folder starts with no open volume, so an encryption root begins locked.
            _encFSVolume = null;
            Name = drive.Name;
            Directory = drive.RootDirectory;
            ReadFolderType();
        }

        public FileSystemFolder(DirectoryInfo directory)
        {
            if (directory == null)
            {
                throw new ArgumentNullException(nameof(directory));
            }

            _encFSVolume = null;
            Name = directory.Name;
            Directory = directory;
            ReadFolderType();
        }

        public override void Lock()
        {
            // Locking needs an open volume, so locking an already locked root or an ordinary
            // directory throws.
            if (!IsEncryptionRoot || _encFSVolume == null)
            {
                throw new InvalidOperationException("folder can not be locked");
            }

            // The volume is disposed before the field is cleared; IsLocked then reads true, and
            // listeners are told.
            _encFSVolume.Dispose();
            _encFSVolume = null;
            OnPropertyChanged(IsLockedPropertyName);
        }

        public override void Unlock(string password)
        {
            // IsLocked is false for ordinary directories, so Unlock throws for them here as well.
            if (!IsLocked)
            {
                throw new InvalidOperationException("folder is not locked");
            }

            try
            {
                // The builder opens the volume rooted at this directory with the password. If it
                // throws for any reason, the field stays null and IsLocked is re-announced before
                // the exception is rethrown, so the folder remains locked.
                _encFSVolume = new EncFSVolumeBuilder().WithRootPath(Directory.FullName).WithPassword(password).BuildVolume();
                OnPropertyChanged(IsLockedPropertyName);
            }
            catch (Exception)
            {
                _encFSVolume = null;
                OnPropertyChanged(IsLockedPropertyName);
                throw;
            }
        }

        public override List<File> ListFiles()
        {
            // Inside a root, listing reads the volume's root directory rather than the disk
            // entries, so a locked root must throw instead.
            if (IsEncryptionRoot)
            {
                if (IsLocked)
                {
                    throw new InvalidOperationException("folder is locked");
                }

                return _encFSVolume.RootDir
                    .ListFiles()
                    .Where(f => !f.IsDirectory)
                    .OrderBy(d => d.Path.ToString())
                    .Select<EncFSFile, EncryptedFile>(f => new EncryptedFile(f))
                    .Cast<File>()
                    .ToList();
            }

            // Disk entries are sorted by full path with the default string comparer, which among
            // siblings comes down to sorting by name.
            return Directory
                .EnumerateFiles()
                .OrderBy(d => d.FullName)
                .Select<FileInfo, FileSystemFile>(f => new FileSystemFile(f))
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

                return _encFSVolume.RootDir
                    .ListFiles()
                    .Where(f => f.IsDirectory)
                    .OrderBy(d => d.Path.ToString())
                    .Select<EncFSFile, EncryptedFolder>(f => new EncryptedFolder(f))
                    .Cast<Folder>()
                    .ToList();
            }

            // Building each child runs its own volume check, so listing a directory probes every
            // subfolder once.
            return Directory
                .EnumerateDirectories()
                .OrderBy(d => d.FullName)
                .Select<DirectoryInfo, FileSystemFolder>(d => new FileSystemFolder(d))
                .Cast<Folder>()
                .ToList();
        }

        public override File CopyFrom(string sourcePath, string targetName, bool overwrite)
        {
            if (IsEncryptionRoot)
            {
                if (IsLocked)
                {
                    throw new InvalidOperationException("folder is locked");
                }

                // Files copied into an unlocked root go into the volume's root directory. The
                // existence check comes first and the source is opened before the entry is
                // created, as in EncryptedFolder.CopyFrom.
                EncFSPath encPath = _encFSVolume.RootDir.Path.Append(targetName);
                if (!overwrite && _encFSVolume.PathExists(encPath))
                {
                    throw new IOException("File already exists");
                }

                using (FileStream reader = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
                {
                    EncFSFile newEncFile = _encFSVolume.CreateFile(encPath);
                    using (EncFSOutputStream stream = newEncFile.OpenOutputStream(reader.Length))
                    {
                        stream.WriteStream(reader);
                    }

                    return new EncryptedFile(newEncFile);
                }
            }

            // For an ordinary directory, the target is the name combined with the directory path.
            // File.Copy throws IOException if that file exists and overwrite is false.
            FileInfo newFile = new FileInfo(System.IO.Path.Combine(Directory.FullName, targetName));
            System.IO.File.Copy(sourcePath, newFile.FullName, overwrite);
            return new FileSystemFile(newFile);
        }

        private void ReadFolderType()
        {
            try
            {
                // Any exception from the check counts as not being a volume, so construction
                // doesn't fail because of it.
                SetIsEncryptionRoot(EncFSVolume.IsEncFSVolume(Directory));
            }
            catch (Exception)
            {
                SetIsEncryptionRoot(false);
            }
        }
    }
}
