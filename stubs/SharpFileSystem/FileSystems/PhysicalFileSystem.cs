// Stand-in for SharpFileSystem (not served by any registry): a file system over a local folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SharpFileSystem.FileSystems
{
    public class PhysicalFileSystem : IFileSystem
    {
        public PhysicalFileSystem(string physicalRoot)
        {
            PhysicalRoot = System.IO.Path.GetFullPath(physicalRoot);
        }

        public string PhysicalRoot { get; }

        public string GetPhysicalPath(IFileSystemPath path)
        {
            return System.IO.Path.Combine(PhysicalRoot, path.Path.TrimStart(FileSystemPath.DirectorySeparator));
        }

        public void CreateDirectory(IFileSystemPath path)
        {
            Directory.CreateDirectory(GetPhysicalPath(path));
        }

        public Stream CreateFile(IFileSystemPath path)
        {
            return new FileStream(GetPhysicalPath(path), FileMode.Create, FileAccess.Write);
        }

        public void Delete(IFileSystemPath path)
        {
            var physicalPath = GetPhysicalPath(path);
            if (Directory.Exists(physicalPath))
                Directory.Delete(physicalPath, true);
            else
                File.Delete(physicalPath);
        }

        public bool Exists(IFileSystemPath path)
        {
            var physicalPath = GetPhysicalPath(path);
            return path.IsDirectory ? Directory.Exists(physicalPath) : File.Exists(physicalPath);
        }

        public ICollection<IFileSystemPath> GetEntities(IFileSystemPath path)
        {
            var directory = new DirectoryInfo(GetPhysicalPath(path));
            return directory.EnumerateDirectories().Select(d => path.AppendDirectory(d.Name))
                .Concat(directory.EnumerateFiles().Select(f => path.AppendFile(f.Name)))
                .ToList();
        }

        public Stream OpenFileRead(IFileSystemPath path)
        {
            return new FileStream(GetPhysicalPath(path), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public Stream OpenFileWrite(IFileSystemPath path)
        {
            return new FileStream(GetPhysicalPath(path), FileMode.Create, FileAccess.Write);
        }

        /// <summary>
        /// The entry on disk decides whether the returned path is a folder's.
        /// </summary>
        public IFileSystemPathInfo GetInfo(IFileSystemPath path, bool? exists)
        {
            var physicalPath = System.IO.Path.TrimEndingDirectorySeparator(GetPhysicalPath(path));
            var properties = new Dictionary<string, object>();
            IFileSystemPath infoPath = path;
            if (Directory.Exists(physicalPath))
            {
                if (!path.IsDirectory)
                    infoPath = FileSystemPath.Parse(path.Path + FileSystemPath.DirectorySeparator);
                properties[FileSystemPathInfo.CommonProperties.LastWriteTimeUtc] = Directory.GetLastWriteTimeUtc(physicalPath);
            }
            else if (File.Exists(physicalPath))
            {
                if (path.IsDirectory)
                    infoPath = FileSystemPath.Parse(path.Path.TrimEnd(FileSystemPath.DirectorySeparator));
                var file = new FileInfo(physicalPath);
                properties[FileSystemPathInfo.CommonProperties.Length] = file.Length;
                properties[FileSystemPathInfo.CommonProperties.LastWriteTimeUtc] = file.LastWriteTimeUtc;
            }
            properties[FileSystemPathInfo.CommonProperties.Exists] = properties.Count > 0;
            return new FileSystemPathInfo(infoPath, properties);
        }

        public void Dispose()
        {
        }
    }
}
