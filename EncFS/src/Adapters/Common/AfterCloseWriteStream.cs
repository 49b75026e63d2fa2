/*
 * Wraps the stream that open returns, and open is called at once in the constructor. The wrapper
 * is write-only and forward-only: writes and flushes pass straight through, and disposing closes
 * the inner stream before afterClose runs.
 */
using System;
using System.IO;

namespace EncFS.Adapters.Common {
  /// <summary>
  /// A write stream over the stream that open gives; once it is closed, afterClose runs, a single
  /// time.
  /// </summary>
  public class AfterCloseWriteStream : Stream {
    private readonly Stream _stream;
    private Action _afterClose;

    public AfterCloseWriteStream(Func<Stream> open, Action afterClose) {
      _stream = open();
      _afterClose = afterClose;
    }

    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { return _stream.Length; } }

    public override long Position {
      get { return _stream.Position; }
      set { throw new NotSupportedException(); }
    }

    public override void Write(byte[] buffer, int offset, int count) {
      _stream.Write(buffer, offset, count);
    }

    public override void Flush() {
      _stream.Flush();
    }

    public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
    public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
    public override void SetLength(long value) { throw new NotSupportedException(); }

    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
      if (disposing && _afterClose != null) {
        _stream.Dispose();
        // The field is cleared before the call, so a second Dispose, or one made from inside
        // afterClose, finds null and does nothing. The inner stream is closed first, so afterClose
        // sees the finished data.
        var afterClose = _afterClose;
        _afterClose = null;
        afterClose();
      }
    }
  }
}
