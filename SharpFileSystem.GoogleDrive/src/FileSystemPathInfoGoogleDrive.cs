/*
 * Wraps one Drive File record together with its full account URI and the root URI it is measured
 * from, and answers the file system's questions about existence, size, time and relative path. An
 * entry counts as existing only when its File carries a non-blank Id, so templates built locally,
 * before an upload or for missing paths, report as absent.
 */
namespace SharpFileSystem.GoogleDrive
{
    using global::Google.Apis.Drive.v3.Data;
    using SharpFileSystem;
    using System;
    using System.Collections.Generic;

    public class FileSystemPathInfoGoogleDrive : IFileSystemPathInfo
    {
        #region Consts
        public const string FileMimeType = "application/octet-stream";
        public const string FolderMimeType = "application/vnd.google-apps.folder";
        public const string DefaultKind = "drive#file";
        #endregion

        #region IFileSystemPathInfo

        public File File { get; private set; }

        public Uri Uri { get; private set; }
        private Uri RootUri { get; set; }
        public FileSystemPathInfoGoogleDrive( Uri rootUri,  Uri uri, File file)
        {
            File = file;
            RootUri = rootUri;
            Uri = uri;
        }


        bool IFileSystemPathInfo.Exists
        {
            get { return !string.IsNullOrWhiteSpace(File.Id); }
        }

        public IFileSystemPath FileSystemPath
        {
            get
            {
                if (RootUri.IsBaseOf(Uri))
                {
                    // Example: with a root ending "/enc" and a Uri ending "/enc/a", the remainder
                    // is "/a"; trailing separators are trimmed and one is added back for folders,
                    // so Parse yields a directory path.
                    string s = Uri.ToString().Substring(RootUri.ToString().Length).TrimEnd(SharpFileSystem.FileSystemPath.DirectorySeparator);
                    if (IsDirectory()) s = s + SharpFileSystem.FileSystemPath.DirectorySeparator;
                    return SharpFileSystem.FileSystemPath.Parse(s);
                }
                // Reached when Uri doesn't lie under RootUri.
                throw new ApplicationException("Error #239870239457");
            }
        }

        public DateTime? LastWriteTimeUtc
        {
            // This and Length are null on templates built locally, since only Drive responses fill
            // them.
            get { return File.ModifiedTime; }
        }

        public long? Length
        {
            get { return File.Size; }
        }

        Dictionary<string, object> properties = new Dictionary<string, object>();
        public IDictionary<string, object> Properties
        {
            get { return properties; }
        }

        public bool IsDirectory()
        {
            return File.IsDirectory();
        }

        public bool Exists
        {
            get
            {
                // Forwards to the explicit interface member so both views agree.
                return ((IFileSystemPathInfo)this).Exists;
            }
        }
        #endregion
    }
}
