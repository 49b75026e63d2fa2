// Stand-in for SharpFileSystem's SSH.NET file system (SharpFileSystem is not served by any
// registry); the SFTP work is done by SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renci.SshNet;

namespace SharpFileSystem.SshNet
{
    /// <summary>
    /// A file system below remotePath of an SFTP server. The client is connected when needed, and
    /// disposed with the file system when it is owned.
    /// </summary>
    public class SftpFileSystem : IFileSystem
    {
        private readonly SftpClient _client;
        private readonly string _remotePath;
        private readonly bool _ownsClient;

        public SftpFileSystem(SftpClient client, string remotePath, bool ownsClient)
        {
            _client = client;
            _remotePath = remotePath.TrimEnd('/');
            _ownsClient = ownsClient;
        }

        private SftpClient Client
        {
            get
            {
                if (!_client.IsConnected)
                    _client.Connect();
                return _client;
            }
        }

        private string RemotePath(IFileSystemPath path)
        {
            return _remotePath + path.Path.TrimEnd('/');
        }

        public void CreateDirectory(IFileSystemPath path)
        {
            Client.CreateDirectory(RemotePath(path));
        }

        public Stream CreateFile(IFileSystemPath path)
        {
            return Client.Create(RemotePath(path));
        }

        public void Delete(IFileSystemPath path)
        {
            if (path.IsDirectory)
            {
                foreach (var entity in GetEntities(path))
                    Delete(entity);
                Client.DeleteDirectory(RemotePath(path));
            }
            else
            {
                Client.DeleteFile(RemotePath(path));
            }
        }

        public bool Exists(IFileSystemPath path)
        {
            return Client.Exists(RemotePath(path));
        }

        public ICollection<IFileSystemPath> GetEntities(IFileSystemPath path)
        {
            return Client.ListDirectory(RemotePath(path) + "/")
                .Where(f => f.Name != "." && f.Name != "..")
                .Select(f => f.IsDirectory ? path.AppendDirectory(f.Name) : path.AppendFile(f.Name))
                .ToList();
        }

        public Stream OpenFileRead(IFileSystemPath path)
        {
            return Client.OpenRead(RemotePath(path));
        }

        public Stream OpenFileWrite(IFileSystemPath path)
        {
            return Client.Open(RemotePath(path), FileMode.Create, FileAccess.Write);
        }

        public IFileSystemPathInfo GetInfo(IFileSystemPath path, bool? exists)
        {
            var properties = new Dictionary<string, object>();
            IFileSystemPath infoPath = path;
            if (Client.Exists(RemotePath(path)))
            {
                var attributes = Client.GetAttributes(RemotePath(path));
                if (attributes.IsDirectory && !path.IsDirectory)
                    infoPath = FileSystemPath.Parse(path.Path + "/");
                else if (!attributes.IsDirectory && path.IsDirectory)
                    infoPath = FileSystemPath.Parse(path.Path.TrimEnd('/'));
                if (!attributes.IsDirectory)
                    properties[FileSystemPathInfo.CommonProperties.Length] = attributes.Size;
                properties[FileSystemPathInfo.CommonProperties.LastWriteTimeUtc] = attributes.LastWriteTimeUtc;
                properties[FileSystemPathInfo.CommonProperties.Exists] = true;
            }
            else
            {
                properties[FileSystemPathInfo.CommonProperties.Exists] = false;
            }
            return new FileSystemPathInfo(infoPath, properties);
        }

        public void Dispose()
        {
            if (_ownsClient)
                _client.Dispose();
        }
    }
}
