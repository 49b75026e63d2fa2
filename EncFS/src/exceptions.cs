/*
 * Defines the library's exception types, all rooted at EncFSException, so a caller can catch every
 * one with a single handler or pick out one failure: configuration, password, corrupt data or
 * checksum. Each class is marked serializable and repeats the four usual exception constructors,
 * passing them to its base without adding state.
 */
using System;
using System.Runtime.Serialization;
using EncFS.Annotations;

namespace EncFS {
    /// <summary>
    /// Root of the hierarchy; catching it also catches the four derived types below.
    /// </summary>
    [Serializable]
    public class EncFSException : Exception {
        

        [UsedImplicitly]
        public EncFSException() {}

        [UsedImplicitly]
        public EncFSException(string message) : base(message) {}

        [UsedImplicitly]
        public EncFSException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        /// Serialization constructor paired with [Serializable] so the runtime can rebuild the
        /// exception from SerializationInfo; protected, so only subclasses call it directly.
        /// </summary>
        [UsedImplicitly]
        protected EncFSException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }

    /// <summary>
    /// Derives directly from EncFSException, beside the password, corrupt-data and checksum types
    /// rather than beneath any of them.
    /// </summary>
    [Serializable]
    public class EncFSInvalidConfigException : EncFSException {
        

        [UsedImplicitly]
        public EncFSInvalidConfigException() {}

        [UsedImplicitly]
        public EncFSInvalidConfigException(string message) : base(message) {}

        [UsedImplicitly]
        public EncFSInvalidConfigException(string message, Exception inner) : base(message, inner) {}

        [UsedImplicitly]
        protected EncFSInvalidConfigException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }

    /// <summary>
    /// A separate type from EncFSInvalidConfigException, so a handler can tell a password failure
    /// from a configuration failure and react to each differently.
    /// </summary>
    [Serializable]
    public class EncFSInvalidPasswordException : EncFSException {

        [UsedImplicitly]
        public EncFSInvalidPasswordException() {}

        [UsedImplicitly]
        public EncFSInvalidPasswordException(string message) : base(message) {}

        /// <summary>
        /// Keeps a wrapped failure reachable through InnerException.
        /// </summary>
        [UsedImplicitly]
        public EncFSInvalidPasswordException(string message, Exception inner) : base(message, inner) {}

        [UsedImplicitly]
        protected EncFSInvalidPasswordException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
    /// <summary>
    /// Stored data that cannot be decoded, such as a name with a length or character that no
    /// encoding produces.
    /// </summary>
    [Serializable]
    public class EncFSCorruptDataException : EncFSException {
        [UsedImplicitly]
        public EncFSCorruptDataException() {}

        [UsedImplicitly]
        public EncFSCorruptDataException(string message) : base(message) {}

        [UsedImplicitly]
        public EncFSCorruptDataException(string message, Exception inner) : base(message, inner) {}

        /// <summary>
        /// Forwards straight to the base, since this type declares no fields of its own to
        /// serialize.
        /// </summary>
        [UsedImplicitly]
        protected EncFSCorruptDataException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }

    /// <summary>
    /// Stored data whose MAC does not match what was decoded.
    /// </summary>
    [Serializable]
    public class EncFSChecksumException : EncFSException {
        [UsedImplicitly]
        public EncFSChecksumException() {}

        [UsedImplicitly]
        public EncFSChecksumException(string message) : base(message) {}

        [UsedImplicitly]
        public EncFSChecksumException(string message, Exception inner) : base(message, inner) {}

        [UsedImplicitly]
        protected EncFSChecksumException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
