/*
 * Exercises the browser's folder and file objects over test volumes: folders start locked, unlock
 * with the volume password, list decrypted names, import plain files with CopyFrom and export
 * decrypted ones with CopyTo. The constructor sets a static provider factory on
 * EncFSVolumeBuilder, and xUnit makes a new instance for each test, so the factory is set again
 * before every test. Source writes a plain file to import. Export copies a file out, checks that a
 * second copy to the same place is refused, and returns the text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EncFSBrowser.DataObjects;
using EncFSRemoteFileProvider;
using SharpFileSystem;
using SharpFileSystem.FileSystems;
using Xunit;
using IOFile = System.IO.File;

namespace EncFS.Tests
{
    /// <summary>
    /// The browser's data objects, with the provider factory that App.OnStartup sets for plain
    /// folder paths.
    /// </summary>
    public class BrowserTests
    {
        /// <summary>
        /// This maps a volume's root path to an EncFSCombinedProvider over that folder. Because the
        /// factory is static, it stays set for any later code in the process.
        /// </summary>
        public BrowserTests()
        {
            EncFSVolumeBuilder.GetEncFSFileProvider = rootPath => new EncFSCombinedProvider(new DirectoryInfo(rootPath));
        }

        private static string Source(string text)
        {
            // Returns the path of a plain text file holding text, to be passed to CopyFrom as its
            // source.
            var path = Path.Combine(TestData.NewFolder(), "import.txt");
            IOFile.WriteAllText(path, text);
            return path;
        }

        private static string Export(EncFSBrowser.DataObjects.File file)
        {
            // The target is named after the file's Name, so the exported copy carries the
            // decrypted name.
            var target = Path.Combine(TestData.NewFolder(), file.Name);
            file.CopyTo(target);
            // Copying to the same target again must throw IOException, so every export also checks
            // that CopyTo does not overwrite an existing file.
            Assert.Throws<IOException>(() => file.CopyTo(target));
            return IOFile.ReadAllText(target);
        }

        /// <summary>
        /// A wrong password must throw EncFSInvalidPasswordException and leave the folder locked.
        /// The right password unlocks it, and the listings then show decrypted names.
        /// </summary>
        [Fact]
        public void VolumeFolderUnlocksWithItsPasswordOnly()
        {
            var root = new FileSystemFolder(new DirectoryInfo(TestData.CopyVolume("standard")));
            Assert.True(root.IsEncryptionRoot);
            Assert.True(root.IsLocked);
            Assert.Throws<EncFSInvalidPasswordException>(() => root.Unlock("wrong"));
            Assert.True(root.IsLocked);

            root.Unlock(TestData.Password);
            Assert.False(root.IsLocked);
            // Assert.Equal compares sequences in order, so ListFiles is expected to give hello.txt
            // before long.txt.
            Assert.Equal(new[] { "hello.txt", "long.txt" }, root.ListFiles().Select(f => f.Name));
            // The single subfolder must come back as an EncryptedFolder. Its UnderlyingPath
            // differs from its name, so the stored folder name is not the plain one.
            var docs = Assert.IsType<EncryptedFolder>(root.ListFolders().Single());
            Assert.Equal("docs", docs.Name);
            Assert.NotEqual("docs", docs.UnderlyingPath);
            Assert.Equal(new[] { "deeper" }, docs.ListFolders().Select(f => f.Name));
        }

        /// <summary>
        /// Imports into the root and into a subfolder, then checks that stored names are encrypted
        /// and that exporting gives back the imported text.
        /// </summary>
        [Fact]
        public void ImportEncryptsAndExportDecrypts()
        {
            var folder = TestData.CopyVolume("standard");
            var root = new FileSystemFolder(new DirectoryInfo(folder));
            root.Unlock(TestData.Password);
            var docs = root.ListFolders().Single();

            // CopyFrom returns the new file. Importing a second file under the same name must
            // throw IOException rather than replace the first.
            var imported = root.CopyFrom(Source("into the root"), "root.txt");
            Assert.Throws<IOException>(() => root.CopyFrom(Source("again"), "root.txt"));
            docs.CopyFrom(Source("into a folder"), "a.txt");
            docs.CopyFrom(Source("another one"), "b.txt");

            Assert.NotEqual("root.txt", imported.UnderlyingPath);
            // No file named root.txt may appear in the volume folder itself.
            Assert.False(IOFile.Exists(Path.Combine(folder, "root.txt")));
            Assert.Equal("into the root", Export(imported));
            var files = docs.ListFiles();
            // The names are sorted before comparing, so this check does not depend on listing
            // order. inner.txt was already in docs.
            Assert.Equal(new[] { "a.txt", "b.txt", "inner.txt" }, files.Select(f => f.Name).OrderBy(n => n));
            Assert.Equal("into a folder", Export(files.Single(f => f.Name == "a.txt")));

            // A source that may only be read is imported too.
            var readOnly = Source("read only");
            // chattr +i makes the source immutable: it can still be read but not written, renamed
            // or deleted. Setting the flag needs root rights and a file system that supports it;
            // otherwise Chattr fails the test.
            Chattr("+i", readOnly);
            try
            {
                // The same immutable source is imported as ro.txt into both the root and docs,
                // then exported back.
                foreach (var target in new Folder[] { root, docs })
                    Assert.Equal("read only", Export(target.CopyFrom(readOnly, "ro.txt")));
            }
            finally
            {
                // Cleared in finally, so the flag is removed even when an assertion fails and the
                // file can be deleted later.
                Chattr("-i", readOnly);
            }
        }

        /// <summary>
        /// Runs chattr with the flag and the path as separate arguments, waits for it to finish and
        /// asserts exit code 0.
        /// </summary>
        private static void Chattr(string flag, string path)
        {
            using (var chattr = Process.Start("chattr", new[] { flag, path }))
            {
                chattr.WaitForExit();
                Assert.Equal(0, chattr.ExitCode);
            }
        }

        /// <summary>
        /// After Lock, listing must throw InvalidOperationException, and locking an already locked
        /// folder must throw the same exception.
        /// </summary>
        [Fact]
        public void LockLocksTheVolumeAgain()
        {
            var root = new FileSystemFolder(new DirectoryInfo(TestData.CopyVolume("standard")));
            root.Unlock(TestData.Password);
            root.Lock();
            Assert.True(root.IsLocked);
            Assert.Throws<InvalidOperationException>(() => root.ListFiles());
            Assert.Throws<InvalidOperationException>(() => root.Lock());
        }

        /// <summary>
        /// Runs the same checks over two SharpFileSystemFolder sources on PhysicalFileSystem. One
        /// volume keeps its .encfs6.xml and is given null settings. The other has its .encfs6.xml
        /// moved to settings.xml, whose path is passed as the last argument.
        /// </summary>
        [Fact]
        public void SharpFileSystemSourcesUnlockListImportAndExport()
        {
            var plainVolume = TestData.CopyVolume("standard");
            var externalVolume = TestData.CopyVolume("standard");
            var settings = Path.Combine(TestData.NewFolder(), "settings.xml");
            IOFile.Move(Path.Combine(externalVolume, ".encfs6.xml"), settings);

            foreach (var source in new[]
            {
                new SharpFileSystemFolder(new PhysicalFileSystem(plainVolume), FileSystemPath.Root, "local (#FS)", null),
                new SharpFileSystemFolder(new PhysicalFileSystem(externalVolume), FileSystemPath.Root, "external (#FS)", settings),
            })
            {
                Assert.True(source.IsLocked);
                source.Unlock(TestData.Password);
                Assert.Equal(new[] { "hello.txt", "long.txt" }, source.ListFiles().Select(f => f.Name));
                var docs = source.ListFolders().Single();
                // docs is the only subfolder. The imported file is found again by listing, and its
                // UnderlyingPath must not be the plain name.
                docs.CopyFrom(Source("through SharpFileSystem"), "sharp.txt");
                var imported = docs.ListFiles().Single(f => f.Name == "sharp.txt");
                Assert.NotEqual("sharp.txt", imported.UnderlyingPath);
                Assert.Equal("through SharpFileSystem", Export(imported));
                // First() relies on the order asserted above, which puts hello.txt first.
                Assert.Equal("hello world\n", Export(source.ListFiles().First()));
            }
        }
    }
}
