// Stand-in for SharpFileSystem's FTP file system (SharpFileSystem is not served by any registry);
// the FTP work is done by FluentFTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;
using FtpClient = System.Net.FtpClient.FtpClient;

namespace SharpFileSystem.FileSystems
{
    /// <summary>
    /// A file system below remotePath of an FTP server, over a connected client that it disposes
    /// when it owns it. A file is read whole, and written when its stream is closed.
    /// </summary>
    public class FtpFileSystem : IFileSystem
    {
        private readonly FtpClient _client;
        private readonly string _remotePath;
        private readonly bool _ownsClient;

        public FtpFileSystem(FtpClient client, string remotePath, bool ownsClient)
        {
            _client = client;
            _remotePath = remotePath.TrimEnd('/');
            _ownsClient = ownsClient;
        }

        private string RemotePath(IFileSystemPath path)
        {
            var remotePath = _remotePath + path.Path.TrimEnd('/');
            return remotePath.Length == 0 ? "/" : remotePath;
        }

        public void CreateDirectory(IFileSystemPath path)
        {
            _client.CreateDirectory(RemotePath(path));
        }

        public Stream CreateFile(IFileSystemPath path)
        {
            return new UploadOnCloseStream(_client, RemotePath(path));
        }

        public void Delete(IFileSystemPath path)
        {
            if (path.IsDirectory)
                _client.DeleteDirectory(RemotePath(path));
            else
                _client.DeleteFile(RemotePath(path));
        }

        public bool Exists(IFileSystemPath path)
        {
            return path.IsDirectory ? _client.DirectoryExists(RemotePath(path)) : _client.FileExists(RemotePath(path));
        }

        public ICollection<IFileSystemPath> GetEntities(IFileSystemPath path)
        {
            return _client.GetListing(RemotePath(path))
                .Where(item => item.Type != FtpObjectType.Link)
                .Select(item => item.Type == FtpObjectType.Directory ? path.AppendDirectory(item.Name) : path.AppendFile(item.Name))
                .ToList();
        }

        public Stream OpenFileRead(IFileSystemPath path)
        {
            if (!_client.DownloadBytes(out var bytes, RemotePath(path)))
                throw new FileNotFoundException("'" + path + "' could not be read");
            return new MemoryStream(bytes, false);
        }

        public Stream OpenFileWrite(IFileSystemPath path)
        {
            return new UploadOnCloseStream(_client, RemotePath(path));
        }

        public IFileSystemPathInfo GetInfo(IFileSystemPath path, bool? exists)
        {
            var properties = new Dictionary<string, object>();
            IFileSystemPath infoPath = path;
            var remotePath = RemotePath(path);
            if (_client.DirectoryExists(remotePath))
            {
                if (!path.IsDirectory)
                    infoPath = FileSystemPath.Parse(path.Path + "/");
                properties[FileSystemPathInfo.CommonProperties.Exists] = true;
            }
            else if (_client.FileExists(remotePath))
            {
                if (path.IsDirectory)
                    infoPath = FileSystemPath.Parse(path.Path.TrimEnd('/'));
                properties[FileSystemPathInfo.CommonProperties.Length] = _client.GetFileSize(remotePath);
                properties[FileSystemPathInfo.CommonProperties.LastWriteTimeUtc] = _client.GetModifiedTime(remotePath).ToUniversalTime();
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

        private sealed class UploadOnCloseStream : MemoryStream
        {
            private readonly FtpClient _client;
            private readonly string _remotePath;
            private bool _uploaded;

            public UploadOnCloseStream(FtpClient client, string remotePath)
            {
                _client = client;
                _remotePath = remotePath;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && !_uploaded)
                {
                    _uploaded = true;
                    _client.UploadBytes(ToArray(), _remotePath, FtpRemoteExists.Overwrite);
                }
                base.Dispose(disposing);
            }
        }
    }
}
