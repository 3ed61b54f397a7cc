/*
 * Defines the exception thrown for an empty argument list, which Main turns into the usage
 * message, and for an MUI header failing its check.
 */
using System;

namespace Pes2Pgs
{
    [Serializable]
    public class SomeException : Exception
    {
        public SomeException() { }
        public SomeException(string message) : base(message) { }
        public SomeException(string message, Exception inner) : base(message, inner) { }
        protected SomeException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
