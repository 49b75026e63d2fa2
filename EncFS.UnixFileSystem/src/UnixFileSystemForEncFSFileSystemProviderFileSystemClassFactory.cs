/*
 * Builds a separate file system for each FTP account, all of them sharing the single volume passed
 * in. The root is rootPath, or, when per-user folders are enabled, rootPath combined with the
 * user's identity name, or "anonymous" for anonymous users. A missing root directory is created in
 * the volume before the file system is built on it.
 */
using System.IO;
using System.Threading.Tasks;

using FubarDev.FtpServer;
using FubarDev.FtpServer.AccountManagement;
using FubarDev.FtpServer.FileSystem;

namespace EncFS.UnixFileSystem
{
    public class UnixFileSystemForEncFSFileSystemProviderFileSystemClassFactory : IFileSystemClassFactory {

      private readonly string rootPath;
      private readonly bool useUserIdAsSubFolder;
      private readonly EncFSVolume volume;

      public UnixFileSystemForEncFSFileSystemProviderFileSystemClassFactory(string rootPath, EncFSVolume volume) : this(rootPath, false, volume) {
      }

      public UnixFileSystemForEncFSFileSystemProviderFileSystemClassFactory(string rootPath, bool useUserIdAsSubFolder, EncFSVolume volume) {
          this.rootPath = rootPath;
          this.useUserIdAsSubFolder = useUserIdAsSubFolder;
          this.volume = volume;
      }
      public bool AllowNonEmptyDirectoryDelete { get; set; }
      public Task<IUnixFileSystem> Create(IAccountInformation accountInformation) {
          var path = rootPath;
          var userId = accountInformation.FtpUser.Identity?.Name;
          if (useUserIdAsSubFolder) {
              if (accountInformation.FtpUser.IsAnonymous()) {
                  userId = "anonymous";
              }
                // With Unix separators, "/data" and "anonymous" combine to "/data/anonymous".
                path = Path.Combine(path, userId);
          }
          var root = EncFSPath.Parse(path);
          // Creating the root here lets the file system constructor find it when it builds its
          // root entry.
          if (!volume.PathExists(root)) {
              volume.CreateDirectory(root);
          }
          return Task.FromResult<IUnixFileSystem>(new EncFSVolumeToIUnixFileSystem(volume, root));
      }
    }
}
