/*
 * Turns plain names into the stored names of one folder of a volume and back, and gives the chain
 * value a file's IV is taken from. The abstract FilenameStrategy fixes the chain value once, in
 * its constructor, by encoding each component of the folder's path in turn. Each name then starts
 * from that saved value: a MAC over its bytes comes first, then encryption keyed by MAC xor chain,
 * then the MAC and data written as text. Decoding runs these steps backwards and throws on bad
 * characters, lengths, padding or a MAC that does not match. The thin subclasses only fix the
 * algorithm, and ForEncryption and ForDecryption pick one from the volume's config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EncFS {
  public interface IFilenameEncryptionStrategy {
    string Encrypt(string plainName);
  }

  public interface IFilenameDecryptionStrategy {
    string Decrypt(string storedName);
  }

  /// <summary>
  /// Gives the name strategies for the names inside a plain folder of a volume.
  /// </summary>
  public interface IFilenameEncryptionStrategyProvider {
    IFilenameEncryptionStrategy GetFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath);
    IFilenameDecryptionStrategy GetFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath volumePath);
  }

  /// <summary>
  /// Encodes and decodes the names inside one plain folder. With chainedNameIV, the chain value
  /// starts at 0 at the root and is carried through each component of the folder's path.
  /// </summary>
  public abstract class FilenameStrategy {
    /// <summary>
    /// Sixty-four characters, so a character's index is one 6-bit value; the order is this one and
    /// not that of standard Base64.
    /// </summary>
    private const string Base64Alphabet = ",-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
    /// <summary>
    /// Thirty-two characters for 5-bit values; decoding upper-cases each character first, so stored
    /// names in lower case decode the same.
    /// </summary>
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
    /// <summary>
    /// Block names are padded to a multiple of this, and each padding byte holds the padding count,
    /// 1 to 16.
    /// </summary>
    private const int BlockLength = 16;

    private readonly EncFSVolumeInfo _volume;
    private readonly EncFSKnownFilenameEncryptionAlgorithm _algorithm;
    /// <summary>
    /// Null when the volume does not chain IVs; otherwise the value left after the whole folder
    /// path. It is never changed after construction.
    /// </summary>
    private readonly ulong? _chain;

    protected FilenameStrategy(EncFSVolumeInfo volume, EncFSPath folder, EncFSKnownFilenameEncryptionAlgorithm algorithm) {
      _volume = volume;
      _algorithm = algorithm;
      ulong? chain = volume.Config.ChainedNameIV ? 0UL : (ulong?) null;
      foreach (var component in folder.Components) {
        // Only the change to chain matters here; the encoded text is dropped. Components go from
        // the root down, so each one's result depends on all the folders above it.
        EncodeName(component, ref chain);
      }
      _chain = chain;
    }

    protected string EncodeName(string plainName) {
      // A local copy, so encoding one name does not move the chain on for the next name in the
      // same folder.
      var chain = _chain;
      return EncodeName(plainName, ref chain);
    }

    protected string DecodeName(string storedName) {
      var chain = _chain;
      return DecodeName(storedName, ref chain);
    }

    /// <summary>
    /// The chain value left after encoding this name: a file's external IV.
    /// </summary>
    internal ulong ChainAfter(string plainName) {
      var chain = _chain;
      EncodeName(plainName, ref chain);
      // Without chaining the chain stays null, so this gives 0.
      return chain ?? 0;
    }

    private string EncodeName(string plainName, ref ulong? chain) {
      var key = _volume.Key;
      var bytes = Encoding.UTF8.GetBytes(plainName);
      // Captured before Mac16 can move chain on, because both the encryption here and the
      // decryption below use the value from before the MAC.
      var chainBefore = chain ?? 0;
      switch (_algorithm) {
        case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
          // Names are not changed, and the chain is not moved on, so under this algorithm the
          // constructor leaves it at 0 or null.
          return plainName;
        case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm: {
          var mac = key.Mac16(bytes, ref chain);
          // The result is 2 MAC bytes plus one byte per name byte. For example, a 1-byte name
          // gives 3 bytes, or 24 bits, which is 4 characters.
          return ToText(MacAndData(mac, key.StreamEncode(bytes, mac ^ chainBefore)), 6, Base64Alphabet);
        }
        default: {
          // Always 1 to 16 bytes, never 0. For example, 5 bytes get 11 bytes of value 11, and 16
          // bytes get a whole block of value 16, giving 32.
          var padLength = BlockLength - bytes.Length % BlockLength;
          var padded = bytes.Concat(Enumerable.Repeat((byte) padLength, padLength)).ToArray();
          // The MAC covers the padding as well; the check in DecodeName does the same.
          var mac = key.Mac16(padded, ref chain);
          var encoded = MacAndData(mac, key.BlockEncode(padded, mac ^ chainBefore));
          // A 1-block name gives 18 bytes, or 144 bits. That is 24 characters at 6 bits, or 28
          // whole characters plus one partial character, 29 in all, at 5 bits.
          return _algorithm == EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm ? ToText(encoded, 5, Base32Alphabet) : ToText(encoded, 6, Base64Alphabet);
        }
      }
    }

    private string DecodeName(string storedName, ref ulong? chain) {
      var key = _volume.Key;
      var chainBefore = chain ?? 0;
      byte[] plain;
      switch (_algorithm) {
        case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
          return storedName;
        case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm: {
          var bytes = FromText(storedName, 6, Base64Alphabet);
          // The data must hold at least one byte after the 2-byte MAC.
          if (bytes.Length < 3) {
            throw new EncFSCorruptDataException("The stored name '" + storedName + "' is too short");
          }
          // High byte first, as MacAndData wrote it.
          var mac = ReadMac(bytes);
          plain = key.StreamDecode(bytes.Skip(2).ToArray(), mac ^ chainBefore);
          // The MAC is computed again over the decrypted bytes, which also moves chain on as
          // encoding does.
          CheckMac(storedName, mac, key.Mac16(plain, ref chain));
          return Encoding.UTF8.GetString(plain);
        }
        default: {
          var bytes = _algorithm == EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm ? FromText(storedName, 5, Base32Alphabet) : FromText(storedName, 6, Base64Alphabet);
          // There must be whole blocks after the MAC, at least one. For example, 34 bytes pass,
          // while 18 + 1 = 19 or 33 do not.
          if (bytes.Length < 2 + BlockLength || (bytes.Length - 2) % BlockLength != 0) {
            throw new EncFSCorruptDataException("The stored name '" + storedName + "' has a length that no name has");
          }
          var mac = ReadMac(bytes);
          plain = key.BlockDecode(bytes.Skip(2).ToArray(), mac ^ chainBefore);
          // Only the last byte is read for the padding count; the other padding bytes are not
          // checked.
          var padLength = plain[plain.Length - 1];
          if (padLength < 1 || padLength > BlockLength) {
            throw new EncFSCorruptDataException("The stored name '" + storedName + "' has a wrong padding");
          }
          CheckMac(storedName, mac, key.Mac16(plain, ref chain));
          // Drops the padding bytes, whose count was checked to be 1 to 16.
          return Encoding.UTF8.GetString(plain, 0, plain.Length - padLength);
        }
      }
    }

    private static byte[] MacAndData(ushort mac, byte[] data) {
      // Big-endian: the high byte goes first.
      return new[] {(byte) (mac >> 8), (byte) mac}.Concat(data).ToArray();
    }

    private static ushort ReadMac(byte[] bytes) {
      return (ushort) ((bytes[0] << 8) | bytes[1]);
    }

    private static void CheckMac(string storedName, ushort stored, ushort computed) {
      if (stored != computed) {
        throw new EncFSChecksumException("The checksum of the stored name '" + storedName + "' does not match");
      }
    }

    /// <summary>
    /// Repacks the bytes into values of the given bit width, least significant bits first, with a
    /// partial last value.
    /// </summary>
    private static string ToText(byte[] bytes, int bits, string alphabet) {
      // work holds the bits not yet written, lowest first. For example, bits 6 and byte 0x01: the
      // first character is index 1, '-', and the 2 leftover bits give index 0, ','. The result is
      // "-,".
      var text = new StringBuilder();
      int work = 0, workBits = 0;
      foreach (var b in bytes) {
        work |= b << workBits;
        workBits += 8;
        while (workBits >= bits) {
          text.Append(alphabet[work & ((1 << bits) - 1)]);
          work >>= bits;
          workBits -= bits;
        }
      }
      // The leftover bits are written in the low part of one more character, so the text is
      // ceil(8n/bits) characters long.
      if (workBits > 0) {
        text.Append(alphabet[work & ((1 << bits) - 1)]);
      }
      return text.ToString();
    }

    /// <summary>
    /// Unpacks the values in the same order as ToText. A last group of fewer than 8 bits is
    /// dropped: for "-," the 12 bits give byte 0x01, and the leftover 4 bits are dropped.
    /// </summary>
    private static byte[] FromText(string text, int bits, string alphabet) {
      var bytes = new List<byte>();
      int work = 0, workBits = 0;
      foreach (var c in text) {
        // Base32 is matched without regard to case, while Base64 is case-sensitive.
        var value = bits == 5 ? alphabet.IndexOf(char.ToUpperInvariant(c)) : alphabet.IndexOf(c);
        if (value < 0) {
          throw new EncFSCorruptDataException("The stored name '" + text + "' holds the character '" + c + "'");
        }
        work |= value << workBits;
        workBits += bits;
        // Each character adds at most 6 bits to fewer than 8 leftover bits, so at most one byte
        // completes per character.
        if (workBits >= 8) {
          bytes.Add((byte) work);
          work >>= 8;
          workBits -= 8;
        }
      }
      return bytes.ToArray();
    }

    /// <summary>
    /// The strategies of the volume's own name algorithm, for providers that have no other.
    /// </summary>
    internal static IFilenameEncryptionStrategy ForEncryption(EncFSVolumeInfo volume, EncFSPath folder) {
      // Known values not named here fall to the 16-byte block strategy, as they do in EncodeName's
      // default branch.
      switch (volume.Config.FilenameAlgorithm.KnownFilenameEncryptionAlgorithm) {
        case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
          return new NullFilenameEncryptionStrategy(volume, folder);
        case EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm:
          return new Block32FilenameEncryptionStrategy(volume, folder);
        case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm:
          return new StreamFilenameEncryptionStrategy(volume, folder);
        default:
          return new BlockFilenameEncryptionStrategy(volume, folder);
      }
    }

    internal static IFilenameDecryptionStrategy ForDecryption(EncFSVolumeInfo volume, EncFSPath folder) {
      switch (volume.Config.FilenameAlgorithm.KnownFilenameEncryptionAlgorithm) {
        case EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm:
          return new NullFilenameDecryptionStrategy(volume, folder);
        case EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm:
          return new Block32FilenameDecryptionStrategy(volume, folder);
        case EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm:
          return new StreamFilenameDecryptionStrategy(volume, folder);
        default:
          return new BlockFilenameDecryptionStrategy(volume, folder);
      }
    }
  }

  /// <summary>
  /// Each subclass passes its own algorithm to the base constructor, and that algorithm is the one
  /// used, whatever the volume's config says.
  /// </summary>
  public class NullFilenameEncryptionStrategy : FilenameStrategy, IFilenameEncryptionStrategy {
    public NullFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm) {}
    public string Encrypt(string plainName) { return EncodeName(plainName); }
  }

  public class NullFilenameDecryptionStrategy : FilenameStrategy, IFilenameDecryptionStrategy {
    public NullFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.NullFilenameEncryptionAlgorithm) {}
    public string Decrypt(string storedName) { return DecodeName(storedName); }
  }

  public class BlockFilenameEncryptionStrategy : FilenameStrategy, IFilenameEncryptionStrategy {
    public BlockFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm) {}
    public string Encrypt(string plainName) { return EncodeName(plainName); }
  }

  public class BlockFilenameDecryptionStrategy : FilenameStrategy, IFilenameDecryptionStrategy {
    public BlockFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.BlockFilenameEncryptionAlgorithm) {}
    public string Decrypt(string storedName) { return DecodeName(storedName); }
  }

  public class Block32FilenameEncryptionStrategy : FilenameStrategy, IFilenameEncryptionStrategy {
    public Block32FilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm) {}
    public string Encrypt(string plainName) { return EncodeName(plainName); }
  }

  public class Block32FilenameDecryptionStrategy : FilenameStrategy, IFilenameDecryptionStrategy {
    public Block32FilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.Block32FilenameEncryptionAlgorithm) {}
    public string Decrypt(string storedName) { return DecodeName(storedName); }
  }

  public class StreamFilenameEncryptionStrategy : FilenameStrategy, IFilenameEncryptionStrategy {
    public StreamFilenameEncryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm) {}
    public string Encrypt(string plainName) { return EncodeName(plainName); }
  }

  public class StreamFilenameDecryptionStrategy : FilenameStrategy, IFilenameDecryptionStrategy {
    public StreamFilenameDecryptionStrategy(EncFSVolumeInfo volume, EncFSPath folder) : base(volume, folder, EncFSKnownFilenameEncryptionAlgorithm.StreamFilenameEncryptionAlgorithm) {}
    public string Decrypt(string storedName) { return DecodeName(storedName); }
  }
}
