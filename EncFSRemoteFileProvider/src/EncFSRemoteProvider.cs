/*
 * Implements the same provider and filename-strategy interfaces as the combined provider, so it
 * can be held as an IEncFSFileProvider. Init and Dispose do nothing, and every other member throws
 * NotImplementedException.
 */
namespace EncFSRemoteFileProvider
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using EncFS;

    public class EncFSRemoteProvider : IEncFSFileProvider, IFilenameEncryptionStrategyProvider, IDisposable
    {
        /// <summary>
        /// No reference to the volume is kept, so calling Init from the combined provider's loop
        /// has no effect.
        /// </summary>
        public void Init(EncFSVolume volume)
        {
        }

        /// <summary>
        /// The combined provider takes filename strategies from its local provider, so it does not
        /// call here for them.
        /// </summary>
        public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath)
        {
            throw new NotImplementedException();
        }

        public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath)
        {
            throw new NotImplementedException();
        }

        public string GetFullPath(EncFSPath srcPath)
        {
            throw new NotImplementedException();
        }

        public bool IsDirectory(EncFSPath srcPath)
        {
            throw new NotImplementedException();
        }

        public bool Exists(EncFSPath srcPath)
        {
            throw new NotImplementedException();
        }

        public IEncFSFileInfo GetFileInfo(EncFSPath srcPath)
        {
            throw new NotImplementedException();
        }

        public List<IEncFSFileInfo> ListFiles(EncFSPath dirPath)
        {
            throw new NotImplementedException();
        }

        public void Move(EncFSPath srcPath, EncFSPath dstPath)
        {
            throw new NotImplementedException();
        }

        public void Delete(EncFSPath srcPath)
        {
            throw new NotImplementedException();
        }

        public void CreateDirectory(EncFSPath dirPath)
        {
            throw new NotImplementedException();
        }

        public IEncFSFileInfo CreateFile(EncFSPath dstFilePath)
        {
            throw new NotImplementedException();
        }

        public void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath)
        {
            throw new NotImplementedException();
        }

        public Stream OpenInputStream(EncFSPath srcFilePath)
        {
            throw new NotImplementedException();
        }

        public Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Nothing is held, so this returns at once when the combined provider disposes its plugin
        /// providers.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
