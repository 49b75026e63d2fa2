// Stand-in for SharpFileSystem (not served by any registry): the file system its callers use.
using System;
using System.Collections.Generic;
using System.IO;

namespace SharpFileSystem
{
    public interface IFileSystem : IDisposable
    {
        void CreateDirectory(IFileSystemPath path);
        Stream CreateFile(IFileSystemPath path);
        void Delete(IFileSystemPath path);
        bool Exists(IFileSystemPath path);
        ICollection<IFileSystemPath> GetEntities(IFileSystemPath path);
        Stream OpenFileRead(IFileSystemPath path);
        Stream OpenFileWrite(IFileSystemPath path);
        IFileSystemPathInfo GetInfo(IFileSystemPath path, bool? exists);
    }
}
