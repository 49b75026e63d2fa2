/*
 * Exposes an IUnixFileSystem as an EncFS file provider by turning EncFS paths into entry lookups
 * and blocking on each asynchronous call. A path is resolved in one of two ways: by walking its
 * components from the root through the Extender method, or through a per-parent cache of wrapper
 * objects. GetFileInfoForce fills that cache, while Move, Delete and finished uploads clear or
 * refresh entries in it. Writes go to a local temporary file first, and an upload action handed to
 * AfterCloseWriteStream moves the content to the underlying system. Filename encryption is chosen
 * by mapping the volume's configured algorithm to the matching strategy class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using EncFS;
using EncFS.Adapters.Common;
using FubarDev.FtpServer.FileSystem;
using EncFS.Annotations;
using SharpFileSystem;

namespace EncFSFileProvider.UnixFileSystem {
    public class EncFSFileProviderUnixFileSystem : IEncFSFileProvider, IFilenameEncryptionStrategyProvider, IDisposable {
        public class ExceptionEventArgs : EventArgs {
            public readonly Exception Exception;

            public ExceptionEventArgs(Exception ex) {
                Exception = ex;
            }
        }

        public event EventHandler<ExceptionEventArgs> OnException;

        /// <summary>
        /// Raises OnException only when at least one handler is attached; otherwise the exception
        /// is not reported.
        /// </summary>
        public void ProcessException(Exception ex) {
            if (OnException != null) {
                OnException(this, new ExceptionEventArgs(ex));
            }
        }

        readonly IUnixFileSystem underlyingFileSystem;

        /// <summary>
        /// The outer key is the parent path string, or an empty string when the path has no parent.
        /// The inner key is the full path string as produced by ToString, so a path with and
        /// without a trailing slash can map to different entries.
        /// </summary>
        private Dictionary<string, Dictionary<string, EncFSFileInfoEncFSFileProviderUnixFileSystem>> cache = new Dictionary<string, Dictionary<string, EncFSFileInfoEncFSFileProviderUnixFileSystem>>();

        /// <summary>
        /// Returns null on a miss and never touches the underlying file system. Any exception is
        /// first reported through OnException and then rethrown.
        /// </summary>
        private EncFSFileInfoEncFSFileProviderUnixFileSystem FileSystemPathInfoCached(EncFSPath fileSystemPath) {
            try  {
                var parent = fileSystemPath.ParentPath == null ? string.Empty : fileSystemPath.ParentPath.ToString();
                if (cache.ContainsKey(parent)) {
                    Dictionary<string, EncFSFileInfoEncFSFileProviderUnixFileSystem> parentInfo = cache[parent];
                    string withSlash;
                    string withoutSlash;
                    // Both spellings are tried because callers may pass a directory path with or
                    // without a trailing slash. For a path string "x/", it checks "x" first and
                    // then "x/".
                    if (fileSystemPath.ToString().EndsWith("/")) {
                        withSlash = fileSystemPath.ToString();
                        withoutSlash = withSlash.Remove(withSlash.Length - 1, 1);

                    } else {
                        withoutSlash = fileSystemPath.ToString();
                        withSlash = withoutSlash + "/";
                    }
                    if (parentInfo.ContainsKey(withoutSlash)) {
                        return parentInfo[withoutSlash];
                    }
                    if (parentInfo.ContainsKey(withSlash)) {
                        return parentInfo[withSlash];
                    }

                }
                return null;
            } catch(Exception ex) {
                ProcessException(ex);
                throw;
            }
        }
        /// <summary>
        /// Replaces any existing entry stored under the exact path string. Passing null only
        /// removes the entry, but the parent dictionary is still created if it was absent.
        /// </summary>
        private void FileSystemPathInfoAddToCache(EncFSPath fileSystemPath, EncFSFileInfoEncFSFileProviderUnixFileSystem fileSystemPathInfo) {
            var parent = fileSystemPath.ParentPath == null ?  string.Empty : fileSystemPath.ParentPath.ToString();
            if (!cache.ContainsKey(parent)) {
                cache.Add(parent, new Dictionary<string, EncFSFileInfoEncFSFileProviderUnixFileSystem>());
            }
            Dictionary<string, EncFSFileInfoEncFSFileProviderUnixFileSystem> parentInfo = cache[parent];
            if (parentInfo.ContainsKey(fileSystemPath.ToString())) {
                parentInfo.Remove(fileSystemPath.ToString());
            }
            if (fileSystemPathInfo != null) {
                parentInfo.Add(fileSystemPath.ToString(), fileSystemPathInfo);
            }
        }

        /// <summary>
        /// Only the exact ToString spelling of the path is removed; an entry stored under the other
        /// slash variant stays in the cache.
        /// </summary>
        private void FileSystemPathInfoRemoveFromCache(EncFSPath fileSystemPath) {
            FileSystemPathInfoAddToCache(fileSystemPath, null);
        }

        public EncFSFileProviderUnixFileSystem(IUnixFileSystem underlyingFileSystem) {
            this.underlyingFileSystem = underlyingFileSystem;
        }

        public void Init(EncFSVolume volume) {

        }

        /// <summary>
        /// Each of the four known algorithms maps to its decryption strategy, built from the same
        /// volume and path; any other value throws InvalidOperationException.
        /// </summary>
        public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath) {
            var filenameAlgorithm = volume.Config.FilenameAlgorithm;
            switch (filenameAlgorithm.KnownFilenameEncryptionAlgorithm) {
                case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
                    return new NullFilenameDecryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm:
                    return new BlockFilenameDecryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm:
                    return new Block32FilenameDecryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm:
                    return new StreamFilenameDecryptionStrategy(volume, volumePath);
                default:
                    throw new InvalidOperationException("Not implemented: " + filenameAlgorithm);
            }
        }

        /// <summary>
        /// Mirrors GetFilenameDecryptionStrategy case for case, so both directions always use the
        /// same algorithm family.
        /// </summary>
        public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath) {
            var filenameAlgorithm = volume.Config.FilenameAlgorithm;
            switch (filenameAlgorithm.KnownFilenameEncryptionAlgorithm) {
                case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
                    return new NullFilenameEncryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm:
                    return new BlockFilenameEncryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm:
                    return new Block32FilenameEncryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm:
                    return new StreamFilenameEncryptionStrategy(volume, volumePath);
                default:
                    throw new InvalidOperationException("Not implemented:" + filenameAlgorithm);
            }
        }

        /// <summary>
        /// Re-parses the EncFS path string as a SharpFileSystem path under its root and returns the
        /// resulting string. It is used for messages and for local DirectoryInfo objects, not for
        /// underlying lookups.
        /// </summary>
        public string GetFullPath(EncFSPath srcPath) {
            return FileSystemPath.Root.AppendPath(FileSystemPath.Parse(srcPath.ToString())).Path;
        }

        /// <summary>
        /// Walks the path one level at a time without using the cache. A missing entry gives null,
        /// which is not a directory entry, so the result is false.
        /// </summary>
        public bool IsDirectory(EncFSPath srcPath) {
            return underlyingFileSystem.GetEntryByEncFsPath(srcPath) is IUnixDirectoryEntry;
        }

        /// <summary>
        /// A missing entry gives null; an entry that is not a file makes the cast throw.
        /// </summary>
        IUnixFileEntry GetFile(EncFSPath path) {
            return (IUnixFileEntry)underlyingFileSystem.GetEntryByEncFsPath(path);
        }

        [UsedImplicitly]
        DirectoryInfo GetDirectory(EncFSPath path) {
            return new DirectoryInfo(GetFullPath(path));
        }

        public bool Exists(EncFSPath srcPath) {
            return underlyingFileSystem.GetEntryByEncFsPath(srcPath) != null;
        }

        /// <summary>
        /// A cache miss falls through to GetFileInfoForce, which caches what it finds. The result
        /// is null when the path does not exist.
        /// </summary>
        public IEncFSFileInfo GetFileInfo(EncFSPath srcPath) {
            var cached = FileSystemPathInfoCached(srcPath);
            if (cached == null) {
                cached = GetFileInfoForce(srcPath);
            }
            return cached;
        }
        /// <summary>
        /// Builds a fresh root description on each call using the current local time and size 0.
        /// The root is never stored in the cache.
        /// </summary>
        public EncFSFileInfoEncFSFileProviderUnixFileSystem GetRootFileInfo() {
            var encfsPathInfo = new EncFSFileInfo(EncFSPath.Root, true, DateTime.Now, 0);
            return new EncFSFileInfoEncFSFileProviderUnixFileSystem {
                EncFSFileInfo = encfsPathInfo,
                UnixFileSystemEntry = underlyingFileSystem.Root,
            };
        }
        /// <summary>
        /// Resolves the parent recursively before the entry itself. With an empty cache, the path
        /// "a/b/c" first resolves and caches "a", then "a/b", then "a/b/c". A null parent or a
        /// missing entry ends the chain with null, and nothing is cached for it.
        /// </summary>
        public EncFSFileInfoEncFSFileProviderUnixFileSystem GetFileInfoForce(EncFSPath srcPath) {
            if (srcPath.IsRoot) {
                return GetRootFileInfo();
            }
            var parentPathInfoEncFS = FileSystemPathInfoCached(srcPath.ParentPath);
            if (parentPathInfoEncFS == null) {
                parentPathInfoEncFS = GetFileInfoForce(srcPath.ParentPath);
            }
            if (parentPathInfoEncFS == null) {
                return null;
            }
            // This blocks on the async call. The parent is cast to a directory entry, so it fails
            // if the parent path names a file.
            var unixFileSystemEntry = underlyingFileSystem.GetEntryByNameAsync((IUnixDirectoryEntry)parentPathInfoEncFS.UnixFileSystemEntry, srcPath.LastComponent, CancellationToken.None).Result;
            if (unixFileSystemEntry == null) {
                return null;
            }
            // When the entry has no write time, the current local time is used instead. Size is
            // read only for file entries; directories report 0.
            var unixFileInfo = new EncFSFileInfoEncFSFileProviderUnixFileSystem {
                UnixFileSystemEntry = unixFileSystemEntry,
                EncFSFileInfo = new EncFSFileInfo(srcPath, unixFileSystemEntry is IUnixDirectoryEntry, (unixFileSystemEntry.LastWriteTime.HasValue ? unixFileSystemEntry.LastWriteTime.Value.DateTime : DateTime.Now), (unixFileSystemEntry is IUnixFileEntry ? (unixFileSystemEntry as IUnixFileEntry).Size : 0))
            };

            FileSystemPathInfoAddToCache(srcPath, unixFileInfo);

            return unixFileInfo;

        }
        /// <summary>
        /// The children are described with the same time and size rules as GetFileInfoForce, but
        /// they are not added to the cache. The directory itself must exist, and it must resolve to
        /// a directory entry for the cast to succeed.
        /// </summary>
        public List<IEncFSFileInfo> ListFiles(EncFSPath dirPath) {
            var dir = FileSystemPathInfoCached(dirPath);
            if (dir == null) {
                dir = (EncFSFileInfoEncFSFileProviderUnixFileSystem)GetFileInfo(dirPath);
            }
            var files = underlyingFileSystem.GetEntriesAsync((IUnixDirectoryEntry)dir.UnixFileSystemEntry, CancellationToken.None).Result;
            var list = new List<IEncFSFileInfo>();
            var encfsFiles = files.Select(file => new EncFSFileInfoEncFSFileProviderUnixFileSystem {
                UnixFileSystemEntry = file,
                EncFSFileInfo =  new EncFSFileInfo(dir.Path.Append(file.Name), file is IUnixDirectoryEntry, (file.LastWriteTime.HasValue ? file.LastWriteTime.Value.DateTime : DateTime.Now), (file is IUnixFileEntry ? (file as IUnixFileEntry).Size : 0))
            }).ToList();
            list.AddRange(encfsFiles);

            return list;
        }

        /// <summary>
        /// Looks up the source parent, the source and the destination parent before moving
        /// anything. Both paths' cache entries are dropped afterwards.
        /// </summary>
        public void Move(EncFSPath srcPath, EncFSPath dstPath) {
            var srcParent = (EncFSFileInfoEncFSFileProviderUnixFileSystem)GetFileInfo(srcPath.ParentPath);
            var src = (EncFSFileInfoEncFSFileProviderUnixFileSystem)GetFileInfo(srcPath);
            var dstParent = (EncFSFileInfoEncFSFileProviderUnixFileSystem)GetFileInfo(dstPath.ParentPath);
            underlyingFileSystem.MoveAsync((IUnixDirectoryEntry)srcParent.UnixFileSystemEntry, src.UnixFileSystemEntry, (IUnixDirectoryEntry)dstParent.UnixFileSystemEntry, dstPath.LastComponent, CancellationToken.None).Wait();
            FileSystemPathInfoRemoveFromCache(srcPath);
            FileSystemPathInfoRemoveFromCache(dstPath);
        }

        /// <summary>
        /// The entry is found through the cache first, so a stale cached entry would be passed to
        /// UnlinkAsync. Afterwards only the exact path spelling is dropped from the cache.
        /// </summary>
        public void Delete(EncFSPath srcPath) {
            var fileInfo = (EncFSFileInfoEncFSFileProviderUnixFileSystem)GetFileInfo(srcPath);
            
            underlyingFileSystem.UnlinkAsync(fileInfo.UnixFileSystemEntry, CancellationToken.None).Wait();
            FileSystemPathInfoRemoveFromCache(srcPath);
        }

        /// <summary>
        /// The parent is resolved by walking from the root rather than through the cache. The cache
        /// is not updated, so the new directory is found on its first GetFileInfo call.
        /// </summary>
        public void CreateDirectory(EncFSPath dirPath) {
            var parent = (IUnixDirectoryEntry)underlyingFileSystem.GetEntryByEncFsPath(dirPath.ParentPath);
            underlyingFileSystem.CreateDirectoryAsync(parent, dirPath.LastComponent, CancellationToken.None).Wait();
        }

        /// <summary>
        /// Throws IOException before doing any work if something already exists at the path. Any
        /// later failure, including a missing parent or a missing write time, is wrapped in a new
        /// IOException.
        /// </summary>
        public IEncFSFileInfo CreateFile(EncFSPath dstFilePath) {
            if (Exists(dstFilePath)) {
                throw new IOException("File already exists");
            }
            var file = GetFile(dstFilePath);
            try {
                var parent = underlyingFileSystem.GetEntryByEncFsPath(dstFilePath.ParentPath);
                IUnixFileSystemEntry entry;
                using (var stream = new MemoryStream()) {
                    // The empty memory stream makes the new file zero bytes long.
                    underlyingFileSystem.CreateAsync((IUnixDirectoryEntry)parent, dstFilePath.LastComponent, stream, CancellationToken.None).Wait();
                }

                // The entry is looked up again after creation only to read its type and write
                // time. The returned wrapper has no UnixFileSystemEntry set and reports size 0.
                entry = underlyingFileSystem.GetEntryByEncFsPath(dstFilePath);
                
                return new EncFSFileInfoEncFSFileProviderUnixFileSystem { EncFSFileInfo = new EncFSFileInfo(dstFilePath, entry is IUnixDirectoryEntry, entry.LastWriteTime.Value.DateTime, 0) };
            } catch (Exception ex) {
                throw new IOException("Failed to create a new file", ex);
            }
        }

        /// <summary>
        /// Works on the underlying file system. If the destination file is missing, it is created
        /// empty before being overwritten by the copy.
        /// </summary>
        public void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath) {
            var srcPath = GetFullPath(srcFilePath);
            var dstPath = GetFullPath(dstFilePath);
            // The directory check runs before the existence check. A missing source is not a
            // directory, so it still reaches the FileNotFoundException.
            if (IsDirectory(srcFilePath))
                throw new IOException($"Source file '{srcPath}' is a directory!");
            if (!Exists(srcFilePath))
                throw new FileNotFoundException($"Source file '{srcPath}' doesn't exist!");
            if (IsDirectory(dstFilePath))
                throw new IOException($"Destination file '{dstPath} is a directory!");
            if (!Exists(dstFilePath))
                CreateFile(dstFilePath);
            // The two streams are disposed in reverse order, output first, so the destination
            // upload happens before the source stream closes.
            using (var input = OpenInputStream(srcFilePath))
            using (var output = OpenOutputStream(dstFilePath))
                input.CopyTo(output);
        }

        /// <summary>
        /// Reads from offset 0. The cast means the path must name a file, or be missing, in which
        /// case null is passed on.
        /// </summary>
        public Stream OpenInputStream(EncFSPath srcFilePath) {
            var fileEntry = (IUnixFileEntry)underlyingFileSystem.GetEntryByEncFsPath(srcFilePath);
            return underlyingFileSystem.OpenReadAsync(fileEntry, 0L, CancellationToken.None).Result;
        }

        [UsedImplicitly]
        public Stream OpenOutputStream(EncFSPath dstFilePath) {
            return OpenOutputStream(dstFilePath, 0L);
        }

        /// <summary>
        /// The temporary file name is reserved immediately, but the file stream itself is only
        /// created through the factory. FileMode.Create truncates whatever the temporary file
        /// already holds.
        /// </summary>
        public Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength) {
            var tempFileName = Path.GetTempFileName();
            Action upload = () => {
                // Parent and target are resolved when the upload runs, not when the stream is
                // opened, so a file created in between is replaced rather than created twice.
                var parent = (IUnixDirectoryEntry)underlyingFileSystem.GetEntryByEncFsPath(dstFilePath.ParentPath);
                var file = (IUnixFileEntry)underlyingFileSystem.GetEntryByEncFsPath(dstFilePath);
                using (var fs = new FileInfo(tempFileName).OpenRead()) {
                    if (file == null) {
                        underlyingFileSystem.CreateAsync(parent, dstFilePath.LastComponent, fs, CancellationToken.None).Wait();
                    } else {
                        underlyingFileSystem.ReplaceAsync(file, fs, CancellationToken.None).Wait();
                    }
                }
                // The temporary file is deleted only after the read stream is closed. The cache
                // entry is then rebuilt so the new size and write time are visible to GetFileInfo.
                File.Delete(tempFileName);
                GetFileInfoForce(dstFilePath);
            };
            return new AfterCloseWriteStream(() => new FileStream(tempFileName, FileMode.Create), upload);
        }

        /// <summary>
        /// Builds a file description from local metadata with UTC time and the real length. The
        /// result carries no underlying entry.
        /// </summary>
        private EncFSFileInfoEncFSFileProviderUnixFileSystem ConvertFileToFileInfo(EncFSPath srcPath, FileInfo fi) {
            return new EncFSFileInfoEncFSFileProviderUnixFileSystem { EncFSFileInfo = new EncFSFileInfo(srcPath, false, fi.LastWriteTimeUtc, fi.Length) };
        }

        /// <summary>
        /// Reads directory metadata from the local path produced by GetFullPath, not from the
        /// underlying file system.
        /// </summary>
        private EncFSFileInfo ConvertDirectoryToFileInfo(EncFSPath srcPath) {
            string fullPath = GetFullPath(srcPath);
            return ConvertDirectoryToFileInfo(srcPath, new DirectoryInfo(fullPath));
        }

        private EncFSFileInfo ConvertDirectoryToFileInfo(EncFSPath srcPath, DirectoryInfo di) {
            return new EncFSFileInfo(srcPath, true, di.LastWriteTimeUtc, 0L);
        }

        public void Dispose() {

        }
    }

    public static class Extender {
        /// <summary>
        /// Extension method that resolves a path by walking it from the root, without the cache. If
        /// a middle level names a file, the cast to a directory entry throws.
        /// </summary>
        public static IUnixFileSystemEntry GetEntryByEncFsPath(this IUnixFileSystem underlyingFileSystem, EncFSPath path) {
            // Each path level makes one recursive lookup, so resolving "a/b/c" asks for "a", then
            // "b", then "c". A missing middle level gives null.
            if (path == EncFSPath.Root) return underlyingFileSystem.Root;
            var parent = (IUnixDirectoryEntry)underlyingFileSystem.GetEntryByEncFsPath(path.ParentPath);
            if (parent == null) return null;
            return underlyingFileSystem.GetEntryByNameAsync(parent, path.LastComponent, CancellationToken.None).Result;
        }
    }
}
