/*
 * Puts a SharpFileSystem IFileSystem behind the FTP server's IUnixFileSystem. Every entry handed
 * out wraps a path, and every operation casts the entry it gets back to that path. Listings and
 * lookups build entries from GetInfo, and a folder or file is chosen by the returned path. Writes
 * copy the whole stream before the task returns, so no background transfer is ever given. Times
 * are only read, and SetMacTimeAsync changes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FubarDev.FtpServer.BackgroundTransfer;
using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.Generic;
using SharpFileSystem;

namespace UnixFileSystem.SharpFileSystemAdapter
{
    /// <summary>
    /// An IUnixFileSystem over a SharpFileSystem IFileSystem. IFileSystem has no move, so a move
    /// copies and then deletes; a replaced file is deleted and written anew.
    /// </summary>
    public class UnixFileSystemForSharpFileSystemAdapter : IUnixFileSystem, IDisposable
    {
        /// <summary>
        /// When true, Dispose also disposes fileSystem; otherwise the caller keeps that job.
        /// </summary>
        private readonly bool ownsFileSystem;
        private readonly IFileSystem fileSystem;

        public UnixFileSystemForSharpFileSystemAdapter(bool ownsFileSystem, IFileSystem fileSystem)
        {
            this.ownsFileSystem = ownsFileSystem;
            this.fileSystem = fileSystem;
            // The root has no known write time.
            Root = new SharpFileSystemDirectoryEntry(this, FileSystemPath.Root, null);
        }

        public bool SupportsAppend => false;
        public bool SupportsNonEmptyDirectoryDelete => true;
        /// <summary>
        /// Names are compared case-sensitively.
        /// </summary>
        public StringComparer FileSystemEntryComparer => StringComparer.Ordinal;
        public IUnixDirectoryEntry Root { get; }

        private IUnixFileSystemEntry CreateEntry(IFileSystemPathInfo info)
        {
            if (info.IsDirectory())
                return new SharpFileSystemDirectoryEntry(this, info.FileSystemPath, info.LastWriteTimeUtc);
            // A file without a known length is shown as 0 bytes.
            return new SharpFileSystemFileEntry(this, info.FileSystemPath, info.Length ?? 0, info.LastWriteTimeUtc);
        }

        private static IFileSystemPath PathOf(IUnixFileSystemEntry entry)
        {
            // Throws InvalidCastException for an entry that was not made by this adapter.
            return ((SharpFileSystemEntry)entry).Path;
        }

        public Task<IReadOnlyList<IUnixFileSystemEntry>> GetEntriesAsync(IUnixDirectoryEntry directoryEntry, CancellationToken cancellationToken)
        {
            // GetInfo runs once per child, so a folder of N entries costs N + 1 calls.
            IReadOnlyList<IUnixFileSystemEntry> entries = fileSystem.GetEntities(PathOf(directoryEntry))
                .Select(path => CreateEntry(fileSystem.GetInfo(path, true)))
                .ToList();
            return Task.FromResult(entries);
        }

        /// <summary>
        /// Null when the folder holds no such name.
        /// </summary>
        public Task<IUnixFileSystemEntry> GetEntryByNameAsync(IUnixDirectoryEntry directoryEntry, string name, CancellationToken cancellationToken)
        {
            IFileSystemPathInfo info;
            try
            {
                // The name is appended as a file path even when it names a folder; CreateEntry
                // decides by the path that GetInfo returns.
                info = fileSystem.GetInfo(PathOf(directoryEntry).AppendFile(name), null);
            }
            catch (FileNotFoundException)
            {
                return Task.FromResult<IUnixFileSystemEntry>(null);
            }
            // Both a FileNotFoundException and an info with Exists false give null.
            return Task.FromResult(info.Exists ? CreateEntry(info) : null);
        }

        public async Task<IUnixFileSystemEntry> MoveAsync(IUnixDirectoryEntry parent, IUnixFileSystemEntry source, IUnixDirectoryEntry target, string fileName, CancellationToken cancellationToken)
        {
            // The source is deleted only after the whole copy has finished, so an exception during
            // the copy leaves the source in place.
            Copy(PathOf(source), PathOf(target), fileName);
            fileSystem.Delete(PathOf(source));
            // Reads the new entry back from the target folder, so the caller sees its real time
            // and size.
            return await GetEntryByNameAsync(target, fileName, cancellationToken);
        }

        private void Copy(IFileSystemPath source, IFileSystemPath targetDirectory, string name)
        {
            if (source.IsDirectory)
            {
                // The folder is created before its children are copied into it, depth first, and
                // each child keeps its name.
                var copy = targetDirectory.AppendDirectory(name);
                fileSystem.CreateDirectory(copy);
                foreach (var child in fileSystem.GetEntities(source))
                    Copy(child, copy, child.EntityName);
            }
            else
            {
                // The input stream is closed once the copy is written.
                using (var input = fileSystem.OpenFileRead(source))
                    Write(targetDirectory.AppendFile(name), input);
            }
        }

        private void Write(IFileSystemPath path, Stream data)
        {
            // The output is disposed before returning, so anything the file system does on close
            // happens within this call.
            using (var output = fileSystem.CreateFile(path))
                data.CopyTo(output);
        }

        public Task UnlinkAsync(IUnixFileSystemEntry entry, CancellationToken cancellationToken)
        {
            fileSystem.Delete(PathOf(entry));
            return Task.CompletedTask;
        }

        public Task<IUnixDirectoryEntry> CreateDirectoryAsync(IUnixDirectoryEntry targetDirectory, string directoryName, CancellationToken cancellationToken)
        {
            var path = PathOf(targetDirectory).AppendDirectory(directoryName);
            fileSystem.CreateDirectory(path);
            // The entry's time is this clock's time and is not read back from the file system.
            return Task.FromResult<IUnixDirectoryEntry>(new SharpFileSystemDirectoryEntry(this, path, DateTime.UtcNow));
        }

        public Task<Stream> OpenReadAsync(IUnixFileEntry fileEntry, long startPosition, CancellationToken cancellationToken)
        {
            return Task.FromResult(fileSystem.OpenFileRead(PathOf(fileEntry)));
        }

        public Task<IBackgroundTransfer> AppendAsync(IUnixFileEntry fileEntry, long? startPosition, Stream data, CancellationToken cancellationToken)
        {
            // SupportsAppend is false, so appending always throws.
            throw new NotSupportedException();
        }

        public Task<IBackgroundTransfer> CreateAsync(IUnixDirectoryEntry targetDirectory, string fileName, Stream data, CancellationToken cancellationToken)
        {
            Write(PathOf(targetDirectory).AppendFile(fileName), data);
            // The data is already written, so no background transfer is given.
            return Task.FromResult<IBackgroundTransfer>(null);
        }

        public Task<IBackgroundTransfer> ReplaceAsync(IUnixFileEntry fileEntry, Stream data, CancellationToken cancellationToken)
        {
            var path = PathOf(fileEntry);
            // The old file is deleted first, so if Write then throws, its old content is already
            // gone.
            fileSystem.Delete(path);
            Write(path, data);
            return Task.FromResult<IBackgroundTransfer>(null);
        }

        public Task<IUnixFileSystemEntry> SetMacTimeAsync(IUnixFileSystemEntry entry, DateTimeOffset? modify, DateTimeOffset? access, DateTimeOffset? create, CancellationToken cancellationToken)
        {
            // No time is changed; the entry comes back as it was passed in.
            return Task.FromResult(entry);
        }

        public void Dispose()
        {
            if (ownsFileSystem)
                fileSystem.Dispose();
        }
    }

    /// <summary>
    /// What a folder and a file entry share: the path, its time, and full permissions.
    /// </summary>
    public abstract class SharpFileSystemEntry : IUnixFileSystemEntry
    {
        protected SharpFileSystemEntry(IUnixFileSystem fileSystem, IFileSystemPath path, DateTime? lastWriteTimeUtc)
        {
            FileSystem = fileSystem;
            Path = path;
            // A known UTC time is given offset zero, and an unknown time stays null.
            LastWriteTime = lastWriteTimeUtc.HasValue ? new DateTimeOffset(lastWriteTimeUtc.Value, TimeSpan.Zero) : (DateTimeOffset?)null;
        }

        public IFileSystemPath Path { get; }
        public IUnixFileSystem FileSystem { get; }
        public virtual string Name => Path.EntityName;
        /// <summary>
        /// Read, write and execute for user, group and others alike.
        /// </summary>
        public IUnixPermissions Permissions { get; } = new GenericUnixPermissions(new GenericAccessMode(true, true, true), new GenericAccessMode(true, true, true), new GenericAccessMode(true, true, true));
        public DateTimeOffset? LastWriteTime { get; }
        /// <summary>
        /// No creation time is kept, so the last write time is reported.
        /// </summary>
        public DateTimeOffset? CreatedTime => LastWriteTime;
        public long NumberOfLinks => 1;
        public string Owner => "owner";
        public string Group => "group";
    }

    public class SharpFileSystemDirectoryEntry : SharpFileSystemEntry, IUnixDirectoryEntry
    {
        public SharpFileSystemDirectoryEntry(IUnixFileSystem fileSystem, IFileSystemPath path, DateTime? lastWriteTimeUtc)
            : base(fileSystem, path, lastWriteTimeUtc)
        {
        }

        /// <summary>
        /// Only the path "/" is the root, and it can be neither deleted nor named.
        /// </summary>
        public bool IsRoot => Path.Path == "/";
        public bool IsDeletable => !IsRoot;
        public override string Name => IsRoot ? string.Empty : Path.EntityName;
    }

    public class SharpFileSystemFileEntry : SharpFileSystemEntry, IUnixFileEntry
    {
        public SharpFileSystemFileEntry(IUnixFileSystem fileSystem, IFileSystemPath path, long size, DateTime? lastWriteTimeUtc)
            : base(fileSystem, path, lastWriteTimeUtc)
        {
            Size = size;
        }

        public long Size { get; }
    }
}
