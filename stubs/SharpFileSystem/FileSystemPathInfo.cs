// Stand-in for SharpFileSystem (not served by any registry): what a file system tells of a path.
using System;
using System.Collections.Generic;

namespace SharpFileSystem
{
    public interface IFileSystemPathInfo
    {
        IFileSystemPath FileSystemPath { get; }
        bool Exists { get; }
        DateTime? LastWriteTimeUtc { get; }
        long? Length { get; }
        IDictionary<string, object> Properties { get; }
        bool IsDirectory();

        /// <summary>
        /// The path one layer down, where a layer such as an encrypting one stored it.
        /// </summary>
        IFileSystemPath UnderlyingPath0 => Properties.TryGetValue("Underlying-Path-0", out var path) ? path as IFileSystemPath : null;
    }

    /// <summary>
    /// A path with its properties; the common ones are read from the keys in CommonProperties.
    /// </summary>
    public class FileSystemPathInfo : IFileSystemPathInfo
    {
        public static class CommonProperties
        {
            public const string Length = "Length";
            public const string LastWriteTimeUtc = "LastWriteTimeUtc";
            public const string Exists = "Exists";
        }

        public FileSystemPathInfo(IFileSystemPath fileSystemPath, IDictionary<string, object> properties)
        {
            FileSystemPath = fileSystemPath;
            Properties = new Dictionary<string, object>(properties);
        }

        public IFileSystemPath FileSystemPath { get; }

        public IDictionary<string, object> Properties { get; }

        public bool Exists => !Properties.TryGetValue(CommonProperties.Exists, out var exists) || (bool)exists;

        public DateTime? LastWriteTimeUtc => Properties.TryGetValue(CommonProperties.LastWriteTimeUtc, out var time) ? (DateTime?)time : null;

        public long? Length => Properties.TryGetValue(CommonProperties.Length, out var length) ? (long?)length : null;

        public bool IsDirectory() => FileSystemPath.IsDirectory;
    }
}
