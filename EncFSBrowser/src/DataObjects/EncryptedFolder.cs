/*
 * Represents a directory inside an unlocked EncFS volume. It lists its children as EncryptedFile
 * and EncryptedFolder objects sorted by path text, and it copies local files into itself through
 * the volume. Such folders are never encryption roots and never locked, so Lock and Unlock always
 * throw. The volume they come from is opened and disposed by the disk folder at the encryption
 * root.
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
    internal class EncryptedFolder : Folder
    {
        private EncFSFile _fileInfo;

        public const string FileInfoPropertyName = "FileInfo";

        public override string UnderlyingPath
        {
            get { return FileInfo?.EncryptedName; }
        }

        public EncFSFile FileInfo
        {
            get { return _fileInfo; }
            private set
            {
                if (_fileInfo != value)
                {
                    _fileInfo = value;
                    OnPropertyChanged(FileInfoPropertyName);
                }
            }
        }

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

        public EncryptedFolder(EncFSFile fileInfo)
        {
            if (fileInfo == null)
            {
                throw new ArgumentNullException(nameof(fileInfo));
            }

            if (!fileInfo.IsDirectory)
            {
                throw new ArgumentException("fileInfo has to be a directory");
            }

            Name = fileInfo.Name;
            FileInfo = fileInfo;
        }

        public override void Lock()
        {
            throw new InvalidOperationException("folder can not be locked");
        }

        public override void Unlock(string password)
        {
            throw new InvalidOperationException("folder is not locked");
        }

        /// <summary>
        /// Both listing methods enumerate the directory once and split the entries by IsDirectory,
        /// so each child appears in exactly one of the two lists. Ordering uses the default,
        /// culture-sensitive string comparer on the full path text.
        /// </summary>
        public override List<File> ListFiles()
        {
            return FileInfo
                .ListFiles()
                .Where(f => !f.IsDirectory)
                .OrderBy(d => d.Path.ToString())
                .Select<EncFSFile, EncryptedFile>(f => new EncryptedFile(f))
                .Cast<File>()
                .ToList();
        }

        public override List<Folder> ListFolders()
        {
            return FileInfo
                .ListFiles()
                .Where(f => f.IsDirectory)
                .OrderBy(d => d.Path.ToString())
                .Select<EncFSFile, EncryptedFolder>(f => new EncryptedFolder(f))
                .Cast<Folder>()
                .ToList();
        }

        public override File CopyFrom(string sourcePath, string targetName, bool overwrite)
        {
            // The target path is this folder's path with the new name appended. Without overwrite,
            // an existing entry at that path stops the copy before anything is opened or created.
            EncFSPath encPath = _fileInfo.Path.Append(targetName);
            if (!overwrite && _fileInfo.Volume.PathExists(encPath))
            {
                throw new IOException("File already exists");
            }

            // The source is opened for reading before the entry is made, so a source that can't be
            // opened leaves no entry behind.
            using (FileStream reader = new FileStream(sourcePath, FileMode.Open, FileAccess.Read))
            {
                EncFSFile newEncFile = _fileInfo.Volume.CreateFile(encPath);
                // The output stream is given the local file's length up front, before any bytes
                // are written.
                using (EncFSOutputStream stream = newEncFile.OpenOutputStream(reader.Length))
                {
                    stream.WriteStream(reader);
                }

                // The returned object wraps the entry just created, so callers can show it without
                // listing the folder again.
                return new EncryptedFile(newEncFile);
            }
        }
    }
}
