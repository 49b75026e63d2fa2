using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Claims;
using System.Text;
using System.Threading;
using EncFS.UnixFileSystem;
using EncFSLocalFtpServer;
using FubarDev.FtpServer.AccountManagement;
using FluentFTP;
using Xunit;

namespace EncFS.Tests
{
    [Collection("Drive")]
    public class FtpServerTests : IClassFixture<DriveStandInFixture>
    {
        /// <summary>
        /// The password callback always returns the given password. A null config gives a null
        /// settings URI, and create lets the mounter make a new volume.
        /// </summary>
        private static EncFSFTPMounter Mounter(int port, string uri, string password, bool create = false, string config = null)
        {
            return new EncFSFTPMounter((uint)port, new Uri(uri), () => password, config == null ? null : new Uri(config), create);
        }

        private static FtpClient Connect(int port)
        {
            var client = new FtpClient("127.0.0.1", "anonymous", "test@example.com", port);
            client.Connect();
            return client;
        }

        /// <summary>
        /// Sorted ordinally so the expected arrays need not follow the server's listing order.
        /// </summary>
        private static string[] Names(FtpClient client, string path)
        {
            return client.GetListing(path).Select(i => i.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        private static string Download(FtpClient client, string path)
        {
            // DownloadBytes reports success through its return value, so a failed download fails
            // the assertion instead of giving empty text.
            Assert.True(client.DownloadBytes(out var bytes, path));
            return Encoding.UTF8.GetString(bytes);
        }

        private static bool Listens(int port)
        {
            // A refused connection throws SocketException, which means nothing is listening on the
            // port. This is used to check that a server has released its port.
            try
            {
                using (new TcpClient("127.0.0.1", port))
                    return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Mount must return true before a client can list decrypted names and download.
        /// </summary>
        [Fact]
        public void ServesAVolumeWithPlainNames()
        {
            var port = DriveStandInFixture.FreePort();
            using (var mounter = Mounter(port, "file://" + TestData.CopyVolume("standard"), TestData.Password))
            {
                Assert.True(mounter.Mount());
                using (var client = Connect(port))
                {
                    Assert.Equal(new[] { "docs", "hello.txt", "long.txt" }, Names(client, "/"));
                    Assert.Equal(new[] { "deeper", "inner.txt" }, Names(client, "/docs"));
                    Assert.Equal(TestData.LongText(), Download(client, "/long.txt"));
                    // A resumed download starts at its restart position.
                    using (var stream = client.OpenRead("/long.txt", FtpDataType.Binary, 2995, true))
                    using (var reader = new StreamReader(stream))
                        Assert.Equal(TestData.LongText().Substring(2995), reader.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Carries only the principal. User and MembershipProvider are null, so the factory must
        /// get the user from FtpUser alone.
        /// </summary>
        private class Account : FubarDev.FtpServer.IAccountInformation
        {
            public Account(ClaimsPrincipal user)
            {
                FtpUser = user;
            }

            public FubarDev.FtpServer.AccountManagement.IFtpUser User => null;
            public ClaimsPrincipal FtpUser { get; }
            public FubarDev.FtpServer.AccountManagement.IMembershipProvider MembershipProvider => null;
        }

        /// <summary>
        /// With these factory arguments each account gets its own folder in the volume. The named
        /// user's folder is named after that user, and the anonymous principal's folder is
        /// /anonymous, not its e-mail address.
        /// </summary>
        [Fact]
        public void UsersGetTheirOwnFoldersWhenAsked()
        {
            using (var volume = new EncFSVolumeBuilder().WithFileProvider(() => new EncFSLocalFileProvider(new DirectoryInfo(TestData.CopyVolume("standard")))).WithPassword(TestData.Password).BuildVolume())
            {
                var factory = new UnixFileSystemForEncFSFileSystemProviderFileSystemClassFactory("/", true, volume);
                // .Result and .Wait block on the async calls, which keeps the test synchronous.
                var bob = factory.Create(new Account(new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, "bob") }, "test")))).Result;
                var anonymous = factory.Create(new Account(AnonymousMembershipProvider.CreateAnonymousPrincipal("guest@example.com"))).Result;
                bob.CreateAsync(bob.Root, "mine.txt", new MemoryStream(Encoding.UTF8.GetBytes("bob's")), CancellationToken.None).Wait();

                Assert.Equal(new[] { "mine.txt" }, bob.GetEntriesAsync(bob.Root, CancellationToken.None).Result.Select(e => e.Name));
                // The anonymous root is empty, so it does not show the other user's file.
                Assert.Empty(anonymous.GetEntriesAsync(anonymous.Root, CancellationToken.None).Result);
                Assert.True(volume.PathExists(EncFSPath.Parse("/bob/mine.txt")));
                Assert.True(volume.PathExists(EncFSPath.Parse("/anonymous")));
            }
        }

        [Fact]
        public void ReadsSettingsOutsideTheVolumeFolder()
        {
            var port = DriveStandInFixture.FreePort();
            var folder = TestData.CopyVolume("paranoia");
            var settings = Path.Combine(TestData.NewFolder(), "settings.xml");
            System.IO.File.Move(Path.Combine(folder, ".encfs6.xml"), settings);
            using (var mounter = Mounter(port, "file://" + folder, TestData.Password, config: "file://" + settings))
            {
                Assert.True(mounter.Mount());
                using (var client = Connect(port))
                {
                    Assert.Equal(new[] { "docs", "hello.txt", "long.txt" }, Names(client, "/"));
                    Assert.Equal("hello world\n", Download(client, "/hello.txt"));
                }
            }
        }

        [Fact]
        public void UploadedAndReplacedFilesAreEncryptedOnDisk()
        {
            var port = DriveStandInFixture.FreePort();
            var folder = TestData.CopyVolume("standard");
            using (var mounter = Mounter(port, "file://" + folder, TestData.Password))
            {
                mounter.Mount();
                using (var client = Connect(port))
                {
                    client.UploadBytes(Encoding.UTF8.GetBytes("first upload"), "/docs/up.txt");
                    // The second, longer upload overwrites the first, and the download must give
                    // only the new text.
                    client.UploadBytes(Encoding.UTF8.GetBytes("second, longer upload"), "/docs/up.txt", FtpRemoteExists.Overwrite);
                    Assert.Equal("second, longer upload", Download(client, "/docs/up.txt"));
                }
            }
            // After the mounter is disposed, every stored file is searched: no path may contain
            // up.txt, and no content may contain upload.
            var stored = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            Assert.DoesNotContain(stored, f => f.Contains("up.txt"));
            Assert.DoesNotContain(stored, f => System.IO.File.ReadAllText(f).Contains("upload"));
        }

        [Fact]
        public void FoldersAreMadeRenamedAndDeleted()
        {
            var port = DriveStandInFixture.FreePort();
            using (var mounter = Mounter(port, "file://" + TestData.CopyVolume("paranoia"), TestData.Password))
            {
                mounter.Mount();
                using (var client = Connect(port))
                {
                    client.CreateDirectory("/made");
                    // A file is moved into a new folder and a non-empty folder is renamed. Their
                    // contents must still decrypt at the new paths.
                    client.Rename("/hello.txt", "/made/hi.txt");
                    client.Rename("/docs", "/papers");
                    Assert.Equal(new[] { "long.txt", "made", "papers" }, Names(client, "/"));
                    Assert.Equal("hello world\n", Download(client, "/made/hi.txt"));
                    Assert.Equal("inner file\n", Download(client, "/papers/inner.txt"));

                    client.DeleteFile("/made/hi.txt");
                    // Sends a raw RMD on /papers, which still holds inner.txt and deeper. The
                    // listing afterwards must not show it, so the server removes a non-empty
                    // folder.
                    Assert.True(client.Execute("RMD /papers").Success);
                    Assert.Equal(new[] { "long.txt", "made" }, Names(client, "/"));
                    Assert.Empty(Names(client, "/made"));
                }
            }
        }

        [Fact]
        public void CreatesOnlyWhenAskedAndRefusesBadPasswords()
        {
            var port = DriveStandInFixture.FreePort();
            var uri = "file://" + TestData.NewFolder();
            // Without create, an empty folder is refused with an ApplicationException whose
            // message names --create.
            using (var mounter = Mounter(port, uri, "new"))
                Assert.Contains("--create", Assert.Throws<ApplicationException>(() => mounter.Mount()).Message);
            // An empty password makes Mount return false.
            using (var mounter = Mounter(port, uri, ""))
                Assert.False(mounter.Mount());
            // Each mounter is disposed before the next one uses the same port.
            using (var mounter = Mounter(port, uri, "new", true))
            {
                Assert.True(mounter.Mount());
                using (var client = Connect(port))
                {
                    client.UploadBytes(Encoding.UTF8.GetBytes("in a new volume"), "/a.txt");
                    Assert.Equal("in a new volume", Download(client, "/a.txt"));
                }
            }
            // Once the volume exists, a wrong password must throw and leave no server listening.
            using (var mounter = Mounter(port, uri, "wrong"))
            {
                Assert.Throws<EncFSInvalidPasswordException>(() => mounter.Mount());
                Assert.False(Listens(port));
            }
        }

        [Fact]
        public void UmountFreesThePort()
        {
            var port = DriveStandInFixture.FreePort();
            using (var mounter = Mounter(port, "file://" + TestData.CopyVolume("standard"), TestData.Password))
            {
                mounter.Mount();
                Assert.True(Listens(port));
                // Umount returns true, and the port then stops accepting connections.
                Assert.True(mounter.Umount());
                Assert.False(Listens(port));
            }
        }

        [Theory]
        [InlineData("gdrive2")]
        [InlineData("gdrive")]
        public void ServesAVolumeInADriveAccount(string scheme)
        {
            var port = DriveStandInFixture.FreePort();
            var uri = scheme + "://" + DriveStandInFixture.Account + "/vault-" + Guid.NewGuid().ToString("N");
            // Snapshot of the temp folder's files that match tmp*.tmp, the pattern
            // Path.GetTempFileName uses. It is compared again at the end.
            var temporary = Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp");
            using (var mounter = Mounter(port, uri, "drive", true))
            {
                Assert.True(mounter.Mount());
                using (var client = Connect(port))
                {
                    client.CreateDirectory("/docs");
                    client.UploadBytes(Encoding.UTF8.GetBytes("on the drive"), "/docs/note.txt");
                    Assert.Equal(new[] { "note.txt" }, Names(client, "/docs"));
                    Assert.Equal("on the drive", Download(client, "/docs/note.txt"));
                    // Renaming the folder must keep its file readable at the new path.
                    client.Rename("/docs", "/papers");
                    Assert.Equal("on the drive", Download(client, "/papers/note.txt"));
                }
            }
            // The uploads leave no temporary file behind.
            Assert.Equal(temporary, Directory.GetFiles(Path.GetTempPath(), "tmp*.tmp"));
        }
    }
}
