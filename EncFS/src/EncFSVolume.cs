/*
 * Exposes an EncFS volume through plain paths: EncFSVolume encodes each plain path into its stored
 * form with the name strategies and hands it to an IEncFSFileProvider, which holds the encrypted
 * tree. EncFSFile pairs a plain path with the provider's entry for its stored path and forwards
 * listing and stream calls back to its volume. EncFSVolumeBuilder records a provider factory and
 * optional settings. Its PasswordBuilder opens the provider on first need, can write fresh
 * settings, builds the volume and then passes it to the provider's Init. Because stored names and
 * file headers can depend on the plain path, a move also rewrites what lies below or inside the
 * moved entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EncFS {
  /// <summary>
  /// An unlocked volume: plain paths in, stored paths to the provider that holds the stored tree.
  /// </summary>
  public sealed class EncFSVolume : IDisposable {
    /// <summary>
    /// The settings file sits at the root under this name and is opened on the provider without
    /// name encoding, as IsEncFSVolume and PasswordBuilder use the path as given.
    /// </summary>
    public static EncFSPath ConfigFileName { get; private set; }

    static EncFSVolume() {
      ConfigFileName = EncFSPath.Root.Append(".encfs6.xml");
    }

    private readonly IEncFSFileProvider _provider;
    private readonly IFilenameEncryptionStrategyProvider _strategies;

    public EncFSVolumeInfo VolumeInfo { get; private set; }

    /// <summary>
    /// Called by PasswordBuilder.BuildVolume, which then passes the new volume to the provider's
    /// Init.
    /// </summary>
    internal EncFSVolume(EncFSVolumeInfo volumeInfo, IEncFSFileProvider provider) {
      VolumeInfo = volumeInfo;
      _provider = provider;
      // A provider without strategies of its own gets those of the volume's name algorithm, which
      // the local provider gives without touching its folder.
      _strategies = provider as IFilenameEncryptionStrategyProvider ?? new EncFSLocalFileProvider(null);
    }

    /// <summary>
    /// Only checks that the settings file exists in the local folder; it neither reads nor parses
    /// it.
    /// </summary>
    public static bool IsEncFSVolume(DirectoryInfo directory) {
      return File.Exists(Path.Combine(directory.FullName, ConfigFileName.LastComponent));
    }

    public EncFSFile RootDir {
      get { return GetFile(EncFSPath.Root); }
    }

    private EncFSPath EncodePath(EncFSPath plainPath) {
      return EncFSCrypto.EncodePath(VolumeInfo, plainPath, _strategies);
    }

    public EncFSFile GetFile(EncFSPath path) {
      return GetFile(path, true);
    }

    /// <summary>
    /// A missing path gives null, or FileNotFoundException when it must exist.
    /// </summary>
    public EncFSFile GetFile(EncFSPath path, bool mustExist) {
      // Existence is judged on the stored path, so a plain path whose encoding names no stored
      // entry counts as missing.
      var storedPath = EncodePath(path);
      if (!_provider.Exists(storedPath)) {
        if (mustExist) {
          throw new FileNotFoundException("'" + path + "' does not exist");
        }
        return null;
      }
      return new EncFSFile(this, path, _provider.GetFileInfo(storedPath));
    }

    public bool PathExists(EncFSPath path) {
      return _provider.Exists(EncodePath(path));
    }

    public EncFSFile CreateFile(EncFSPath path) {
      return new EncFSFile(this, path, _provider.CreateFile(EncodePath(path)));
    }

    public EncFSFile CreateFile(EncFSPath folder, string name) {
      return CreateFile(folder.Append(name));
    }

    public void CreateDirectory(EncFSPath path) {
      _provider.CreateDirectory(EncodePath(path));
    }

    /// <summary>
    /// Lists the entries of a plain folder with their plain names; stored names that do not
    /// decode are left out.
    /// </summary>
    public EncFSFile[] ListFilesForPath(EncFSPath path) {
      // The decryption strategy is taken for this folder, because with chained name IVs a stored
      // name only decodes against the plain path of the folder that holds it.
      var strategy = _strategies.GetFilenameDecryptionStrategy(VolumeInfo, path);
      var files = new List<EncFSFile>();
      foreach (var info in _provider.ListFiles(EncodePath(path))) {
        try {
          // A stored name that fails to decode (corrupt data, bad checksum or I/O error) drops
          // only that entry, so a listing can hold fewer items than the stored folder.
          files.Add(new EncFSFile(this, path.Append(strategy.Decrypt(info.Name)), info));
        } catch (EncFSCorruptDataException) {
        } catch (EncFSChecksumException) {
        } catch (IOException) {
        }
      }
      return files.ToArray();
    }

    /// <summary>
    /// With chainedNameIV the names below a moved folder are encoded again, and with
    /// externalIVChaining the header of every file moved.
    /// </summary>
    public void MovePath(EncFSPath srcPath, EncFSPath dstPath) {
      // Both paths are encoded before the move, and the source's kind is read first because after
      // Move the stored source no longer exists.
      var storedSrc = EncodePath(srcPath);
      var storedDst = EncodePath(dstPath);
      var isDirectory = _provider.GetFileInfo(storedSrc).IsDirectory;
      _provider.Move(storedSrc, storedDst);
      // Files always go to RecodeHeader, which returns at once unless the header depends on the
      // path; folders are walked only when names chain on the path.
      if (!isDirectory) {
        RecodeHeader(srcPath, dstPath, storedDst);
      } else if (VolumeInfo.Config.ChainedNameIV) {
        RecodeChildren(srcPath, dstPath, storedDst);
      }
    }

    /// <summary>
    /// Walks a folder already moved to storedFolder: each child name is decoded against the old
    /// plain folder, where it was encoded, then encoded against the new one and renamed in place.
    /// </summary>
    private void RecodeChildren(EncFSPath oldFolder, EncFSPath newFolder, EncFSPath storedFolder) {
      var decryption = _strategies.GetFilenameDecryptionStrategy(VolumeInfo, oldFolder);
      var encryption = _strategies.GetFilenameEncryptionStrategy(VolumeInfo, newFolder);
      foreach (var info in _provider.ListFiles(storedFolder)) {
        string name;
        try {
          name = decryption.Decrypt(info.Name);
        } catch (EncFSException) {
          // An entry that does not decode keeps its old stored name, and nothing below it is
          // visited.
          continue;
        }
        var storedChild = storedFolder.Append(encryption.Encrypt(name));
        _provider.Move(info.Path, storedChild);
        if (info.IsDirectory) {
          // Recursion is given the child's new stored path, so a subfolder is renamed before its
          // own contents are.
          RecodeChildren(oldFolder.Append(name), newFolder.Append(name), storedChild);
        } else {
          RecodeHeader(oldFolder.Append(name), newFolder.Append(name), storedChild);
        }
      }
    }

    private void RecodeHeader(EncFSPath oldPath, EncFSPath newPath, EncFSPath storedPath) {
      // Only with both externalIVChaining and uniqueIV does the header depend on the path;
      // otherwise the stored bytes stay as they are.
      if (!VolumeInfo.Config.ExternalIVChaining || !VolumeInfo.Config.UniqueIV) {
        return;
      }
      byte[] stored;
      using (var input = _provider.OpenInputStream(storedPath))
      using (var buffer = new MemoryStream()) {
        // The whole stored file is read into memory, since it is written back in full once the
        // header has changed.
        input.CopyTo(buffer);
        stored = buffer.ToArray();
      }
      // A file shorter than one header, such as an empty one, has no header to rewrite.
      if (stored.Length < EncFSVolumeInfo.HeaderLength) {
        return;
      }
      // The file IV is recovered with the old path's external IV and encoded again with the new
      // path's; only the first HeaderLength bytes change, and the body is written back unchanged.
      var fileIV = EncFSFileCoding.DecodeHeader(VolumeInfo, stored.Take(EncFSVolumeInfo.HeaderLength).ToArray(), EncFSFileCoding.ExternalIV(VolumeInfo, oldPath));
      Buffer.BlockCopy(EncFSFileCoding.EncodeHeader(VolumeInfo, fileIV, EncFSFileCoding.ExternalIV(VolumeInfo, newPath)), 0, stored, 0, EncFSVolumeInfo.HeaderLength);
      // The stored length is passed so the provider knows the size before the write.
      using (var output = _provider.OpenOutputStream(storedPath, stored.Length)) {
        output.Write(stored, 0, stored.Length);
      }
    }

    /// <summary>
    /// With recursive, what is below a folder is deleted first.
    /// </summary>
    public void DeletePath(EncFSPath path, bool recursive) {
      DeleteStoredPath(EncodePath(path), recursive);
    }

    /// <summary>
    /// Works on stored paths taken from the listing, so entries whose names would not decode are
    /// deleted too; children go first so each folder is empty when it is deleted.
    /// </summary>
    private void DeleteStoredPath(EncFSPath storedPath, bool recursive) {
      // Without recursive, a folder is handed straight to the provider's Delete.
      if (recursive && _provider.GetFileInfo(storedPath).IsDirectory) {
        foreach (var info in _provider.ListFiles(storedPath)) {
          DeleteStoredPath(info.Path, true);
        }
      }
      _provider.Delete(storedPath);
    }

    public EncFSInputStream OpenInputStreamForPath(EncFSPath path) {
      var stored = _provider.OpenInputStream(EncodePath(path));
      // The plain path goes with the stream, since decoding may need it for the external IV.
      return new EncFSInputStream(VolumeInfo, stored, path);
    }

    internal EncFSOutputStream OpenOutputStreamForPath(EncFSPath path, EncFSPath storedPath, long plainLength) {
      // The provider is told the stored size before any byte is written, derived from the plain
      // length the caller states; the stored path is the one the file already holds, not encoded
      // again.
      var stored = _provider.OpenOutputStream(storedPath, VolumeInfo.GetEncryptedFileLength(plainLength));
      return new EncFSOutputStream(VolumeInfo, stored, path);
    }

    public void Dispose() {
      VolumeInfo.Dispose();
    }
  }

  /// <summary>
  /// A file or folder of a volume, with its plain path and the stored entry it was read from.
  /// </summary>
  public class EncFSFile {
    /// <summary>
    /// Taken once when the object is made, so IsDirectory, Length and the date do not follow later
    /// changes to the stored entry.
    /// </summary>
    private readonly IEncFSFileInfo _storedInfo;

    internal EncFSFile(EncFSVolume volume, EncFSPath path, IEncFSFileInfo storedInfo) {
      Volume = volume;
      Path = path;
      _storedInfo = storedInfo;
    }

    public EncFSVolume Volume { get; private set; }
    public EncFSPath Path { get; private set; }

    public string Name {
      // The root has no last component, so its plain and stored names are both empty.
      get { return Path.IsRoot ? string.Empty : Path.LastComponent; }
    }

    public string EncryptedName {
      get { return _storedInfo.Path.IsRoot ? string.Empty : _storedInfo.Path.LastComponent; }
    }

    public bool IsDirectory {
      get { return _storedInfo.IsDirectory; }
    }

    /// <summary>
    /// The plain length.
    /// </summary>
    public long Length {
      // Converts the stored size back to the plain size; folders report 0.
      get { return IsDirectory ? 0 : Volume.VolumeInfo.GetDecryptedFileLength(_storedInfo.Size); }
    }

    public DateTime LastModifiedUtc {
      get { return _storedInfo.LastModifiedUtc; }
    }

    public EncFSFile[] ListFiles() {
      return Volume.ListFilesForPath(Path);
    }

    public string[] List() {
      return ListFiles().Select(f => f.Name).ToArray();
    }

    public EncFSInputStream OpenInputStream() {
      return Volume.OpenInputStreamForPath(Path);
    }

    public EncFSOutputStream OpenOutputStream(long plainLength) {
      return Volume.OpenOutputStreamForPath(Path, _storedInfo.Path, plainLength);
    }
  }

  public class EncFSVolumeBuilder {
    /// <summary>
    /// Opens the provider for a root path given to WithRootPath; the browser sets its own.
    /// </summary>
    public static Func<string, IEncFSFileProvider> GetEncFSFileProvider { get; set; }

    static EncFSVolumeBuilder() {
      // By default a root path opens a local folder provider.
      GetEncFSFileProvider = rootPath => new EncFSLocalFileProvider(new DirectoryInfo(rootPath));
    }

    private Func<IEncFSFileProvider> _providerFactory;
    private EncFSConfig _config;

    public EncFSVolumeBuilder WithRootPath(string rootPath) {
      // The factory is not called here; PasswordBuilder opens the provider only when it first
      // needs it.
      _providerFactory = () => GetEncFSFileProvider(rootPath);
      return this;
    }

    public EncFSVolumeBuilder WithFileProvider(Func<IEncFSFileProvider> providerFactory) {
      _providerFactory = providerFactory;
      return this;
    }

    public EncFSVolumeBuilder WithConfig(EncFSConfig config) {
      _config = config;
      return this;
    }

    public PasswordBuilder WithPassword(string password) {
      return new PasswordBuilder(this, password);
    }

    public class PasswordBuilder {
      private readonly EncFSVolumeBuilder _builder;
      private readonly string _password;
      private IEncFSFileProvider _provider;

      internal PasswordBuilder(EncFSVolumeBuilder builder, string password) {
        _builder = builder;
        _password = password;
      }

      private IEncFSFileProvider Provider {
        // The first use calls the factory and keeps the result, so WriteVolumeConfig followed by
        // BuildVolume on the same PasswordBuilder share one provider.
        get { return _provider ?? (_provider = _builder._providerFactory()); }
      }

      /// <summary>
      /// Makes a new salt and volume key for the settings given to WithConfig, and writes them to
      /// the provider's settings file, or to the given stream, which it then closes.
      /// </summary>
      public PasswordBuilder WriteVolumeConfig(Stream output = null) {
        if (_builder._config == null) {
          throw new InvalidOperationException("WithConfig is needed to write the settings");
        }
        // The key is made before writing so that the written settings carry it.
        EncFSVolumeInfo.CreateVolumeKey(_builder._config, _password);
        using (var stream = output ?? Provider.OpenOutputStream(EncFSVolume.ConfigFileName, 0)) {
          EncFSConfigParser.WriteConfigStream(_builder._config, stream);
        }
        return this;
      }

      /// <summary>
      /// Without WithConfig, the settings are read from the provider's settings file.
      /// </summary>
      public EncFSVolume BuildVolume() {
        // Settings given to WithConfig take precedence; the settings file is read only when none
        // were given.
        var config = _builder._config;
        if (config == null) {
          using (var stream = Provider.OpenInputStream(EncFSVolume.ConfigFileName)) {
            config = EncFSConfigParser.ParseConfigStream(stream);
          }
        }
        var volumeInfo = new EncFSVolumeInfoBuilder().Create().WithConfig(config).WithPassword(_password).BuildVolumeInfo();
        var volume = new EncFSVolume(volumeInfo, Provider);
        // Init runs only after the volume exists, since it receives the finished volume.
        Provider.Init(volume);
        return volume;
      }
    }
  }
}
