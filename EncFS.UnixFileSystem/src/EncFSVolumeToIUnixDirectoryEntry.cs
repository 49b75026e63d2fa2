/*
 * Presents one directory of an EncFS volume as a directory entry for the FTP server. The
 * constructor looks up the volume file once, and the name, timestamps and child listing are then
 * read from that file each time they are asked for. Every entry grants full read, write and
 * execute access to owner, group and others, reports a fixed owner and group name and one link,
 * and the root flag blocks deletion.
 */
using System;
using System.Linq;

using FubarDev.FtpServer.FileSystem;
using FubarDev.FtpServer.FileSystem.Generic;

namespace EncFS.UnixFileSystem
{
    public class EncFSVolumeToIUnixDirectoryEntry : IUnixDirectoryEntry {
        public EncFSVolumeToIUnixDirectoryEntry(EncFSVolumeToIUnixFileSystem fileSystem, EncFSPath path, bool isRoot) {
            FileSystem = fileSystem;
            Info = fileSystem.Volume.GetFile(path);

            var accessMode = new GenericAccessMode(true, true, true);
            Permissions = new GenericUnixPermissions(accessMode, accessMode, accessMode);
            IsRoot = isRoot;
        }

        public EncFSFile Info { get; }
        public bool IsRoot { get; }
        /// <summary>
        /// The root is never deletable. Any other directory is deletable when its file system
        /// allows deleting non-empty directories, or otherwise only when listing it returns no
        /// children.
        /// </summary>
        public bool IsDeletable => !IsRoot && (FileSystem.SupportsNonEmptyDirectoryDelete || Info.List().Any() == false);
        public string Name => Info.Name;
        public IUnixPermissions Permissions { get; }
        public DateTimeOffset? LastWriteTime => new DateTimeOffset(Info.LastModifiedUtc);
        /// <summary>
        /// Only the last-modified time is read from the volume, so the creation time repeats it.
        /// </summary>
        public DateTimeOffset? CreatedTime => new DateTimeOffset(Info.LastModifiedUtc);
        public long NumberOfLinks => 1;
        public IUnixFileSystem FileSystem { get; }
        public string Owner => "owner";
        public string Group => "group";
    }
}
