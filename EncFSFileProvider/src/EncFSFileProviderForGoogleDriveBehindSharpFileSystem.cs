/*
 * Exposes an encrypted EncFS volume stored on a Google Drive account by stacking three layers, all
 * built in the constructor: a drive file system for the account URI, a Unix-style adapter over it,
 * and an EncFS provider over the adapter. Every file operation and both filename strategy lookups
 * are passed unchanged to the top EncFS provider. Paths and streams go down through the adapter to
 * the drive, and this class adds no logic of its own. Dispose releases the stack from the top
 * layer to the bottom.
 */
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
        /// The stack of layers: the drive account, the Unix adapter over it, and the EncFS provider
        /// over the adapter, which every call is forwarded to.
        /// </summary>
        readonly IFileSystem driveFileSystem;
        readonly IUnixFileSystem unixFileSystem;
        readonly IEncFSFileProvider encFSFileProvider;

        /// <summary>
        /// Initializes a new instance of the EncFSFileProviderForGoogleDriveBehindSharpFileSystem class.
        /// </summary>
        /// <param name="accountUri">
        /// The uri of the drive account.
        /// </param>
        public EncFSFileProviderForGoogleDriveBehindSharpFileSystem(
             Uri accountUri)
        {
            // The bottom layer is built first because each later layer is handed the one built
            // just before it.
            this.driveFileSystem = new GDriveFileSystem(accountUri);
            // The adapter gets the same drive instance that is held in the field, so the adapter
            // and Dispose refer to one object.
            this.unixFileSystem = new UnixFileSystemForSharpFileSystemAdapter(true, this.driveFileSystem);
            // This is the top layer, and every public method below delegates to this instance.
            this.encFSFileProvider = new EncFSFileProvider.UnixFileSystem.EncFSFileProviderUnixFileSystem(this.unixFileSystem);
        }

        /// <summary>
        /// Layers are disposed in reverse order of construction, so each layer is released before
        /// the layer it wraps. Each cast throws InvalidCastException if that layer does not
        /// implement IDisposable.
        /// </summary>
        public void Dispose()
        {
            ((IDisposable)this.encFSFileProvider).Dispose();
            ((IDisposable)this.unixFileSystem).Dispose();
            ((IDisposable)this.driveFileSystem).Dispose();
        }

        public void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath)
        {
            this.encFSFileProvider.Copy(srcFilePath, dstFilePath);
        }

        public void CreateDirectory(EncFSPath dirPath)
        {
            this.encFSFileProvider.CreateDirectory(dirPath);
        }

        public IEncFSFileInfo CreateFile(EncFSPath dstFilePath)
        {
            return this.encFSFileProvider.CreateFile(dstFilePath);
        }

        public void Delete(EncFSPath srcPath)
        {
            this.encFSFileProvider.Delete(srcPath);
        }

        public bool Exists(EncFSPath srcPath)
        {
            return this.encFSFileProvider.Exists(srcPath);
        }

        public IEncFSFileInfo GetFileInfo(EncFSPath srcPath)
        {
            return this.encFSFileProvider.GetFileInfo(srcPath);
        }

        public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(
            EncFSVolumeInfo volume,
            EncFSPath volumePath)
        {
            // The field is typed as IEncFSFileProvider, so the lookup needs a cast. The cast
            // throws InvalidCastException if the inner provider does not also implement
            // IFilenameEncryptionStrategyProvider.
            return ((IFilenameEncryptionStrategyProvider)this.encFSFileProvider).GetFilenameDecryptionStrategy(volume, volumePath);
        }

        public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(
            EncFSVolumeInfo volume,
            EncFSPath volumePath)
        {
            // This uses the same cast as the decryption lookup, so both strategies for a given
            // volume and path come from one inner provider.
            return ((IFilenameEncryptionStrategyProvider)this.encFSFileProvider).GetFilenameEncryptionStrategy(volume, volumePath);
        }

        public string GetFullPath(EncFSPath srcPath)
        {
            return this.encFSFileProvider.GetFullPath(srcPath);
        }

        public void Init(EncFSVolume volume)
        {
            this.encFSFileProvider.Init(volume);
        }

        public bool IsDirectory(EncFSPath srcPath)
        {
            return this.encFSFileProvider.IsDirectory(srcPath);
        }

        public List<IEncFSFileInfo> ListFiles(EncFSPath dirPath)
        {
            return this.encFSFileProvider.ListFiles(dirPath);
        }

        public void Move(EncFSPath srcPath, EncFSPath dstPath)
        {
            this.encFSFileProvider.Move(srcPath, dstPath);
        }

        public Stream OpenInputStream(EncFSPath srcFilePath)
        {
            return this.encFSFileProvider.OpenInputStream(srcFilePath);
        }

        /// <summary>
        /// The expected output length is passed through unchanged, and this class neither checks
        /// nor uses it.
        /// </summary>
        public Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength)
        {
            return this.encFSFileProvider.OpenOutputStream(dstFilePath, outputLength);
        }
    }
}
