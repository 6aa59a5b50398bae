/*
 * An X509Certificate2 that also records whether the certificate was marked read-only when it was
 * created.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace Common.Models
{
    [Serializable]
    public class X509TokenCertificate : X509Certificate2
    {
        /// <summary>
        /// Equivalent to passing readOnly as false.
        /// </summary>
        public X509TokenCertificate(byte[] rawData) : base(rawData)
        {
            ReadOnly = false;
        }

        public X509TokenCertificate(byte[] rawData, bool readOnly) : base(rawData)
        {
            ReadOnly = readOnly;
        }

        /// <summary>
        /// ReadOnly is not restored here, so it stays false after deserialization.
        /// </summary>
        protected X509TokenCertificate(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public bool ReadOnly { get; private set; }
    }
}
