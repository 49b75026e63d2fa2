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
        private static string ReadAll(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        [Fact]
        public void DriveFileSystemCreatesListsReadsAndDeletes()
        {
            using (var drive = new GDriveFileSystem(new Uri("gdrive2://" + DriveStandInFixture.Account + "/")))
            {
                var folder = FileSystemPath.Parse("/folder-" + Guid.NewGuid().ToString("N") + "/");
                drive.CreateDirectory(folder);
                var file = folder.AppendFile("it's a file.txt");
                using (var stream = drive.CreateFile(file))
                    stream.Write(Encoding.UTF8.GetBytes("drive content"));

                Assert.Contains(folder.Path, drive.GetEntities(FileSystemPath.Root).Select(p => p.Path));
                // The second listing of the account root goes through its cached entry.
                Assert.Contains(folder.Path, drive.GetEntities(FileSystemPath.Root).Select(p => p.Path));
                Assert.Equal(new[] { file.Path }, drive.GetEntities(folder).Select(p => p.Path).ToArray(), StringComparer.Ordinal);
                Assert.Equal(13, drive.GetInfo(file, true).Length);
                Assert.Equal("drive content", ReadAll(drive.OpenFileRead(file)));

                drive.Delete(file);
                Assert.False(drive.Exists(file));
                Assert.Empty(drive.GetEntities(folder));
            }
        }

        [Fact]
        public void VolumeOnDriveIsMadeAndOpenedAgain()
        {
            var account = new Uri("gdrive2://" + DriveStandInFixture.Account + "/vault-" + Guid.NewGuid().ToString("N"));
            using (var provider = new EncFSFileProviderForGoogleDriveBehindSharpFileSystem(account))
            using (var volume = new EncFSVolumeBuilder().WithFileProvider(() => provider).WithConfig(EncFSConfigFactory.CreateDefault())
                .WithPassword("drive password").WriteVolumeConfig().BuildVolume())
            {
                volume.CreateDirectory(EncFSPath.Parse("/docs"));
                var bytes = Encoding.UTF8.GetBytes("secret on drive");
                using (var stream = volume.CreateFile(EncFSPath.Parse("/docs/note.txt")).OpenOutputStream(bytes.Length))
                    stream.Write(bytes);
            }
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
