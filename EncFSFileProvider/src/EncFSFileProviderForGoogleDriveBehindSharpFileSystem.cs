using System;
using System.Collections.Generic;
using System.IO;
using EncFS;
using FubarDev.FtpServer.FileSystem;
using SharpFileSystem;
using SharpFileSystem.GoogleDrive;
using UnixFileSystem.SharpFileSystemAdapter;

namespace EncFSFileProvider
{
    /// <summary>
    /// Provides access to an encrypted filesystem.
    /// </summary>
    public class EncFSFileProviderForGoogleDriveBehindSharpFileSystem : IEncFSFileProvider, IFilenameEncryptionStrategyProvider, IDisposable
    {
        /// <summary>
        /// The numeric suffix gives the stack position: 0 is the drive account, 1 the Unix adapter
        /// and 2 the EncFS provider that every call is forwarded to.
        /// </summary>
        readonly IFileSystem underlayingFileSystem0;
        readonly IUnixFileSystem underlayingFileSystem1;
        readonly IEncFSFileProvider underlayingFileSystem2;

        /// <summary>
        /// Initializes a new instance of the EncFSFileProviderForGoogleDriveBehindSharpFileSystem class.
        /// </summary>
        /// <param name="accountUri">
        /// The uri of the drive account.
        /// </param>
        public EncFSFileProviderForGoogleDriveBehindSharpFileSystem(
             Uri accountUri)
        {
            // The layers are built bottom-up: the drive account as a SharpFileSystem, then the
            // Unix adapter over it, then the EncFS provider over the adapter. Each constructor
            // needs the layer below it, so the order cannot change.
            this.underlayingFileSystem0 = new GDriveFileSystem(accountUri);
            // The adapter gets the drive file system instance that this class also holds and
            // disposes directly.
            this.underlayingFileSystem1 = new UnixFileSystemForSharpFileSystemAdapter(true, this.underlayingFileSystem0);
            this.underlayingFileSystem2 = new EncFSFileProvider.UnixFileSystem.EncFSFileProviderUnixFileSystem(this.underlayingFileSystem1);
        }

        /// <summary>
        /// Disposes the layers in reverse order of construction, top first, so each layer is
        /// released before the one it wraps. The casts throw InvalidCastException if a layer does
        /// not implement IDisposable, and a throw there leaves the lower layers undisposed.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this.underlayingFileSystem2).Dispose();
            ((IDisposable)this.underlayingFileSystem1).Dispose();
            ((IDisposable)this.underlayingFileSystem0).Dispose();
        }

        public void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath)
        {
            this.underlayingFileSystem2.Copy(srcFilePath, dstFilePath);
        }

        public void CreateDirectory(EncFSPath dirPath)
        {
            this.underlayingFileSystem2.CreateDirectory(dirPath);
        }

        public IEncFSFileInfo CreateFile(EncFSPath dstFilePath)
        {
            return this.underlayingFileSystem2.CreateFile(dstFilePath);
        }

        public void Delete(EncFSPath srcPath)
        {
            this.underlayingFileSystem2.Delete(srcPath);
        }

        public bool Exists(EncFSPath srcPath)
        {
            return this.underlayingFileSystem2.Exists(srcPath);
        }

        public IEncFSFileInfo GetFileInfo(EncFSPath srcPath)
        {
            return this.underlayingFileSystem2.GetFileInfo(srcPath);
        }

        public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(
            EncFSVolumeInfo volume,
            EncFSPath volumePath)
        {
            // The cast assumes the EncFS layer also implements
            // IFilenameEncryptionStrategyProvider; it throws InvalidCastException otherwise. Name
            // encryption is delegated so that the names stored in the drive account match the
            // names the provider itself produces.
            return ((IFilenameEncryptionStrategyProvider)this.underlayingFileSystem2).GetFilenameDecryptionStrategy(volume, volumePath);
        }

        public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(
            EncFSVolumeInfo volume,
            EncFSPath volumePath)
        {
            return ((IFilenameEncryptionStrategyProvider)this.underlayingFileSystem2).GetFilenameEncryptionStrategy(volume, volumePath);
        }

        public string GetFullPath(EncFSPath srcPath)
        {
            return this.underlayingFileSystem2.GetFullPath(srcPath);
        }

        /// <summary>
        /// Forwards the volume to the EncFS layer; it is expected to be called before any path
        /// operation.
        /// </summary>
        public void Init(EncFSVolume volume)
        {
            this.underlayingFileSystem2.Init(volume);
        }

        public bool IsDirectory(EncFSPath srcPath)
        {
            return this.underlayingFileSystem2.IsDirectory(srcPath);
        }

        public List<IEncFSFileInfo> ListFiles(EncFSPath dirPath)
        {
            return this.underlayingFileSystem2.ListFiles(dirPath);
        }

        public void Move(EncFSPath srcPath, EncFSPath dstPath)
        {
            this.underlayingFileSystem2.Move(srcPath, dstPath);
        }

        public Stream OpenInputStream(EncFSPath srcFilePath)
        {
            return this.underlayingFileSystem2.OpenInputStream(srcFilePath);
        }

        public Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength)
        {
            return this.underlayingFileSystem2.OpenOutputStream(dstFilePath, outputLength);
        }
    }
}
