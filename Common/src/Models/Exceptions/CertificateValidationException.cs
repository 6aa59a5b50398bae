/*
 * An exception that carries the credential id, as a string, of the certificate that failed
 * validation. It matches the string credentialId field of RestServiceCertificateValidationError.
 */
using System;
using System.Runtime.Serialization;
using Common.Utils;

namespace Common.Models.Exceptions
{
    [Serializable]
    public class CertificateValidationException : Exception
    {
        /// <summary>
        /// A string rather than bytes, unlike AuthorizationException.
        /// </summary>
        public string RelatedCredentialId { get; set; }

        public CertificateValidationException()
        {
        }

        public CertificateValidationException(string message, string relatedCredentialId) : base(message)
        {
            RelatedCredentialId = relatedCredentialId;
        }


        public CertificateValidationException(string message, string relatedCredentialId, Exception inner) : base(message, inner)
        {
            RelatedCredentialId = relatedCredentialId;
        }

        /// <summary>
        /// Rebuilds the exception from serialized data through the base Exception constructor.
        /// </summary>
        protected CertificateValidationException(
            SerializationInfo info,
            StreamingContext context) : base(info, context)
        {
        }
    }
}
