/*
 * Turns plain file bytes into the stored format and back again. With UniqueIV a stored file starts
 * with an 8-byte header holding a random per-file IV, encoded with the external IV from the file's
 * path when external IV chaining is on. Blocks of BlockSize bytes follow, each with MAC and random
 * bytes in front of the data and encoded with block index XOR file IV. The output stream buffers
 * one block of data and then encodes and writes it, and the input stream decodes one stored block
 * at a time; neither can seek.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace EncFS {
  /// <summary>
  /// What both file streams share: the file header and the coding of one block.
  /// </summary>
  internal static class EncFSFileCoding {
    public static ulong ExternalIV(EncFSVolumeInfo volume, EncFSPath plainPath) {
      // Without chaining, or for the root, the external IV is 0, so the header does not depend on
      // the path.
      if (!volume.Config.ExternalIVChaining || plainPath.IsRoot) {
        return 0;
      }
      return ((FilenameStrategy) FilenameStrategy.ForEncryption(volume, plainPath.ParentPath)).ChainAfter(plainPath.LastComponent);
    }

    public static ulong DecodeHeader(EncFSVolumeInfo volume, byte[] header, ulong externalIV) {
      // Reads the 8 decoded header bytes big-endian, which is the order EncodeHeader writes them
      // in.
      return volume.Key.StreamDecode(header, externalIV).Aggregate(0UL, (value, b) => (value << 8) | b);
    }

    public static byte[] EncodeHeader(EncFSVolumeInfo volume, ulong fileIV, ulong externalIV) {
      var bytes = Enumerable.Range(0, 8).Select(i => (byte) (fileIV >> (56 - 8 * i))).ToArray();
      return volume.Key.StreamEncode(bytes, externalIV);
    }

    public static byte[] DecodeBlock(EncFSVolumeInfo volume, byte[] stored, long blockIndex, ulong fileIV) {
      var config = volume.Config;
      var overhead = volume.BlockOverhead;
      // When AllowHoles is set, a block of all zero bytes is a hole and decodes to zeros without
      // decryption. For example, 1024 stored bytes with 8 bytes of overhead give 1016 zero bytes.
      if (config.AllowHoles && stored.All(b => b == 0)) {
        return new byte[Math.Max(stored.Length - overhead, 0)];
      }
      var iv64 = (ulong) blockIndex ^ fileIV;
      // Only a block of exactly BlockSize bytes uses CBC, and a shorter last block uses the stream
      // cipher. EncodeBlock chooses the same way, so both sides agree.
      var block = stored.Length == config.BlockSize ? volume.Key.BlockDecode(stored, iv64) : volume.Key.StreamDecode(stored, iv64);
      if (block.Length < overhead) {
        throw new EncFSCorruptDataException("Block " + blockIndex + " is too short");
      }
      if (config.BlockMACBytes > 0) {
        var mac = BlockMac(volume, block);
        // The MAC's low byte is compared with the first stored byte, the next MAC byte with the
        // next stored byte, and so on for BlockMACBytes bytes.
        for (var i = 0; i < config.BlockMACBytes; i++, mac >>= 8) {
          if (block[i] != (byte) mac) {
            throw new EncFSChecksumException("The MAC of block " + blockIndex + " does not match");
          }
        }
      }
      // Drops the MAC and random bytes, which leaves only the file data.
      return block.Skip(overhead).ToArray();
    }

    public static byte[] EncodeBlock(EncFSVolumeInfo volume, byte[] data, int count, long blockIndex, ulong fileIV) {
      var config = volume.Config;
      var overhead = volume.BlockOverhead;
      // The block is laid out as MAC bytes, then random bytes, then count data bytes taken from
      // the start of data.
      var block = new byte[overhead + count];
      Buffer.BlockCopy(data, 0, block, overhead, count);
      RandomNumberGenerator.Fill(new Span<byte>(block, config.BlockMACBytes, config.BlockMACRandBytes));
      if (config.BlockMACBytes > 0) {
        // The MAC covers the random bytes and the data, so it is computed after the random fill
        // and written into the block last, low byte first.
        var mac = BlockMac(volume, block);
        for (var i = 0; i < config.BlockMACBytes; i++, mac >>= 8) {
          block[i] = (byte) mac;
        }
      }
      var iv64 = (ulong) blockIndex ^ fileIV;
      return block.Length == config.BlockSize ? volume.Key.BlockEncode(block, iv64) : volume.Key.StreamEncode(block, iv64);
    }

    /// <summary>
    /// MAC_64, without chain, of what follows the MAC bytes of a block.
    /// </summary>
    private static ulong BlockMac(EncFSVolumeInfo volume, byte[] block) {
      ulong? noChain = null;
      var macBytes = volume.Config.BlockMACBytes;
      return volume.Key.Mac64(block, macBytes, block.Length - macBytes, ref noChain);
    }

    /// <summary>
    /// Keeps reading until it has count bytes or the stream ends, since Read may return fewer. A
    /// result below count means the stream ended.
    /// </summary>
    public static int ReadFully(Stream stream, byte[] buffer, int count) {
      var total = 0;
      int read;
      while (total < count && (read = stream.Read(buffer, total, count - total)) > 0) {
        total += read;
      }
      return total;
    }
  }

  /// <summary>
  /// Reads the plain bytes of a stored file.
  /// </summary>
  public class EncFSInputStream : Stream {
    private readonly EncFSVolumeInfo _volume;
    private readonly Stream _stored;
    private readonly ulong _externalIV;
    private ulong? _fileIV;
    private long _blockIndex;
    private byte[] _block = new byte[0];
    private int _blockOffset;
    private long _position;

    public EncFSInputStream(EncFSVolumeInfo volumeInfo, Stream stored, EncFSPath plainPath) {
      _volume = volumeInfo;
      _stored = stored;
      _externalIV = EncFSFileCoding.ExternalIV(volumeInfo, plainPath);
    }

    public override int Read(byte[] buffer, int offset, int count) {
      // Bytes come from the current decoded block, and a new block is read only when that one is
      // used up, so one call returns at most the rest of one block.
      if (_blockOffset >= _block.Length && !ReadBlock()) {
        return 0;
      }
      var n = Math.Min(count, _block.Length - _blockOffset);
      Buffer.BlockCopy(_block, _blockOffset, buffer, offset, n);
      _blockOffset += n;
      _position += n;
      return n;
    }

    private bool ReadBlock() {
      // The header is read lazily, before the first block, and without UniqueIV the file IV stays
      // 0. A stored file with no bytes at all counts as empty, not corrupt.
      if (!_fileIV.HasValue) {
        _fileIV = 0;
        if (_volume.Config.UniqueIV) {
          var header = new byte[EncFSVolumeInfo.HeaderLength];
          var headerRead = EncFSFileCoding.ReadFully(_stored, header, header.Length);
          if (headerRead == 0) {
            return false;
          }
          if (headerRead < header.Length) {
            throw new EncFSCorruptDataException("The file header is too short");
          }
          _fileIV = EncFSFileCoding.DecodeHeader(_volume, header, _externalIV);
        }
      }
      var stored = new byte[_volume.Config.BlockSize];
      var read = EncFSFileCoding.ReadFully(_stored, stored, stored.Length);
      if (read == 0) {
        return false;
      }
      // A short final read is cut to its real length, so DecodeBlock picks the stream cipher for
      // it.
      _block = EncFSFileCoding.DecodeBlock(_volume, read == stored.Length ? stored : stored.Take(read).ToArray(), _blockIndex++, _fileIV.Value);
      _blockOffset = 0;
      // A block holding only overhead decodes to nothing, so the next block is read instead of
      // returning 0 too early.
      return _block.Length > 0 || ReadBlock();
    }

    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return false; } }
    /// <summary>
    /// Derived from the stored length, so the stored stream must be able to report its length.
    /// </summary>
    public override long Length { get { return _volume.GetDecryptedFileLength(_stored.Length); } }

    public override long Position {
      get { return _position; }
      set { throw new NotSupportedException(); }
    }

    public override void Flush() {}
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }
    public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

    protected override void Dispose(bool disposing) {
      if (disposing) {
        _stored.Dispose();
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// Writes plain bytes as a stored file. A block is written once it is full, and the last one
  /// when the stream is closed; an empty file gets no header.
  /// </summary>
  public class EncFSOutputStream : Stream {
    private readonly EncFSVolumeInfo _volume;
    private readonly Stream _stored;
    private readonly ulong _externalIV;
    private readonly byte[] _block;
    private int _blockCount;
    private long _blockIndex;
    private ulong? _fileIV;
    private long _position;
    private bool _closed;

    public EncFSOutputStream(EncFSVolumeInfo volumeInfo, Stream stored, EncFSPath plainPath) {
      _volume = volumeInfo;
      _stored = stored;
      _externalIV = EncFSFileCoding.ExternalIV(volumeInfo, plainPath);
      _block = new byte[volumeInfo.BlockDataSize];
    }

    public override void Write(byte[] buffer, int offset, int count) {
      while (count > 0) {
        // Copies as much as fits in the current block. A full block is encoded at once, while a
        // partial one stays buffered until more data arrives or the stream is disposed.
        var n = Math.Min(count, _block.Length - _blockCount);
        Buffer.BlockCopy(buffer, offset, _block, _blockCount, n);
        _blockCount += n;
        offset += n;
        count -= n;
        _position += n;
        if (_blockCount == _block.Length) {
          WriteBlock();
        }
      }
    }

    private void WriteBlock() {
      if (!_fileIV.HasValue) {
        _fileIV = 0;
        if (_volume.Config.UniqueIV) {
          // A random nonzero file IV is drawn, and its header written, just before the first
          // block. A file that never receives data therefore gets no header.
          do {
            _fileIV = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(8), 0);
          } while (_fileIV == 0);
          _stored.Write(EncFSFileCoding.EncodeHeader(_volume, _fileIV.Value, _externalIV), 0, EncFSVolumeInfo.HeaderLength);
        }
      }
      // The block index starts at 0 and rises by one per block, matching the reader.
      var stored = EncFSFileCoding.EncodeBlock(_volume, _block, _blockCount, _blockIndex++, _fileIV.Value);
      _stored.Write(stored, 0, stored.Length);
      _blockCount = 0;
    }

    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { return _position; } }

    public override long Position {
      get { return _position; }
      set { throw new NotSupportedException(); }
    }

    public override void Flush() {
      _stored.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }

    protected override void Dispose(bool disposing) {
      // Writes the buffered last block once; _closed makes a second Dispose do nothing. The stored
      // stream is closed afterwards.
      if (disposing && !_closed) {
        _closed = true;
        if (_blockCount > 0) {
          WriteBlock();
        }
        _stored.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
