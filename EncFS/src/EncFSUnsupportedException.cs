/*
 * Declares a serializable subclass of EncFSException that adds no members, only the usual four
 * constructors, each passing its arguments straight to the base.
 */
using System;
using System.Runtime.Serialization;
using EncFS.Annotations;

namespace EncFS {
  [Serializable]
  public class EncFSUnsupportedException : EncFSException {
    [UsedImplicitly]
    public EncFSUnsupportedException() {}
    [UsedImplicitly]
    public EncFSUnsupportedException(string message) : base(message) {}
    [UsedImplicitly]
    public EncFSUnsupportedException(string message, Exception inner) : base(message, inner) {}
    [UsedImplicitly]
    protected EncFSUnsupportedException(SerializationInfo info, StreamingContext context) : base(info, context) {}
  }
}
