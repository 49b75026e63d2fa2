/*
 * Defines how the rest of the code reaches a volume's stored tree, and provides a version backed
 * by a local folder. Every EncFSPath passed in is a stored path; EncFSLocalFileProvider maps it
 * under its root with GetFullPath and hands it to System.IO, and EncFSFileInfo carries the result
 * of each lookup. The local provider also gives out the name-coding strategy for each folder,
 * which EncFSCrypto.EncodePath uses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EncFS {
  /// <summary>
  /// An entry of the stored tree of a volume, as a provider sees it.
  /// </summary>
  public interface IEncFSFileInfo {
    bool IsDirectory { get; }
    DateTime LastModifiedUtc { get; }
    string Name { get; }
    EncFSPath ParentPath { get; }
    EncFSPath Path { get; }
    long Size { get; }
  }

  /// <summary>
  /// Holds the stored tree of a volume. Every path it is given is a stored path.
  /// </summary>
  public interface IEncFSFileProvider {
    void Init(EncFSVolume volume);
    string GetFullPath(EncFSPath srcPath);
    bool IsDirectory(EncFSPath srcPath);
    bool Exists(EncFSPath srcPath);
    IEncFSFileInfo GetFileInfo(EncFSPath srcPath);
    List<IEncFSFileInfo> ListFiles(EncFSPath dirPath);
    void Move(EncFSPath srcPath, EncFSPath dstPath);
    void Delete(EncFSPath srcPath);
    void CreateDirectory(EncFSPath dirPath);
    IEncFSFileInfo CreateFile(EncFSPath dstFilePath);
    void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath);
    Stream OpenInputStream(EncFSPath srcFilePath);
    Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength);
  }

  public class EncFSFileInfo : IEncFSFileInfo {
    public EncFSFileInfo(EncFSPath path, bool isDirectory, DateTime lastModifiedUtc, long size) {
      Path = path;
      IsDirectory = isDirectory;
      LastModifiedUtc = lastModifiedUtc;
      Size = size;
    }

    public bool IsDirectory { get; private set; }
    public DateTime LastModifiedUtc { get; private set; }
    public EncFSPath Path { get; private set; }
    public long Size { get; private set; }

    public string Name {
      // The root has no last component, so its name is the empty string.
      get { return Path.IsRoot ? string.Empty : Path.LastComponent; }
    }

    public EncFSPath ParentPath {
      get { return Path.ParentPath; }
    }
  }

  /// <summary>
  /// The stored tree of a volume in a local folder.
  /// </summary>
  public class EncFSLocalFileProvider : IEncFSFileProvider, IFilenameEncryptionStrategyProvider, IDisposable {
    private readonly DirectoryInfo _rootPath;

    public EncFSLocalFileProvider(DirectoryInfo rootPath) {
      _rootPath = rootPath;
    }

    public void Init(EncFSVolume volume) {}

    /// <summary>
    /// Delegates to FilenameStrategy; volumePath is the plain folder whose entries are being named.
    /// </summary>
    public IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath) {
      return FilenameStrategy.ForEncryption(volume, volumePath);
    }

    public IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath) {
      return FilenameStrategy.ForDecryption(volume, volumePath);
    }

    public string GetFullPath(EncFSPath srcPath) {
      // Starts from the root folder's full path and applies Path.Combine for each component, so
      // ["x","y"] becomes root/x/y and the root path maps to the root folder itself.
      return srcPath.Components.Aggregate(_rootPath.FullName, Path.Combine);
    }

    public bool IsDirectory(EncFSPath srcPath) {
      return Directory.Exists(GetFullPath(srcPath));
    }

    public bool Exists(EncFSPath srcPath) {
      var fullPath = GetFullPath(srcPath);
      return File.Exists(fullPath) || Directory.Exists(fullPath);
    }

    public IEncFSFileInfo GetFileInfo(EncFSPath srcPath) {
      var fullPath = GetFullPath(srcPath);
      // Folders are checked first and report size 0. A path that is neither a folder nor a file
      // throws FileNotFoundException carrying the full path.
      if (Directory.Exists(fullPath)) {
        return new EncFSFileInfo(srcPath, true, Directory.GetLastWriteTimeUtc(fullPath), 0);
      }
      var file = new FileInfo(fullPath);
      if (!file.Exists) {
        throw new FileNotFoundException("'" + srcPath + "' does not exist", fullPath);
      }
      return new EncFSFileInfo(srcPath, false, file.LastWriteTimeUtc, file.Length);
    }

    public List<IEncFSFileInfo> ListFiles(EncFSPath dirPath) {
      // Each entry is looked up again through GetFileInfo, so the listed paths stay stored paths
      // under dirPath. An entry removed between the listing and the lookup throws.
      return new DirectoryInfo(GetFullPath(dirPath)).EnumerateFileSystemInfos()
        .Select(entry => GetFileInfo(dirPath.Append(entry.Name)))
        .ToList();
    }

    public void Move(EncFSPath srcPath, EncFSPath dstPath) {
      // Whether to treat the source as a folder or a file depends on what exists there now. A
      // missing source is treated as a file, so File.Move reports the error.
      if (IsDirectory(srcPath)) {
        Directory.Move(GetFullPath(srcPath), GetFullPath(dstPath));
      } else {
        File.Move(GetFullPath(srcPath), GetFullPath(dstPath));
      }
    }

    public void Delete(EncFSPath srcPath) {
      if (IsDirectory(srcPath)) {
        // Directory.Delete without recursion removes only empty folders and throws otherwise.
        Directory.Delete(GetFullPath(srcPath));
      } else {
        File.Delete(GetFullPath(srcPath));
      }
    }

    public void CreateDirectory(EncFSPath dirPath) {
      Directory.CreateDirectory(GetFullPath(dirPath));
    }

    public IEncFSFileInfo CreateFile(EncFSPath dstFilePath) {
      // Refuses any existing entry, file or folder. It then creates an empty file and closes it at
      // once, before reading its info.
      if (Exists(dstFilePath)) {
        throw new IOException("File already exists");
      }
      File.Create(GetFullPath(dstFilePath)).Dispose();
      return GetFileInfo(dstFilePath);
    }

    public void Copy(EncFSPath srcFilePath, EncFSPath dstFilePath) {
      // An existing destination is overwritten.
      File.Copy(GetFullPath(srcFilePath), GetFullPath(dstFilePath), true);
    }

    public Stream OpenInputStream(EncFSPath srcFilePath) {
      // Other readers are allowed while the file is open, but writers are not.
      return new FileStream(GetFullPath(srcFilePath), FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    public Stream OpenOutputStream(EncFSPath dstFilePath, long outputLength) {
      // FileMode.Create truncates an existing file.
      return new FileStream(GetFullPath(dstFilePath), FileMode.Create, FileAccess.Write);
    }

    public void Dispose() {}
  }
}
