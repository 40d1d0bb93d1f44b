/*
 * Declares an exception type that adds no data of its own, passing any message and inner exception
 * straight to Exception.
 */
using System;

namespace Norrora.IIS.Token {
    [Serializable]
    public class ExpiredToken : Exception {
        public ExpiredToken() : base() { }
        public ExpiredToken(string message) : base(message) { }
        public ExpiredToken(string message, Exception innerException) : base(message, innerException) { }
        /// <summary>
        /// Rebuilds the exception during runtime deserialization.
        /// </summary>
        protected ExpiredToken(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
