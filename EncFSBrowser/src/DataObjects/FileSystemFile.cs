/*
 * Wraps a local System.IO.FileInfo as a browser File. Size and local-time modification date are
 * read once at construction, and property-change notifications are raised only when a value
 * actually differs.
 */
using System;

namespace EncFSBrowser.DataObjects
{
    class FileSystemFile : File
    {
        public const string FilePropertyName = "File";

        private System.IO.FileInfo _file;


        /// <summary>
        /// Plain local files have no separate underlying path, so this is always null.
        /// </summary>
        public override string UnderlyingPath
        {
            get { return null; }
        }

        public System.IO.FileInfo File
        {
            get { return _file; }
            set
            {
                // Assigning the same FileInfo again raises no notification.
                if (_file != value)
                {
                    _file = value;
                    OnPropertyChanged(FilePropertyName);
                }
            }
        }

        private DateTime? _lastModified;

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

        private long? _size;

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
        
        public FileSystemFile(System.IO.FileInfo file)
        {
            if (file == null) throw new ArgumentNullException("file");

            Name = file.Name;
            File = file;
            
            // Length throws for a missing or inaccessible file. In that case both size and date
            // are left null, and construction still succeeds.
            try
            {
                SetSize(File.Length);
                // The UTC write time is converted to local time for display.
                SetLastModified(File.LastWriteTimeUtc.ToLocalTime());
            }
            catch (Exception)
            {
                SetSize(null);
                SetLastModified(null);
            }
        }

        public override void CopyTo(string targetPath, bool overwrite)
        {
            // Copies by full path; with overwrite false, an existing target makes File.Copy throw.
            System.IO.File.Copy(File.FullName, targetPath, overwrite);
        }
    }
}
