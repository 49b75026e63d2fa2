/*
 * Represents one file inside an unlocked EncFS volume. Its name, encrypted on-disk name,
 * modification time and length come from the wrapped EncFSFile. Copying out opens the file's input
 * stream from the volume and writes its contents to a new or truncated file on the local disk.
 */
using System;
using System.IO;
using EncFS;
using EncFSBrowser.Core.Extensions;

namespace EncFSBrowser.DataObjects
{
    internal class EncryptedFile : File
    {
        private EncFSFile _fileInfo;

        public const string FileInfoPropertyName = "FileInfo";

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

        public override string UnderlyingPath
        {
            get { return FileInfo?.EncryptedName; }
        }

        public override DateTime? LastModified
        {
            // The volume reports UTC, which is shown in local time. The result is nullable only to
            // match the base contract, because the constructor ensures FileInfo is set.
            get { return FileInfo?.LastModifiedUtc.ToLocalTime(); }
        }

        public override long? Size
        {
            get { return FileInfo?.Length; }
        }

        public EncryptedFile(EncFSFile fileInfo)
        {
            if (fileInfo == null)
            {
                throw new ArgumentNullException(nameof(fileInfo));
            }

            // Directories are rejected here, so every EncryptedFile is backed by a file entry;
            // EncryptedFolder takes the directories.
            if (fileInfo.IsDirectory)
            {
                throw new ArgumentException("fileInfo has to be a file");
            }

            Name = fileInfo.Name;
            FileInfo = fileInfo;
        }

        public override void CopyTo(string targetPath, bool overwrite)
        {
            using (EncFSInputStream stream = FileInfo.OpenInputStream())
            {
                // With overwrite true, FileMode.Create truncates an existing target. With false,
                // CreateNew throws IOException if the target exists, before any data is copied.
                using (FileStream writer = new FileStream(targetPath, overwrite ? FileMode.Create : FileMode.CreateNew))
                {
                    writer.WriteStream(stream);
                }
            }
        }
    }
}
