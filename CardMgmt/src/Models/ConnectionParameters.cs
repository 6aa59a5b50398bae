/*
 * The arguments of a Connect call, kept for reconnection, and what GetConnectionInfo tells of the
 * current connection.
 */
using System.Security.Cryptography.X509Certificates;

namespace CardMgmt.Models
{
    public class ConnectionParameters
    {
        public string ServiceUrl { get; set; }
        public string Challenge { get; set; }
        public byte[] ChallengeSignature { get; set; }
        public X509Certificate2 SignatureCertificate { get; set; }
    }

    public class ConnectionInfo
    {
        public X509Certificate2 Certificate { get; set; }
    }
}
