/*
 * Pairs the parsed settings with the unlocked volume key and works out stored and plain file
 * lengths from them. EncFSVolumeInfoBuilder takes settings and a password and derives a password
 * key with PBKDF2. It uses that key to decode the stored volume key and checks the checksum before
 * building the info. CreateVolumeKey does the reverse for a new volume, and disposing the info
 * disposes the key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EncFS {
  /// <summary>
  /// The settings of an unlocked volume with its volume key.
  /// </summary>
  public sealed class EncFSVolumeInfo : IDisposable {
    internal const int HeaderLength = 8;

    public EncFSConfig Config { get; private set; }

    internal EncFSKey Key { get; private set; }

    internal EncFSVolumeInfo(EncFSConfig config, EncFSKey key) {
      Config = config;
      Key = key;
    }

    /// <summary>
    /// Bytes of the file in each stored block, after its MAC and random bytes.
    /// </summary>
    internal int BlockDataSize {
      get { return Config.BlockSize - BlockOverhead; }
    }

    internal int BlockOverhead {
      get { return Config.BlockMACBytes + Config.BlockMACRandBytes; }
    }

    internal int FileHeaderLength {
      get { return Config.UniqueIV ? HeaderLength : 0; }
    }

    public long GetDecryptedFileLength(long storedLength) {
      if (storedLength <= 0) {
        return 0;
      }
      // With BlockSize 1024, 8 overhead bytes and UniqueIV, 2156 stored bytes leave 2148 after the
      // header. The 2 full blocks give 2 × 1016 data bytes and the 100-byte tail gives 92, so the
      // result is 2124.
      var length = storedLength - FileHeaderLength;
      // With no overhead every stored byte is a data byte, so only the header is subtracted.
      if (BlockOverhead == 0 || length <= 0) {
        return Math.Max(length, 0);
      }
      var partial = length % Config.BlockSize;
      return (length / Config.BlockSize) * BlockDataSize + Math.Max(partial - BlockOverhead, 0);
    }

    public long GetEncryptedFileLength(long plainLength) {
      if (plainLength <= 0) {
        return 0;
      }
      var partial = plainLength % BlockDataSize;
      // This inverts GetDecryptedFileLength: 2124 plain bytes are 2 full blocks of 1016 plus 92
      // bytes, stored as 8 + 2048 + 100 = 2156.
      return FileHeaderLength + (plainLength / BlockDataSize) * Config.BlockSize + (partial == 0 ? 0 : partial + BlockOverhead);
    }

    /// <summary>
    /// Makes a new salt and volume key, and stores the key encoded under the password.
    /// </summary>
    internal static void CreateVolumeKey(EncFSConfig config, string password) {
      var keyLength = config.KeySize / 8;
      // Keeps the existing salt length, or uses 20 if there is none, and fills it with new random
      // bytes.
      config.SaltData = RandomNumberGenerator.GetBytes(config.SaltData == null || config.SaltData.Length == 0 ? 20 : config.SaltData.Length);
      var volumeKey = RandomNumberGenerator.GetBytes(keyLength + EncFSKey.IVLength);
      using (var passwordKey = EncFSKey.FromPassword(password, config)) {
        ulong? noChain = null;
        // The 32-bit MAC of the new volume key serves both as the checksum and as the IV seed for
        // encoding the key. The stored data is the checksum, big-endian, followed by the encoded
        // key.
        var checksum = passwordKey.Mac32(volumeKey, ref noChain);
        var encoded = passwordKey.StreamEncode(volumeKey, checksum);
        config.EncodedKeyData = new[] {(byte) (checksum >> 24), (byte) (checksum >> 16), (byte) (checksum >> 8), (byte) checksum}.Concat(encoded).ToArray();
      }
    }

    public void Dispose() {
      if (Key != null) {
        Key.Dispose();
        Key = null;
      }
    }
  }

  public class EncFSVolumeInfoBuilder {
    private EncFSConfig _config;
    private string _password;

    public EncFSVolumeInfoBuilder Create() {
      _config = null;
      _password = null;
      return this;
    }

    public EncFSVolumeInfoBuilder WithConfig(Stream configStream) {
      using (configStream) {
        return WithConfig(EncFSConfigParser.ParseConfigStream(configStream));
      }
    }

    public EncFSVolumeInfoBuilder WithConfig(EncFSConfig config) {
      _config = config;
      return this;
    }

    public EncFSVolumeInfoBuilder WithPassword(string password) {
      _password = password;
      return this;
    }

    /// <summary>
    /// Decodes the volume key with the password; a checksum that does not match means a wrong
    /// password.
    /// </summary>
    public EncFSVolumeInfo BuildVolumeInfo() {
      if (_config == null || _password == null) {
        throw new InvalidOperationException("The settings and the password are needed");
      }
      var keyLength = _config.KeySize / 8;
      var data = _config.EncodedKeyData;
      // Expects 4 checksum bytes plus the key and IV bytes, for example 4 + 24 + 16 = 44 for a
      // 192-bit key.
      if (data == null || data.Length != 4 + keyLength + EncFSKey.IVLength) {
        throw new EncFSInvalidConfigException("The encoded key has the wrong length");
      }
      using (var passwordKey = EncFSKey.FromPassword(_password, _config)) {
        var checksum = (uint) ((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]);
        var volumeKey = passwordKey.StreamDecode(data.Skip(4).ToArray(), checksum);
        ulong? noChain = null;
        // A different password gives a different password key, so the decoded bytes then fail this
        // checksum unless they match by chance.
        if (passwordKey.Mac32(volumeKey, ref noChain) != checksum) {
          throw new EncFSInvalidPasswordException("The password is wrong");
        }
        return new EncFSVolumeInfo(_config, new EncFSKey(volumeKey, keyLength));
      }
    }
  }
}
