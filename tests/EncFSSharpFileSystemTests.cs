/*
 * Exercises EncFSFileSystem, an IFileSystem layered over a PhysicalFileSystem that holds a volume.
 * It covers listing, info, reading, creating, settings read from a separate stream, and refusing a
 * wrong password. A trailing slash marks a folder path, as the asserted listings show.
 */
using System.IO;
using System.Linq;
using System.Text;
using EncFS.SharpFileSystem;
using SharpFileSystem;
using SharpFileSystem.FileSystems;
using Xunit;

namespace EncFS.Tests
{
    public class EncFSSharpFileSystemTests
    {
        private static string ReadText(IFileSystem fileSystem, string path)
        {
            using (var reader = new StreamReader(fileSystem.OpenFileRead(FileSystemPath.Parse(path))))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Returns full paths rather than names, sorted ordinally. Folders come back with a
        /// trailing slash, for example /docs/.
        /// </summary>
        private static string[] Names(IFileSystem fileSystem, string path)
        {
            return fileSystem.GetEntities(FileSystemPath.Parse(path)).Select(p => p.Path).OrderBy(p => p, System.StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void ListsInfoAndReadsAVolume()
        {
            var plain = new PhysicalFileSystem(TestData.NewFolder());
            var underlying = new PhysicalFileSystem(TestData.CopyVolume("standard"));
            // IsEncFSFileSystem is false for a folder without a volume and true for the volume
            // copy.
            Assert.False(EncFSFileSystem.IsEncFSFileSystem(plain));
            Assert.True(EncFSFileSystem.IsEncFSFileSystem(underlying));
            using (var fileSystem = new EncFSFileSystem(underlying, TestData.Password))
            {
                Assert.Equal(new[] { "/docs/", "/hello.txt", "/long.txt" }, Names(fileSystem, "/"));
                Assert.Equal(new[] { "/docs/deeper/", "/docs/inner.txt" }, Names(fileSystem, "/docs/"));

                // Length is the plaintext size, 3000. UnderlyingPath0 is the matching path in the
                // underlying file system, which must exist and carry an encrypted name.
                var info = fileSystem.GetInfo(FileSystemPath.Parse("/long.txt"), true);
                Assert.Equal(3000, info.Length);
                Assert.True(underlying.Exists(info.UnderlyingPath0));
                Assert.NotEqual("long.txt", info.UnderlyingPath0.EntityName);
                // Asked for without a trailing slash, /docs is still reported as a folder.
                Assert.True(fileSystem.GetInfo(FileSystemPath.Parse("/docs"), true).IsDirectory());

                Assert.Equal(TestData.LongText(), ReadText(fileSystem, "/long.txt"));
                Assert.Equal("inner file\n", ReadText(fileSystem, "/docs/inner.txt"));
            }
        }

        [Fact]
        public void CreatedFilesAndFoldersAreEncrypted()
        {
            var folder = TestData.CopyVolume("standard");
            using (var fileSystem = new EncFSFileSystem(new PhysicalFileSystem(folder), TestData.Password))
            {
                // The trailing slash makes this a folder path; the file path below has none.
                fileSystem.CreateDirectory(FileSystemPath.Parse("/new folder/"));
                using (var stream = fileSystem.CreateFile(FileSystemPath.Parse("/new folder/new.txt")))
                    stream.Write(Encoding.UTF8.GetBytes("written through SharpFileSystem"));

                Assert.Equal(new[] { "/new folder/new.txt" }, Names(fileSystem, "/new folder/"));
                Assert.Equal("written through SharpFileSystem", ReadText(fileSystem, "/new folder/new.txt"));
                // The plain folder name must not appear on disk.
                Assert.False(Directory.Exists(Path.Combine(folder, "new folder")));
                var stored = fileSystem.GetInfo(FileSystemPath.Parse("/new folder/new.txt"), true).UnderlyingPath0;
                // The stored path is rooted and no part of it contains new, so the folder's name
                // is encrypted as well as the file's.
                Assert.StartsWith("/", stored.Path);
                Assert.DoesNotContain("new", stored.Path);
                // Trimming the leading slash maps the stored path onto the physical folder. The
                // raw contents there must not be the written text.
                Assert.NotEqual("written through SharpFileSystem", System.IO.File.ReadAllText(Path.Combine(folder, stored.Path.TrimStart('/'))));
            }
        }

        [Fact]
        public void OpensWithSettingsFromElsewhere()
        {
            var folder = TestData.CopyVolume("standard");
            var settings = Path.Combine(TestData.NewFolder(), "external.xml");
            // With the settings moved away, the folder alone is no longer recognised, so the
            // settings are passed to the constructor as a stream.
            System.IO.File.Move(Path.Combine(folder, ".encfs6.xml"), settings);
            var underlying = new PhysicalFileSystem(folder);
            Assert.False(EncFSFileSystem.IsEncFSFileSystem(underlying));
            using (var fileSystem = new EncFSFileSystem(underlying, TestData.Password, System.IO.File.OpenRead(settings)))
                Assert.Equal("hello world\n", ReadText(fileSystem, "/hello.txt"));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var underlying = new PhysicalFileSystem(TestData.CopyVolume("standard"));
            // The password is checked in the constructor.
            Assert.Throws<EncFSInvalidPasswordException>(() => new EncFSFileSystem(underlying, "wrong"));
        }
    }
}
