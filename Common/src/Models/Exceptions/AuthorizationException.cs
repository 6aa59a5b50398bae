/*
 * An exception that carries the raw bytes of the credential id involved in an authorization
 * failure. It mirrors the credentialId field of RestServiceAuthorizationError.
 */
using System;
using System.Runtime.Serialization;
using Common.Utils;

namespace Common.Models.Exceptions
{
    [Serializable]
    public class AuthorizationException : Exception
    {
        /// <summary>
        /// Null after the parameterless or serialization constructors.
        /// </summary>
        public byte[] RelatedCredentialId { get; set; }

        public AuthorizationException()
        {
        }

        public AuthorizationException(string message, byte[] relatedCredentialId) : base(message)
        {
            RelatedCredentialId = relatedCredentialId;
        }

        public AuthorizationException(string message, byte[] relatedCredentialId, Exception inner) : base(message, inner)
        {
            RelatedCredentialId = relatedCredentialId;
        }

        /// <summary>
        /// Rebuilds the exception from serialized data through the base Exception constructor.
        /// </summary>
        protected AuthorizationException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
