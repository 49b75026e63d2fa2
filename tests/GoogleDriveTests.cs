/*
 * Exercises the Google Drive file system, and the EncFS provider and volume built on it, against
 * the account that DriveStandInFixture supplies to every test through the class fixture and the
 * "Drive" collection. Each test that writes picks a fresh Guid-named folder or account path, so no
 * test sees another's entries. The tests climb from the raw file system (create, list, read,
 * replace, delete, long listings), through the URI helpers and the provider's path operations, to
 * an encrypted volume written by one provider and read back by another.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using EncFSFileProvider;
using SharpFileSystem;
using SharpFileSystem.GoogleDrive;
using Xunit;

namespace EncFS.Tests
{
    [Collection("Drive")]
    public class GoogleDriveTests : IClassFixture<DriveStandInFixture>
    {
        /// <summary>
        /// Disposing the reader also disposes the stream, so each call needs a stream of its own.
        /// </summary>
        private static string ReadAll(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void DriveFileSystemCreatesListsReadsAndDeletes()
        {
            // With "/" as the path, FileSystemPath.Root is the account root, so the folder made
            // below shows up in the root listing.
            using (var drive = new GDriveFileSystem(new Uri("gdrive2://" + DriveStandInFixture.Account + "/")))
            {
                // The trailing slash makes Parse give a directory path, which AppendFile is called
                // on; the Guid keeps the name unique between runs.
                var folder = FileSystemPath.Parse("/folder-" + Guid.NewGuid().ToString("N") + "/");
                drive.CreateDirectory(folder);
                // The apostrophe and spaces give a name that has to come back from the listing
                // unchanged.
                var file = folder.AppendFile("it's a file.txt");
                using (var stream = drive.CreateFile(file))
                    stream.Write(Encoding.UTF8.GetBytes("drive content"));

                Assert.Contains(folder.Path, drive.GetEntities(FileSystemPath.Root).Select(p => p.Path));
                // The second listing of the account root goes through its cached entry.
                Assert.Contains(folder.Path, drive.GetEntities(FileSystemPath.Root).Select(p => p.Path));
                // The folder must hold exactly the one file, compared ordinally.
                Assert.Equal(new[] { file.Path }, drive.GetEntities(folder).Select(p => p.Path).ToArray(), StringComparer.Ordinal);
                // 13 is the UTF-8 byte count of "drive content", which is all ASCII.
                Assert.Equal(13, drive.GetInfo(file, true).Length);
                Assert.Equal("drive content", ReadAll(drive.OpenFileRead(file)));

                // Writing or creating a file of a name that is taken replaces its content.
                var written = DateTime.UtcNow;
                using (var stream = drive.OpenFileWrite(file))
                    stream.Write(Encoding.UTF8.GetBytes("new content"));
                // The stamp is taken just before the write, so the file's time must be no earlier;
                // .Value throws if no time is reported.
                Assert.True(drive.GetInfo(file, true).LastWriteTimeUtc.Value.ToUniversalTime() >= written);
                using (var stream = drive.CreateFile(file))
                    stream.Write(Encoding.UTF8.GetBytes("newest content"));
                // The second CreateFile must replace the file rather than add another entry of the
                // same name, so the listing still holds one path.
                Assert.Equal(new[] { file.Path }, drive.GetEntities(folder).Select(p => p.Path).ToArray(), StringComparer.Ordinal);

                // Other instances read and delete it without having looked it up.
                using (var other = new GDriveFileSystem(new Uri("gdrive2://" + DriveStandInFixture.Account + "/")))
                    Assert.Equal("newest content", ReadAll(other.OpenFileRead(file)));
                // This instance deletes by path without having listed the folder first, and Exists
                // must then report false.
                using (var other = new GDriveFileSystem(new Uri("gdrive2://" + DriveStandInFixture.Account + "/")))
                {
                    other.Delete(file);
                    Assert.False(other.Exists(file));
                }
                // The first instance must see the deletion made by the other instance.
                Assert.Empty(drive.GetEntities(folder));
            }
        }

        [Fact]
        public void DriveListingsHoldEveryPageAndRepeatedNames()
        {
            // Rooting the file system at a fresh subpath makes FileSystemPath.Root that folder, so
            // the count below sees only this test's entries.
            using (var drive = new GDriveFileSystem(new Uri("gdrive2://" + DriveStandInFixture.Account + "/many-" + Guid.NewGuid().ToString("N"))))
            {
                for (var i = 0; i < 101; i++)
                    drive.CreateDirectory(FileSystemPath.Root.AppendDirectory("folder " + i));
                // Creating "folder 0" again adds a second entry of that name instead of failing,
                // so the listing holds 101 + 1 = 102.
                drive.CreateDirectory(FileSystemPath.Root.AppendDirectory("folder 0"));
                Assert.Equal(102, drive.GetEntities(FileSystemPath.Root).Count);
            }
        }

        [Fact]
        public void DriveUriHelpersGiveChildAndParentPaths()
        {
            var root = new Uri("gdrive2://" + DriveStandInFixture.Account + "/");
            // Append on the root URI gives "/a", while ParentPath of "/a/b/" drops both the
            // trailing slash and the last segment to give "/a" as well.
            Assert.Equal("/a", EncFSFileProvider.GoogleDrive.Extender.Append(root, "a").AbsolutePath);
            Assert.Equal("/a", global::SharpFileSystem.GoogleDrive.Extender.ParentPath(new Uri(root, "/a/b/")).AbsolutePath);
        }

        [Fact]
        public void DriveProviderAnswersFromTheDrive()
        {
            var account = new Uri("gdrive2://" + DriveStandInFixture.Account + "/provider-" + Guid.NewGuid().ToString("N"));
            using (var provider = new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(account))
            {
                provider.CreateDirectory(EncFSPath.Parse("/d"));
                // The length 5 matches the byte count of "bytes".
                using (var stream = provider.OpenOutputStream(EncFSPath.Parse("/d/a"), 5))
                    stream.Write(Encoding.UTF8.GetBytes("bytes"));

                Assert.True(provider.IsDirectory(EncFSPath.Parse("/d")));
                Assert.False(provider.IsDirectory(EncFSPath.Parse("/d/a")));
                provider.Copy(EncFSPath.Parse("/d/a"), EncFSPath.Parse("/d/b"));
                Assert.Equal("bytes", ReadAll(provider.OpenInputStream(EncFSPath.Parse("/d/b"))));
                provider.Move(EncFSPath.Parse("/d/b"), EncFSPath.Parse("/d/c"));
                // After the move the source is gone, and a missing path gives null from
                // GetFileInfo instead of an exception, even under a missing folder.
                Assert.Null(provider.GetFileInfo(EncFSPath.Parse("/d/b")));
                Assert.False(provider.Exists(EncFSPath.Parse("/none/a")));
                Assert.Null(provider.GetFileInfo(EncFSPath.Parse("/none/a")));
            }
        }

        [Fact]
        public void VolumeOnDriveIsMadeAndOpenedAgain()
        {
            var account = new Uri("gdrive2://" + DriveStandInFixture.Account + "/vault-" + Guid.NewGuid().ToString("N"));
            // This block makes a new volume: it writes the default config under the password, then
            // stores one encrypted file.
            using (var provider = new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(account))
            using (var volume = new EncFSVolumeBuilder().WithFileProvider(() => provider).WithConfig(EncFSConfigFactory.CreateDefault())
                .WithPassword("drive password").WriteVolumeConfig().BuildVolume())
            {
                volume.CreateDirectory(EncFSPath.Parse("/docs"));
                var bytes = Encoding.UTF8.GetBytes("secret on drive");
                using (var stream = volume.CreateFile(EncFSPath.Parse("/docs/note.txt")).OpenOutputStream(bytes.Length))
                    stream.Write(bytes);
            }
            // Without WithConfig the builder reads the config written above, so only the password
            // is needed, and listings come back as the plain names.
            using (var provider = new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(account))
            using (var volume = new EncFSVolumeBuilder().WithFileProvider(() => provider).WithPassword("drive password").BuildVolume())
            {
                Assert.Equal(new[] { "docs" }, volume.RootDir.List());
                Assert.Equal(new[] { "note.txt" }, volume.GetFile(EncFSPath.Parse("/docs")).List());
                Assert.Equal("secret on drive", ReadAll(volume.OpenInputStreamForPath(EncFSPath.Parse("/docs/note.txt"))));
            }
        }
    }
}
