/*
 * Exception for verification failures, with the standard constructors, including the one that
 * deserializes this [Serializable] type.
 */
using System;
using System.Runtime.Serialization;

namespace OpenAutoPatchCompat.Core
{
    [Serializable]
    public sealed class PatchVerificationException : Exception
    {
        public PatchVerificationException()
        {
        }

        public PatchVerificationException(string message) : base(message)
        {
        }

        public PatchVerificationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        private PatchVerificationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
