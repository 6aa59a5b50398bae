/*
 * Stand-in for a smart card, a device: a software card with an authentication and a signature
 * PIN, a PUK, RSA keys and certificates. PINs block after three wrong tries and are unblocked with
 * the PUK; a card made not activated gets its PINs when it is activated with the PUK. The key
 * operations are done for real with BouncyCastle; the private keys never leave the card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Tokens.Models;

namespace Tokens
{
    public class SoftCard
    {
        public const int PinTries = 3;

        public class Pin
        {
            public string Value { get; set; }
            public int TriesLeft { get; set; } = PinTries;
            public bool Blocked => TriesLeft == 0;
            public bool LoggedIn { get; set; }
        }

        public class Key
        {
            internal AsymmetricCipherKeyPair KeyPair { get; set; }
            public string Id { get; set; }
            public AsymmetricKeyParameter PublicKey => KeyPair.Public;
            public List<byte[]> Certificates { get; } = new List<byte[]>();
        }

        private readonly string puk;

        public string TokenId { get; }

        public byte[] Atr { get; } = { 0x3B, 0x7F, 0x96, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0 };

        public bool Activated { get; private set; }

        public Dictionary<PinType, Pin> Pins { get; } = new Dictionary<PinType, Pin>();

        public List<Key> Keys { get; } = new List<Key>();

        /// <summary>
        /// A card with one key and a self-signed certificate for it. With a null pin the card is
        /// not activated and has no PINs until Activate.
        /// </summary>
        public SoftCard(string tokenId, string pin, string puk)
        {
            TokenId = tokenId;
            this.puk = puk;
            Activated = pin != null;
            foreach (PinType type in Enum.GetValues(typeof(PinType)))
                Pins[type] = new Pin { Value = pin };

            var key = GenerateKey(2048);
            key.Id = "01";
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            generator.SetIssuerDN(new X509Name($"CN={tokenId}"));
            generator.SetSubjectDN(new X509Name($"CN={tokenId}"));
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(1));
            generator.SetPublicKey(key.PublicKey);
            key.Certificates.Add(generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", key.KeyPair.Private)).GetEncoded());
        }

        /// <summary>
        /// Checks the PIN; a wrong one uses up a try, and the last try blocks it.
        /// </summary>
        public bool VerifyPin(PinType type, SecureString pin)
        {
            var entry = Pins[type];
            if (!Activated || entry.Blocked)
                return false;

            entry.LoggedIn = ToPlain(pin) == entry.Value;
            entry.TriesLeft = entry.LoggedIn ? PinTries : entry.TriesLeft - 1;
            return entry.LoggedIn;
        }

        public void BlockPin(PinType type)
        {
            Pins[type].TriesLeft = 0;
            Pins[type].LoggedIn = false;
        }

        public void LogoutPin(PinType type)
        {
            Pins[type].LoggedIn = false;
        }

        public bool UnblockPin(PinType type, string givenPuk, SecureString newPin)
        {
            if (givenPuk != puk)
                return false;

            Pins[type] = new Pin { Value = ToPlain(newPin) };
            return true;
        }

        public bool Activate(string givenPuk, SecureString newPin)
        {
            if (givenPuk != puk)
                return false;

            foreach (var type in Pins.Keys.ToList())
                Pins[type] = new Pin { Value = ToPlain(newPin) };
            Activated = true;
            return true;
        }

        public Key GenerateKey(int bits)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), bits));
            var key = new Key { KeyPair = generator.GenerateKeyPair() };
            Keys.Add(key);
            return key;
        }

        /// <summary>
        /// SHA-256 with RSA (PKCS#1 v1.5) over data, with the key's private key.
        /// </summary>
        public byte[] Sign(Key key, byte[] data)
        {
            var signer = SignerUtilities.GetSigner("SHA256WithRSA");
            signer.Init(true, key.KeyPair.Private);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        /// <summary>
        /// RSA (PKCS#1 v1.5) decryption with the key's private key.
        /// </summary>
        public byte[] Decrypt(Key key, byte[] data)
        {
            var cipher = new Pkcs1Encoding(new RsaEngine());
            cipher.Init(false, key.KeyPair.Private);
            return cipher.ProcessBlock(data, 0, data.Length);
        }

        private static string ToPlain(SecureString pin)
        {
            return pin == null ? null : new System.Net.NetworkCredential("", pin).Password;
        }
    }
}
