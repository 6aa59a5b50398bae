/*
 * A narrower kind of AuthorizationException, so handlers that catch AuthorizationException catch
 * this too.
 */
using System;
using System.Runtime.Serialization;
using Common.Utils;

namespace Common.Models.Exceptions
{
    public class UnauthorizedIssuerException : AuthorizationException
    {
        public UnauthorizedIssuerException()
        {
        }

        /// <summary>
        /// Passes a null credential id, so RelatedCredentialId stays null.
        /// </summary>
        public UnauthorizedIssuerException(string message) : base(message, null)
        {
        }

        public UnauthorizedIssuerException(string message, byte[] relatedCredentialId) : base(message, relatedCredentialId)
        {
        }

        public UnauthorizedIssuerException(string message, byte[] relatedCredentialId, Exception inner) : 
            base(message, relatedCredentialId, inner)
        {
        }

        /// <summary>
        /// Rebuilds the exception from serialized data through the base class.
        /// </summary>
        protected UnauthorizedIssuerException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
