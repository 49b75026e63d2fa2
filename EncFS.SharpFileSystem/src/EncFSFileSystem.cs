/*
 * Presents an EncFS-encrypted volume, stored on another IFileSystem, as an ordinary IFileSystem.
 * Each operation maps the caller's plaintext path to its encrypted path through EncryptPath and
 * forwards the call to the underlying file system. File contents go through EncFSInputStream or
 * EncFSOutputStream, and directory listings decrypt each child name with a strategy chosen from
 * the volume's configured filename algorithm. The volume info built by a constructor is shared by
 * every call and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

using SharpFileSystem;

namespace EncFS.SharpFileSystem
{
    public class EncFSFileSystem : IFileSystem, IDisposable, IFilenameEncryptionStrategyProvider
    {
        /// <summary>
        /// Decoded volume configuration and password-derived state, used for every path and stream
        /// operation; Dispose sets it to null.
        /// </summary>
        private EncFSVolumeInfo m_volumeInfo;
        private IFileSystem m_underlying;
        private string m_password;

        /// <summary>
        /// Only checks that a file with the config name exists at the underlying root; its contents
        /// are not read or validated here.
        /// </summary>
        public static bool IsEncFSFileSystem(IFileSystem underlying)
        {
            var configPath = FileSystemPath.Parse(EncFSVolume.ConfigFileName.ToString());
            return underlying.Exists(configPath);
        }

        /// <summary>
        /// Reads the config from the underlying root and throws a plain Exception when it is
        /// absent, before any key material is built.
        /// </summary>
        public EncFSFileSystem(IFileSystem underlying, string password)
        {
            var configPath = FileSystemPath.Parse(EncFSVolume.ConfigFileName.ToString());
            if (!underlying.Exists(configPath))
            {
                throw new Exception("There is no .encfs6.xml file");
            }
            m_volumeInfo = new EncFSVolumeInfoBuilder().Create()
                .WithConfig(underlying.OpenFileRead(configPath))
                .WithPassword(password).BuildVolumeInfo();
            m_underlying = underlying;
            m_password = password;
        }

        /// <summary>
        /// Takes the config from a caller-supplied stream, so the underlying file system need not
        /// contain the config file.
        /// </summary>
        public EncFSFileSystem(IFileSystem underlying, string password, Stream config)
        {
            m_volumeInfo = new EncFSVolumeInfoBuilder().Create()
                .WithConfig(config)
                .WithPassword(password).BuildVolumeInfo();
            m_underlying = underlying;
            m_password = password;
        }

        public void CreateDirectory(IFileSystemPath path)
        {
            m_underlying.CreateDirectory(EncryptPath(path));
        }

        /// <summary>
        /// The underlying file is created under its encrypted name first; if building the
        /// encrypting wrapper throws, the raw stream is disposed and the exception rethrown. The
        /// wrapper receives the plaintext path, not the encrypted one.
        /// </summary>
        public Stream CreateFile(IFileSystemPath path)
        {
            Stream underlyingStream = m_underlying.CreateFile(EncryptPath(path));
            try
            {
                return new EncFSOutputStream(m_volumeInfo, underlyingStream, EncFSPathForFileSystemPath(path));
            }
            catch
            {
                underlyingStream.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Chooses the name encoder from the volume's known filename algorithm; an unrecognised
        /// algorithm throws InvalidOperationException. EncryptPath reaches this by passing this
        /// object as the provider to EncFSCrypto.EncodePath, and volumePath gives the directory
        /// context for the name.
        /// </summary>
        public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath)
        {
            EncFSFilenameEncryptionAlgorithm algorithm = volume.Config.FilenameAlgorithm;
            switch(algorithm.KnownFilenameEncryptionAlgorithm)
            {
                case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
                    return new NullFilenameEncryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm:
                    return new BlockFilenameEncryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm:
                    return new Block32FilenameEncryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm:
                    return new StreamFilenameEncryptionStrategy(volume, volumePath);
                default:
                    throw new InvalidOperationException("Not implemented:" + algorithm);
            }
        }

        /// <summary>
        /// Mirrors GetFilenameEncryptionStrategy for decoding; GetEntities uses it to turn stored
        /// names back into plaintext.
        /// </summary>
        public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath)
        {
            EncFSFilenameEncryptionAlgorithm algorithm = volume.Config.FilenameAlgorithm;
            switch (algorithm.KnownFilenameEncryptionAlgorithm)
            {
                case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
                    return new NullFilenameDecryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm:
                    return new BlockFilenameDecryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm:
                    return new Block32FilenameDecryptionStrategy(volume, volumePath);
                case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm:
                    return new StreamFilenameDecryptionStrategy(volume, volumePath);
                default:
                    throw new InvalidOperationException("Not implemented: " + algorithm);
            }
        }

        public void Delete(IFileSystemPath path)
        {
            m_underlying.Delete(EncryptPath(path));
        }

        public bool Exists(IFileSystemPath path)
        {
            return m_underlying.Exists(EncryptPath(path));
        }

        /// <summary>
        /// Returns null for a non-directory path. Entries whose names throw
        /// EncFSCorruptDataException or EncFSChecksumException while decrypting are left out of the
        /// result; any other exception propagates.
        /// </summary>
        public ICollection<IFileSystemPath> GetEntities(IFileSystemPath path)
        {
            if (!path.IsDirectory) return null;

            var volumeEntities = m_underlying.GetEntities(EncryptPath(path));
            var userEntities = new List<IFileSystemPath>(volumeEntities.Count);

            foreach(var entity in volumeEntities)
            {
                string name;
                try
                {
                    // Every entry is decrypted in the context of the listed directory's plaintext
                    // path, not its encrypted one.
                    var volumePath = EncFSPathForFileSystemPath(path);
                    name = GetFilenameDecryptionStrategy(m_volumeInfo, volumePath).Decrypt(entity.EntityName);
                }
                catch(EncFSCorruptDataException)
                {
                    name = null;
                }
                catch(EncFSChecksumException)
                {
                    name = null;
                }

                if (name != null)
                {
                    // Whether an entry is a file or a directory comes from the underlying entity,
                    // since decrypting the name gives only the name.
                    if (entity.IsDirectory)
                        userEntities.Add(path.AppendDirectory(name));
                    else
                        userEntities.Add(path.AppendFile(name));
                }
            }

            return userEntities;
        }

        public Stream OpenFileRead(IFileSystemPath path)
        {
            Stream underlyingStream = m_underlying.OpenFileRead(EncryptPath(path));
            try
            {
                return new EncFSInputStream(m_volumeInfo, underlyingStream, EncFSPathForFileSystemPath(path));
            }
            catch
            {
                underlyingStream.Dispose();
                throw;
            }
        }

        public Stream OpenFileWrite(IFileSystemPath path)
        {
            Stream underlyingStream = m_underlying.OpenFileWrite(EncryptPath(path));
            try
            {
                return new EncFSOutputStream(m_volumeInfo, underlyingStream, EncFSPathForFileSystemPath(path));
            }
            catch
            {
                underlyingStream.Dispose();
                throw;
            }
        }

        public IFileSystemPathInfo GetInfo(IFileSystemPath path, bool? exists)
        {
            var encryptedPath = EncryptPath(path);

            var underlyingInfo = m_underlying.GetInfo(encryptedPath, exists);

            // Root is skipped because "/" is always a directory. Otherwise the caller's path is
            // adjusted to match the underlying kind, e.g. "/docs" whose encrypted entry is a
            // directory becomes "/docs/", and "/docs/" whose entry is a file becomes "/docs".
            if (path.Path != "/")
            {
                if (underlyingInfo.FileSystemPath.Path.EndsWith(FileSystemPath.DirectorySeparator.ToString()) !=
                    path.Path.EndsWith(FileSystemPath.DirectorySeparator.ToString()))
                {
                    // sub-directory doesn't end with '/' but sub-directory in underlying file system is directory
                    // sub-directory ends with '/' but sub-directory in underlying file system is not directory
                    // this happened because of '/' has been removed in decrypting sub-directory
                    if (path.Path.EndsWith(FileSystemPath.DirectorySeparator.ToString()))
                        path = FileSystemPath.Parse(path.Path.Remove(path.Path.Length - 1, 1));
                    else
                        path = FileSystemPath.Parse(path.Path + FileSystemPath.DirectorySeparator);
                }
            }

            FileSystemPathInfo pathInfo = new FileSystemPathInfo(path, underlyingInfo.Properties);

            // The stored size includes encryption overhead, so it is converted to the plaintext
            // length; this happens only when the underlying layer reports a length.
            if (underlyingInfo.Length != null)
            {
                pathInfo.Properties[FileSystemPathInfo.CommonProperties.Length] = m_volumeInfo.GetDecryptedFileLength(underlyingInfo.Length.Value);
            }

            // Shifts existing slots up so that nested layers stack: the underlying layer's own
            // "-0" entries move to "-1", and this layer then writes its encrypted path and
            // underlying info into slot 0.
            MakeRoomFor(pathInfo.Properties, "Underlying-Path-{0}");
            MakeRoomFor(pathInfo.Properties, "Underlying-Info-{0}");

            // Encrypts the possibly adjusted path, so the recorded path carries the same
            // trailing-slash form as the returned info.
            pathInfo.Properties["Underlying-Path-0"] = EncryptPath(path);
            pathInfo.Properties["Underlying-Info-0"] = underlyingInfo;

            return pathInfo;
        }

        /// <summary>
        /// Walks indexes 9 down to 0 so that each move lands in a slot already vacated. For
        /// example, with "-0" and "-1" present, i=1 first moves "-1" to "-2", then i=0 moves "-0"
        /// to "-1". Whatever sits at index 9 moves to index 10, overwriting any value already
        /// there.
        /// </summary>
        private void MakeRoomFor(IDictionary<string, object> properties, string keyFormat)
        {
            for (int i = 9; i >= 0; i--)
            {
                string key = string.Format(keyFormat, i.ToString(CultureInfo.InvariantCulture));
                string nextKey = string.Format(keyFormat, (i + 1).ToString(CultureInfo.InvariantCulture));
                if (properties.ContainsKey(key))
                {
                    properties[nextKey] = properties[key];
                    properties.Remove(key);
                }
            }
        }

        /// <summary>
        /// Repeated calls are harmless because the field is cleared after the first dispose.
        /// </summary>
        public void Dispose()
        {
            if (m_volumeInfo != null)
            {
                m_volumeInfo.Dispose();
                m_volumeInfo = null;
            }
        }

        /// <summary>
        /// Converts between the two path types through their string form, so a trailing "/" still
        /// marks a directory.
        /// </summary>
        private EncFSPath EncFSPathForFileSystemPath(IFileSystemPath path)
        {
            return EncFSPath.Parse(path.ToString());
        }

        /// <summary>
        /// Encodes the whole path through EncFSCrypto with this object choosing the filename
        /// strategy. A directory path gets a trailing "/" unless it is root or already ends with
        /// one, e.g. "/a/" encoding to "/E" becomes "/E/", so the underlying file system treats it
        /// as a directory.
        /// </summary>
        private IFileSystemPath EncryptPath(IFileSystemPath path)
        {
            var volumePath = EncFSCrypto.EncodePath(m_volumeInfo, EncFSPathForFileSystemPath(path), this);
            if (path.IsDirectory && volumePath != EncFSPath.Root && !volumePath.ToString().EndsWith("/"))
            { // exported volume path must be directory
                return FileSystemPath.Parse(volumePath.ToString() + "/");
            }
            else
            {
                return FileSystemPath.Parse(volumePath.ToString());
            }
        }
    }
}
