/*
 * Adapts an EncFS volume to the FTP server's Unix file system interface. Each operation casts the
 * entries it receives back to the two entry classes built here, takes the EncFSPath from their
 * Info, and calls the volume, so entries from another file system would fail the cast. All work is
 * done synchronously and returned as already completed tasks, with no background transfer. The
 * root entry is fixed at construction, either from the given path or from the volume's root
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;

namespace EncFS.UnixFileSystem {
    public class EncFSVolumeToIUnixFileSystem : IUnixFileSystem {
        /// <summary>
        /// Shared by every entry created here; each entry's constructor resolves its path through
        /// it.
        /// </summary>
        internal EncFSVolume Volume { get; set; }
        public EncFSVolumeToIUnixFileSystem(EncFSVolume volume, EncFSPath rootPath = null) {
            Volume = volume;
            // Entry names are compared ordinally, ignoring case.
            FileSystemEntryComparer = StringComparer.OrdinalIgnoreCase;
            Root = new EncFSVolumeToIUnixDirectoryEntry(this, rootPath ?? volume.RootDir.Path, true);
            SupportsAppend = false;
            SupportsNonEmptyDirectoryDelete = true;
        }

        public StringComparer FileSystemEntryComparer { get; }
        public IUnixDirectoryEntry Root { get; }
        public bool SupportsAppend { get; }
        public bool SupportsNonEmptyDirectoryDelete { get; }

        /// <summary>
        /// SupportsAppend is false, so the server is told up front that appending is unavailable.
        /// </summary>
        public Task<IBackgroundTransfer> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken) {
            throw new NotSupportedException();
        }

        public Task<IBackgroundTransfer> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken) {
            var directory = (EncFSVolumeToIUnixDirectoryEntry)targetDirectory;
            var path = directory.Info.Path.Append(fileName);
            EncFSFile file;
            // An existing file at the target path is reused and written over instead of being
            // rejected.
            if (!Volume.PathExists(path)) {
                file = Volume.CreateFile(directory.Info.Path, fileName);
            } else {
                file = Volume.GetFile(path);
            }
            // Passes the data length when the source can seek, otherwise 0, and the whole upload
            // is copied before the method returns.
            using (var stream = file.OpenOutputStream(data.CanSeek ? data.Length : 0)) {
                data.CopyTo(stream);
            }
            // No background transfer is returned because the copy has already finished.
            return Task.FromResult<IBackgroundTransfer>(null);
        }

        public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken) {
            try {
                var entry = (EncFSVolumeToIUnixDirectoryEntry)targetDirectory;
                var path = entry.Info.Path.Append(directoryName);
                Volume.CreateDirectory(path);
                // The new directory is read back from the volume so the returned entry is built
                // from its stored path.
                var dir = Volume.GetFile(path);
                return Task.FromResult<IUnixDirectoryEntry>(new EncFSVolumeToIUnixDirectoryEntry(this, dir.Path, false));
            } catch (Exception) {
                throw;
            }
        }

        public Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken) {
            var entries = new List<IUnixFileSystemEntry>();
            var directory = (EncFSVolumeToIUnixDirectoryEntry)directoryEntry;
            // Each listed item becomes a directory or file entry according to IsDirectory, and
            // each entry constructor looks the path up in the volume again.
            foreach (var file in Volume.ListFilesForPath(directory.Info.Path)) {
                if (file.IsDirectory) {
                    entries.Add(new EncFSVolumeToIUnixDirectoryEntry(this, file.Path, false));
                } else {
                    entries.Add(new EncFSVolumeToIUnixFileEntry(this, file.Path));
                }
            }
            return Task.FromResult((IReadOnlyList<IUnixFileSystemEntry>)entries);
        }

        public Task<IUnixFileSystemEntry> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken) {
            var directory = (EncFSVolumeToIUnixDirectoryEntry)directoryEntry;
            var file = Volume.GetFile(directory.Info.Path.Append(name), false);
            // A missing name yields a null entry rather than an exception.
            if (file == null) {
                return Task.FromResult(default(IUnixFileSystemEntry));
            }
            if (file.IsDirectory) {
                return Task.FromResult<IUnixFileSystemEntry>(new EncFSVolumeToIUnixDirectoryEntry(this, file.Path, false));
            }
            return Task.FromResult<IUnixFileSystemEntry>(new EncFSVolumeToIUnixFileEntry(this, file.Path));
        }

        public async Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken) {
            // The source path comes from whichever of the two entry classes the source is; any
            // other type fails the cast.
            var pathToMove = source is EncFSVolumeToIUnixDirectoryEntry directoryEntryToMove ? directoryEntryToMove.Info.Path : ((EncFSVolumeToIUnixFileEntry)source).Info.Path;
            var targetEntry = (EncFSVolumeToIUnixDirectoryEntry)target;
            var newPath = targetEntry.Info.Path.Append(fileName);

            Volume.MovePath(pathToMove, newPath);
            // The moved item is found again by its new name in the target directory, using a fresh
            // token instead of the caller's.
            return await GetEntryByNameAsync(target, fileName, new CancellationToken());
        }

        public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken) {
            var entry = (EncFSVolumeToIUnixFileEntry)fileEntry;
            var stream = Volume.OpenInputStreamForPath(entry.Info.Path);
            // The stream can't seek, so the bytes before a resumed transfer's start are read and dropped.
            var skipped = new byte[4096];
            // For example, a start of 10000 reads 4096, then 4096, then 1808 bytes. If the stream
            // ends first, the loop stops and the stream is returned at its end.
            for (var left = startPosition; left > 0; ) {
                // The cast cannot overflow because the count is never more than the 4096-byte
                // buffer.
                var read = stream.Read(skipped, 0, (int)Math.Min(skipped.Length, left));
                if (read == 0) {
                    break;
                }
                left -= read;
            }
            return Task.FromResult<Stream>(stream);
        }

        public Task<IBackgroundTransfer> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken) {
            // Overwrites the file's content with the whole upload, using the same length rule as
            // CreateAsync.
            using (var stream = ((EncFSVolumeToIUnixFileEntry)fileEntry).Info.OpenOutputStream(data.CanSeek ? data.Length : 0)) {
                data.CopyTo(stream);
            }
            return Task.FromResult<IBackgroundTransfer>(null);
        }

        public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken) {
            // Requested times are ignored and the entry is returned unchanged.
            return Task.FromResult(entry);
        }

        public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken) {
            var directoryEntry = entry as EncFSVolumeToIUnixDirectoryEntry;
            var fileEntry = entry as EncFSVolumeToIUnixFileEntry;
            if (directoryEntry != null) {
                // Directories are deleted with the non-empty flag, which the constructor sets to
                // true, while files always pass false.
                Volume.DeletePath(directoryEntry.Info.Path, SupportsNonEmptyDirectoryDelete);
            } else if (fileEntry != null) {
                Volume.DeletePath(fileEntry.Info.Path, false);
            } else { 
                throw new ApplicationException("Error #98374562398");
            }
            // Returns an already completed task.
            return Task.FromResult<Object>(null);
        }

        /// <summary>
        /// Nothing is released here; the volume is not disposed with this file system.
        /// </summary>
        public void Dispose() {

        }
    }
}
