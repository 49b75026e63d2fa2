/*
 * Exercises EncFSVolume directly over local folders. It covers opening volumes made by encfs,
 * refusing bad passwords, bad settings and unsupported algorithms, and detecting a changed block.
 * It also covers writing a new volume, moving and deleting paths, and round-tripping names with
 * each name algorithm. Most tests go through the Open, ReadText, WriteText and Names helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace EncFS.Tests
{
    public class EncFSCoreTests
    {
        /// <summary>
        /// The refusal tests expect their exceptions from this call, so the builder checks the
        /// password and the settings while building.
        /// </summary>
        private static EncFSVolume Open(string folder, string password)
        {
            return new EncFSVolumeBuilder()
                .WithFileProvider(() => new EncFSLocalFileProvider(new DirectoryInfo(folder)))
                .WithPassword(password)
                .BuildVolume();
        }

        private static string ReadText(EncFSVolume volume, string path)
        {
            // StreamReader decodes as UTF-8 by default, and disposing it also closes the volume's
            // stream.
            using (var reader = new StreamReader(volume.OpenInputStreamForPath(EncFSPath.Parse(path))))
                return reader.ReadToEnd();
        }

        private static void WriteText(EncFSVolume volume, EncFSPath path, string text)
        {
            // The byte count is needed first because OpenOutputStream takes the length up front.
            // An empty string gives 0 bytes, as used for empty.txt.
            var bytes = Encoding.UTF8.GetBytes(text);
            // An existing file is rewritten through GetFile; otherwise the file is created first.
            var file = volume.PathExists(path) ? volume.GetFile(path) : volume.CreateFile(path);
            using (var stream = file.OpenOutputStream(bytes.Length))
                stream.Write(bytes, 0, bytes.Length);
        }

        private static string[] Names(EncFSVolume volume, string path)
        {
            // Ordinal sorting makes the expected arrays independent of listing order and culture.
            // The names are the decrypted ones.
            return volume.ListFilesForPath(EncFSPath.Parse(path)).Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Both settings variants must list, read and size the same plaintext.
        /// </summary>
        [Theory]
        [InlineData("standard")]
        [InlineData("paranoia")]
        public void OpensVolumesMadeByEncfs(string name)
        {
            using (var volume = Open(TestData.CopyVolume(name), TestData.Password))
            {
                Assert.Equal(new[] { "docs", "hello.txt", "long.txt" }, Names(volume, "/"));
                Assert.Equal(new[] { "deeper", "inner.txt" }, Names(volume, "/docs"));
                Assert.Equal("hello world\n", ReadText(volume, "/hello.txt"));
                Assert.Equal(TestData.LongText(), ReadText(volume, "/long.txt"));
                // Length is the plaintext length, 3000, matching the decrypted long text.
                Assert.Equal(3000, volume.GetFile(EncFSPath.Parse("/long.txt")).Length);
                Assert.Equal("deep", ReadText(volume, "/docs/deeper/deep.txt"));
            }
        }
            /// <summary>
            /// Uses one folder throughout. A wrong password comes first. Then the settings file is
            /// overwritten with text that is not XML, and then with XML under another root element.
            /// Both settings cases must throw EncFSInvalidConfigException, not a password error.
            /// </summary>
            [Fact]
        public void WrongPasswordAndInvalidSettingsAreRefused()
        {
            var folder = TestData.CopyVolume("standard");
            Assert.Throws<EncFSInvalidPasswordException>(() => Open(folder, "not the password"));
            System.IO.File.WriteAllText(Path.Combine(folder, ".encfs6.xml"), "this is not xml");
            Assert.Throws<EncFSInvalidConfigException>(() => Open(folder, TestData.Password));
            System.IO.File.WriteAllText(Path.Combine(folder, ".encfs6.xml"), "<other><cfg/></other>");
            Assert.Throws<EncFSInvalidConfigException>(() => Open(folder, TestData.Password));
        }

        /// <summary>
        /// Flips the lowest bit of the byte ten from the end of the stored file for long.txt, for
        /// example index 90 of a 100-byte file. Reading must then throw EncFSChecksumException.
        /// </summary>
        [Fact]
        public void ChangedStoredBlockFailsItsMac()
        {
            var folder = TestData.CopyVolume("paranoia");
            using (var volume = Open(folder, TestData.Password))
            {
                // EncryptedName is joined directly to the volume folder, which works because
                // long.txt sits in the root.
                var stored = Path.Combine(folder, volume.GetFile(EncFSPath.Parse("/long.txt")).EncryptedName);
                var bytes = System.IO.File.ReadAllBytes(stored);
                bytes[bytes.Length - 10] ^= 1;
                System.IO.File.WriteAllBytes(stored, bytes);
                Assert.Throws<EncFSChecksumException>(() => ReadText(volume, "/long.txt"));
            }
        }

        /// <summary>
        /// Each write starts from the unchanged config text, so only one setting differs at a time:
        /// first the cipher name, then the name algorithm.
        /// </summary>
        [Fact]
        public void UnsupportedSettingsAreRefused()
        {
            var folder = TestData.CopyVolume("standard");
            var configPath = Path.Combine(folder, ".encfs6.xml");
            var config = System.IO.File.ReadAllText(configPath);
            System.IO.File.WriteAllText(configPath, config.Replace("ssl/aes", "ssl/blowfish"));
            Assert.Throws<EncFSUnsupportedException>(() => Open(folder, TestData.Password));
            System.IO.File.WriteAllText(configPath, config.Replace("nameio/block", "nameio/other"));
            Assert.Throws<EncFSUnsupportedException>(() => Open(folder, TestData.Password));
        }

        /// <summary>
        /// WriteVolumeConfig saves the default settings with the new password before the volume is
        /// built. The volume is disposed before it is reopened through Open.
        /// </summary>
        [Fact]
        public void NewVolumeIsWrittenAndReadBack()
        {
            var folder = TestData.NewFolder();
            Func<IEncFSFileProvider> provider = () => new EncFSLocalFileProvider(new DirectoryInfo(folder));
            using (var volume = new EncFSVolumeBuilder().WithFileProvider(provider).WithConfig(EncFSConfigFactory.CreateDefault())
                .WithPassword("new password").WriteVolumeConfig().BuildVolume())
            {
                volume.CreateDirectory(EncFSPath.Parse("/folder"));
                WriteText(volume, EncFSPath.Parse("/folder/a.txt"), TestData.LongText());
                WriteText(volume, EncFSPath.Parse("/empty.txt"), "");
            }
            Assert.True(EncFSVolume.IsEncFSVolume(new DirectoryInfo(folder)));
            // No stored folder may carry the plain name folder.
            Assert.DoesNotContain("folder", Directory.GetDirectories(folder).Select(Path.GetFileName));
            using (var volume = Open(folder, "new password"))
            {
                Assert.Equal(new[] { "empty.txt", "folder" }, Names(volume, "/"));
                Assert.Equal(TestData.LongText(), ReadText(volume, "/folder/a.txt"));
                Assert.Equal("", ReadText(volume, "/empty.txt"));
            }
        }

        /// <summary>
        /// Moves a folder, then moves a file into it, and checks that the contents still decrypt at
        /// the new paths. It then deletes the moved folder recursively and checks that the
        /// remaining file still reads correctly.
        /// </summary>
        [Fact]
        public void RenamedFolderAndRecursiveDeleteLeaveTheRestReadable()
        {
            using (var volume = Open(TestData.CopyVolume("paranoia"), TestData.Password))
            {
                volume.MovePath(EncFSPath.Parse("/docs"), EncFSPath.Parse("/papers"));
                Assert.Equal(new[] { "hello.txt", "long.txt", "papers" }, Names(volume, "/"));
                Assert.Equal("inner file\n", ReadText(volume, "/papers/inner.txt"));
                Assert.Equal("deep", ReadText(volume, "/papers/deeper/deep.txt"));
                volume.MovePath(EncFSPath.Parse("/hello.txt"), EncFSPath.Parse("/papers/hi.txt"));
                Assert.Equal("hello world\n", ReadText(volume, "/papers/hi.txt"));

                volume.DeletePath(EncFSPath.Parse("/papers"), true);
                Assert.Equal(new[] { "long.txt" }, Names(volume, "/"));
                Assert.Equal(TestData.LongText(), ReadText(volume, "/long.txt"));
            }
        }

        /// <summary>
        /// Each name algorithm is given with its major and minor version numbers.
        /// </summary>
        [Theory]
        [InlineData("nameio/null", 1, 0)]
        [InlineData("nameio/block", 4, 0)]
        [InlineData("nameio/block32", 4, 0)]
        [InlineData("nameio/stream", 2, 1)]
        public void EachNameAlgorithmEncodesAndDecodes(string algorithm, int major, int minor)
        {
            var config = EncFSConfigFactory.CreateDefault();
            config.FilenameAlgorithm = new EncFSFilenameEncryptionAlgorithm(algorithm, major, minor);
            var folder = TestData.NewFolder();
            var provider = new EncFSLocalFileProvider(new DirectoryInfo(folder));
            // The provider is kept in a variable so its name strategies can be called directly for
            // the built volume.
            using (var volume = new EncFSVolumeBuilder().WithFileProvider(() => provider).WithConfig(config).WithPassword("pw").WriteVolumeConfig().BuildVolume())
            {
                var parent = EncFSPath.Parse("/some/folder");
                var stored = provider.GetFilenameEncryptionStrategy(volume.VolumeInfo, parent).Encrypt("a name.txt");
                Assert.Equal("a name.txt", provider.GetFilenameDecryptionStrategy(volume.VolumeInfo, parent).Decrypt(stored));
                // The checks below expect an encoded name that differs from the plain one, so
                // nameio/null stops here.
                if (algorithm == "nameio/null")
                    return;
                Assert.NotEqual("a name.txt", stored);
                // Replaces the fourth character with A, or with B when it already is A, so the
                // result always differs. For example, xyzAq becomes xyzBq.
                var changed = stored.Substring(0, 3) + (stored[3] == 'A' ? 'B' : 'A') + stored.Substring(4);
                // A changed name may fail either its checksum or its decoding, so either exception
                // is accepted. The message shows what was thrown, or null when nothing was.
                var ex = Record.Exception(() => provider.GetFilenameDecryptionStrategy(volume.VolumeInfo, parent).Decrypt(changed));
                Assert.True(ex is EncFSChecksumException || ex is EncFSCorruptDataException, ex?.ToString());
                Assert.Throws<EncFSCorruptDataException>(() => provider.GetFilenameDecryptionStrategy(volume.VolumeInfo, parent).Decrypt(stored + "*"));
                // The chained IV makes a name's encoding depend on the folders above it.
                Assert.NotEqual(stored, provider.GetFilenameEncryptionStrategy(volume.VolumeInfo, EncFSPath.Root).Encrypt("a name.txt"));
            }
        }
}
}
