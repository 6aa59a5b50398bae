/*
 * Reads and writes an attestation object in CBOR: a format name, an attestation statement
 * (algorithm, signature and certificate chain) and raw authenticator data. The bytes constructor
 * decodes, and GetEncoded builds the map back up.
 */
using System.IO;
using PeterO.Cbor;

namespace Common.Models.Fido2
{
    public class AttestationObject
    {
        public AttestationObject()
        {
        }

        /// <summary>
        /// Reads one CBOR item from the bytes and maps it onto a temporary instance, then copies
        /// its fields. The attestation statement is rebuilt as a new object, but the byte arrays
        /// and the list are shared. Decoding fails if the data has no attestation statement.
        /// </summary>
        public AttestationObject(byte[] encoded)
        {
            using (var stream = new MemoryStream(encoded))
            {
                var ao = CBORObject.Read(stream).ToObject<AttestationObject>();
                Fmt = ao.Fmt;
                AttStmt = new AttestationStatement
                {
                    Alg = ao.AttStmt.Alg,
                    Sig = ao.AttStmt.Sig,
                    X5c = ao.AttStmt.X5c
                };
                AuthData = ao.AuthData;
            }
        }

        // Format
        public string Fmt { get; set; }

        // Attestation statement
        public AttestationStatement AttStmt { get; set; }

        // Raw encoded Authenticator data
        public byte[] AuthData { get; set; }

        /// <summary>
        /// Writes a map with keys fmt, attStmt (alg, sig, x5c) and authData. AttStmt must be set
        /// before this is called.
        /// </summary>
        public byte[] GetEncoded()
        {
            return CBORObject.NewMap()
                .Add("fmt", Fmt)
                .Add("attStmt", CBORObject.NewMap()
                    .Add("alg", AttStmt.Alg)
                    .Add("sig", AttStmt.Sig)
                    .Add("x5c", AttStmt.X5c)
                ).Add("authData", AuthData)
                .EncodeToBytes();
        }
    }
}
