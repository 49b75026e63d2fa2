// Stand-in for SharpFileSystem (not served by any registry): the path types its callers use.
using System;

namespace SharpFileSystem
{
    public interface IFileSystemPath
    {
        string Path { get; }
        string EntityName { get; }
        bool IsDirectory { get; }
        IFileSystemPath AppendFile(string fileName);
        IFileSystemPath AppendDirectory(string directoryName);
    }

    /// <summary>
    /// An absolute path with '/' as separator; a folder's path ends with '/'.
    /// </summary>
    public sealed class FileSystemPath : IFileSystemPath
    {
        public const char DirectorySeparator = '/';

        public static readonly FileSystemPath Root = new FileSystemPath("/");

        private FileSystemPath(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public bool IsDirectory => Path.EndsWith(DirectorySeparator);

        public string EntityName
        {
            get
            {
                var trimmed = Path.TrimEnd(DirectorySeparator);
                return trimmed.Substring(trimmed.LastIndexOf(DirectorySeparator) + 1);
            }
        }

        public static FileSystemPath Parse(string path)
        {
            if (path == null || !path.StartsWith(DirectorySeparator))
                throw new ArgumentException("The path '" + path + "' is not absolute");
            return new FileSystemPath(path);
        }

        public IFileSystemPath AppendFile(string fileName)
        {
            return Append(fileName);
        }

        public IFileSystemPath AppendDirectory(string directoryName)
        {
            return Append(directoryName + DirectorySeparator);
        }

        /// <summary>
        /// Appends a path below this folder; a leading separator of the appended path is dropped.
        /// </summary>
        public FileSystemPath AppendPath(IFileSystemPath path)
        {
            return Append(path.Path.TrimStart(DirectorySeparator));
        }

        private FileSystemPath Append(string relative)
        {
            if (!IsDirectory)
                throw new ArgumentException("The path '" + Path + "' is not a folder");
            return new FileSystemPath(Path + relative);
        }

        public override string ToString() => Path;

        public override bool Equals(object obj) => obj is FileSystemPath other && other.Path == Path;

        public override int GetHashCode() => Path.GetHashCode();
    }
}
