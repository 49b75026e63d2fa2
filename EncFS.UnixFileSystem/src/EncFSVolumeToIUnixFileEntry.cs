/*
 * Presents one file of an EncFS volume as a file entry for the FTP server. Both timestamps are
 * copied from the file's last-modified time when the entry is built and do not change afterwards,
 * while Size reads the file's length on every access.
 */
using System;

using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.Generic;

namespace EncFS.UnixFileSystem
{
    public class EncFSVolumeToIUnixFileEntry : IUnixFileEntry {
        public EncFSVolumeToIUnixFileEntry(EncFSVolumeToIUnixFileSystem fileSystem, EncFSPath path) {
            FileSystem = fileSystem;
            Info = fileSystem.Volume.GetFile(path);
            // Unlike the directory entry, which recomputes its times on each access, these are
            // captured here once and stay fixed for this entry's lifetime.
            LastWriteTime = new DateTimeOffset(Info.LastModifiedUtc);
            CreatedTime = new DateTimeOffset(Info.LastModifiedUtc);
            var accessMode = new GenericAccessMode(true, true, true);
            Permissions = new GenericUnixPermissions(accessMode, accessMode, accessMode);
        }

        public EncFSFile Info { get; }
        public string Name => Info.Name;
        public IUnixPermissions Permissions { get; }
        public DateTimeOffset? LastWriteTime { get; }
        public DateTimeOffset? CreatedTime { get; }
        public long NumberOfLinks => 1;
        public IUnixFileSystem FileSystem { get; }
        public string Owner => "owner";
        public string Group => "group";
        public long Size => Info.Length;
    }
}
