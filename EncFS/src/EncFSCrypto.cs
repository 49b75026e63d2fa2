/*
 * Holds the cryptography of a volume. EncFSKey splits key-and-IV bytes into an AES key, used both
 * for AES and for HMAC-SHA1, and 16 IV bytes from which a fresh IV is derived for each seed. Full
 * blocks go through AES-CBC and data of any length through a two-pass CFB scheme, while the Mac
 * functions give 64-, 32- or 16-bit checksums. The shared Aes and HMAC objects are locked around
 * each use. EncodePath turns a plain path into its stored path one component at a time.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace EncFS {
  /// <summary>
  /// An AES key with its 16 IV bytes, and the MACs and the two ciphers that EncFS builds on it.
  /// </summary>
  internal sealed class EncFSKey : IDisposable {
    public const int IVLength = 16;

    private readonly byte[] _ivBytes;
    private readonly Aes _aes;
    private readonly HMACSHA1 _hmac;

    public EncFSKey(byte[] keyAndIV, int keyLength) {
      // For a 192-bit key, keyLength is 24: bytes 0–23 are the key and bytes 24–39 are the IV
      // bytes.
      var key = keyAndIV.Take(keyLength).ToArray();
      _ivBytes = keyAndIV.Skip(keyLength).Take(IVLength).ToArray();
      _aes = Aes.Create();
      _aes.Key = key;
      _hmac = new HMACSHA1(key);
    }

    public static EncFSKey FromPassword(string password, EncFSConfig config) {
      var keyLength = config.KeySize / 8;
      // Runs PBKDF2 with HMAC-SHA1 over the UTF-8 password and asks for key plus IV bytes, for
      // example 24 + 16 = 40 for a 192-bit volume.
      var bytes = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), config.SaltData, config.KdfIterations, HashAlgorithmName.SHA1, keyLength + IVLength);
      return new EncFSKey(bytes, keyLength);
    }

    /// <summary>
    /// HMAC-SHA1 of the data (and of the chain value, when one is given) folded into 64 bits. The
    /// chain value becomes the result.
    /// </summary>
    public ulong Mac64(byte[] data, int offset, int count, ref ulong? chain) {
      byte[] digest;
      lock (_hmac) {
        // When a chain value is given, its 8 bytes are appended after the data in little-endian
        // order, whatever the machine's byte order.
        var input = new byte[count + (chain.HasValue ? 8 : 0)];
        Buffer.BlockCopy(data, offset, input, 0, count);
        if (chain.HasValue) {
          BitConverter.TryWriteBytes(new Span<byte>(input, count, 8), chain.Value);
          if (!BitConverter.IsLittleEndian) {
            Array.Reverse(input, count, 8);
          }
        }
        digest = _hmac.ComputeHash(input);
      }
      var folded = new byte[8];
      // The first 19 digest bytes are XORed round-robin into 8 bytes, which are then read
      // big-endian into the result.
      for (var i = 0; i < 19; i++) {
        folded[i % 8] ^= digest[i];
      }
      var result = folded.Aggregate(0UL, (value, b) => (value << 8) | b);
      // Only a chain that was passed in is updated, and it receives the full 64-bit value even
      // when Mac32 or Mac16 made the call.
      if (chain.HasValue) {
        chain = result;
      }
      return result;
    }

    public uint Mac32(byte[] data, ref ulong? chain) {
      var mac = Mac64(data, 0, data.Length, ref chain);
      return (uint) (mac >> 32) ^ (uint) mac;
    }

    public ushort Mac16(byte[] data, ref ulong? chain) {
      var mac = Mac32(data, ref chain);
      return (ushort) ((mac >> 16) ^ (mac & 0xffff));
    }

    private byte[] IVec(ulong seed) {
      // The IV is the first 16 bytes of HMAC(IV bytes followed by the seed as 8 little-endian
      // bytes), so each seed, such as block index XOR file IV, gets its own IV.
      var input = new byte[IVLength + 8];
      Buffer.BlockCopy(_ivBytes, 0, input, 0, IVLength);
      for (var i = 0; i < 8; i++) {
        input[IVLength + i] = (byte) (seed >> (8 * i));
      }
      lock (_hmac) {
        return _hmac.ComputeHash(input).Take(IVLength).ToArray();
      }
    }

    public byte[] BlockEncode(byte[] data, ulong iv64) {
      lock (_aes) {
        // PaddingMode.None needs a length that is a multiple of 16; callers here use it only for
        // blocks of exactly BlockSize bytes.
        return _aes.EncryptCbc(data, IVec(iv64), PaddingMode.None);
      }
    }

    public byte[] BlockDecode(byte[] data, ulong iv64) {
      lock (_aes) {
        return _aes.DecryptCbc(data, IVec(iv64), PaddingMode.None);
      }
    }

    public byte[] StreamEncode(byte[] data, ulong iv64) {
      // Works on a copy of the data. The second CFB pass uses seed iv64 + 1, so the two passes get
      // different IVs, and StreamDecode undoes the steps in reverse order.
      var buffer = (byte[]) data.Clone();
      Shuffle(buffer);
      Cfb(buffer, IVec(iv64), true);
      Flip(buffer);
      Shuffle(buffer);
      Cfb(buffer, IVec(iv64 + 1), true);
      return buffer;
    }

    public byte[] StreamDecode(byte[] data, ulong iv64) {
      var buffer = (byte[]) data.Clone();
      Cfb(buffer, IVec(iv64 + 1), false);
      Unshuffle(buffer);
      Flip(buffer);
      Cfb(buffer, IVec(iv64), false);
      Unshuffle(buffer);
      return buffer;
    }

    /// <summary>
    /// AES-CFB with 128-bit feedback, in place; a short last block uses part of its key stream.
    /// </summary>
    private void Cfb(byte[] buffer, byte[] iv, bool encrypt) {
      var feedback = iv;
      for (var offset = 0; offset < buffer.Length; offset += IVLength) {
        byte[] keyStream;
        lock (_aes) {
          keyStream = _aes.EncryptEcb(feedback, PaddingMode.None);
        }
        // The last block may be shorter than 16 bytes, and then only that many key stream bytes
        // are used. The zero-filled rest of cipherText is never fed back, because the loop ends
        // there.
        var count = Math.Min(IVLength, buffer.Length - offset);
        var cipherText = new byte[IVLength];
        for (var i = 0; i < count; i++) {
          var input = buffer[offset + i];
          buffer[offset + i] ^= keyStream[i];
          // The feedback is always the ciphertext: the output byte when encrypting, and the input
          // byte saved before the XOR when decrypting.
          cipherText[i] = encrypt ? buffer[offset + i] : input;
        }
        feedback = cipherText;
      }
    }

    private static void Shuffle(byte[] buffer) {
      // Makes each byte the XOR of itself and every byte before it, so [1,2,3] becomes [1,3,0];
      // Unshuffle walks back from the end to undo this.
      for (var i = 0; i < buffer.Length - 1; i++) {
        buffer[i + 1] ^= buffer[i];
      }
    }

    private static void Unshuffle(byte[] buffer) {
      for (var i = buffer.Length - 1; i > 0; i--) {
        buffer[i] ^= buffer[i - 1];
      }
    }

    private static void Flip(byte[] buffer) {
      // Reverses each 64-byte run on its own; for 100 bytes, bytes 0–63 and bytes 64–99 are
      // reversed separately.
      for (var offset = 0; offset < buffer.Length; offset += 64) {
        Array.Reverse(buffer, offset, Math.Min(64, buffer.Length - offset));
      }
    }

    public void Dispose() {
      _aes.Dispose();
      _hmac.Dispose();
    }
  }

  public static class EncFSCrypto {
    /// <summary>
    /// Encodes each component of a plain path with the strategy for the folder above it, and
    /// returns the stored path.
    /// </summary>
    public static EncFSPath EncodePath(EncFSVolumeInfo volumeInfo, EncFSPath plainPath, IFilenameEncryptionStrategyProvider strategyProvider) {
      // Each component is encrypted with the strategy for its plain parent folder. For /a/b, "a"
      // is coded under the root and "b" under /a.
      var plainFolder = EncFSPath.Root;
      var storedPath = EncFSPath.Root;
      foreach (var component in plainPath.Components) {
        storedPath = storedPath.Append(strategyProvider.GetFilenameEncryptionStrategy(volumeInfo, plainFolder).Encrypt(component));
        plainFolder = plainFolder.Append(component);
      }
      return storedPath;
    }
  }
}
