using System;
using System.Runtime.Serialization;
using EncFS.Annotations;

namespace EncFS {
    /// <summary>
    /// Catching this type also catches the config and password errors, which derive from it.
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
        /// Deserialization finds this constructor by reflection; without it, rebuilding a
        /// serialized instance fails at runtime, not compile time.
        /// </summary>
        [UsedImplicitly]
        protected EncFSException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }

    /// <summary>
    /// Serializable is not inherited, so each derived exception must repeat it to stay
    /// serializable.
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

    [Serializable]
    public class EncFSInvalidPasswordException : EncFSException {

        [UsedImplicitly]
        public EncFSInvalidPasswordException() {}

        [UsedImplicitly]
        public EncFSInvalidPasswordException(string message) : base(message) {}

        [UsedImplicitly]
        public EncFSInvalidPasswordException(string message, Exception inner) : base(message, inner) {}

        [UsedImplicitly]
        protected EncFSInvalidPasswordException(SerializationInfo info, StreamingContext context) : base(info, context) {}
    }
}
