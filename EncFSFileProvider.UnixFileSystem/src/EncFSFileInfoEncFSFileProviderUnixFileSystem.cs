/*
 * Adapts an EncFS file description to the IEncFSFileInfo interface by forwarding each read-only
 * property to the wrapped EncFSFileInfo. It also carries the matching IUnixFileSystemEntry, so
 * later operations can reach the underlying entry without looking it up again.
 */
using System;
using EncFS;
using FubarDev.FtpServer.FileSystem;

namespace EncFSFileProvider.UnixFileSystem {

    /// <summary>
    /// Wrapper class around <see cref="EncFSFileInfo"/> 
    /// </summary>
    public class EncFSFileInfoEncFSFileProviderUnixFileSystem : IEncFSFileInfo {

        public EncFSFileInfoEncFSFileProviderUnixFileSystem() {
        }

        /// <summary>
        /// Must be set before any property is read, because every getter dereferences it; the
        /// parameterless constructor leaves both properties null.
        /// </summary>
        public EncFSFileInfo EncFSFileInfo { get; set; }
        public IUnixFileSystemEntry UnixFileSystemEntry { get; set; }

        public bool IsDirectory {
            get {
                return EncFSFileInfo.IsDirectory;
            }
        }

        public DateTime LastModifiedUtc {
            get {
                return EncFSFileInfo.LastModifiedUtc;
            }
        }

        public string Name {
            get {
                return EncFSFileInfo.Name;
            }
        }

        public EncFSPath ParentPath {
            get {
                return EncFSFileInfo.ParentPath;
            }
        }

        public EncFSPath Path {
            get {
                return EncFSFileInfo.Path;
            }
        }

        public long Size {
            get {
                return EncFSFileInfo.Size;
            }
        }
    }
}
