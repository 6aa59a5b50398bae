/*
 * Reads a signed JWT of client settings into typed properties, checks its signature against
 * candidate signer certificates, and can also write the current properties out as a newly signed
 * token. The token constructor decodes the JWT without checking the signature and maps each known
 * claim onto a property, keeping the decoded token in a field. Validate later checks the signature
 * of that kept token. CreateSignedToken works in the other direction, turning the properties back
 * into claims under the same claim names.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography.X509Certificates;
using Common.Utils;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using NLog;

namespace Common.Models
{
    public class ClientConfiguration : JwtSecurityToken
    {
        /// <summary>
        /// Claim names shared by the parsing switch and by CreateSignedToken, so a token written by
        /// one instance is read back into the same properties.
        /// </summary>
        private const string TrustedClaimType = "trusted";
        private const string CreatedClaimType = "created";
        private const string ClientActiveTimeoutClaimType = "clientActiveTimeout";
        private const string CertificateExpirationNoticeClaimType = "certificateExpirationNotice";
        private const string ConfigurationExpirationClaimType = "configurationExpiration";
        private const string MinLengthPinClaimType = "minLengthPin";
        private const string MaxLengthPinClaimType = "maxLengthPin";
        private const string ExternalResourcesClaimType = "externalResources";
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Set only by the token constructor, and only for a non-null token; Validate reads its
        /// RawData.
        /// </summary>
        private readonly JwtSecurityToken jwtToken;

        /// <summary>
        /// Leaves every property at its default, with Trusted null; CreateSignedToken loops over
        /// Trusted, so Trusted must be assigned before calling it.
        /// </summary>
        public ClientConfiguration()
        {
        }

        /// <summary>
        /// A null token gives an object with all properties at their defaults, including a null
        /// Trusted list. A token that is not a well-formed JWT makes ReadJwtToken throw. Claims
        /// missing from the token leave their properties at default values, for example a PIN
        /// length of 0.
        /// </summary>
        public ClientConfiguration(string token)
        {
            if (token != null)
            {
                var handler = new JwtSecurityTokenHandler();
                jwtToken = handler.ReadJwtToken(token);
                Trusted = new List<X509Certificate2>();

                // The handler turns a JSON array claim into one claim per element. So "trusted":
                // [a, b] arrives as two claims and adds two certificates. A repeated scalar claim
                // overwrites the value before it, so the last one wins. Claim types not listed in
                // the switch are ignored.
                foreach (var claim in jwtToken.Claims)
                {
                    Log.Debug("Parsed client configuration entry: {0} = {1}", claim.Type, claim.Value);

                    switch (claim.Type)
                    {
                        case TrustedClaimType:
                            // Each entry is base64 text of a certificate's raw bytes, the form
                            // CreateSignedToken writes. Bad base64 or bad certificate data throws
                            // and ends construction.
                            Trusted.Add(new X509Certificate2(Base64Utils.Base64Decode(claim.Value)));
                            break;
                        case MinLengthPinClaimType:
                            // Convert.ToInt32 throws FormatException on non-numeric text, which
                            // ends construction.
                            MinLengthPin = Convert.ToInt32(claim.Value);
                            break;
                        case MaxLengthPinClaimType:
                            MaxLengthPin = Convert.ToInt32(claim.Value);
                            break;
                        case CreatedClaimType:
                            // Milliseconds since 1970, as CreateSignedToken writes them.
                            Created = new DateTime(1970, 1, 1).AddMilliseconds(Convert.ToInt64(claim.Value));
                            break;
                        case ClientActiveTimeoutClaimType:
                            // Goes through GetTimeSpan, which throws on text that does not parse,
                            // so one bad duration makes the whole constructor fail.
                            ClientActiveTimeout = GetTimeSpan(claim.Value);
                            break;
                        case CertificateExpirationNoticeClaimType:
                            CertificateExpirationNotice = GetTimeSpan(claim.Value);
                            break;
                        case ConfigurationExpirationClaimType:
                            ConfigurationExpiration = GetTimeSpan(claim.Value);
                            break;
                        case ExternalResourcesClaimType:
                            // Unlike the other claims, a bad value here does not stop
                            // construction: ParseExternalResources logs the error and the property
                            // becomes null.
                            ExternalResources = ParseExternalResources(claim.Value);
                            break;
                    }
                }
            }
        }

        public List<X509Certificate2> Trusted { get; set; }

        public int MinLengthPin { get; set; }

        public int MaxLengthPin { get; set; }

        public TimeSpan ClientActiveTimeout { get; set; }

        public TimeSpan ConfigurationExpiration { get; set; }

        public TimeSpan CertificateExpirationNotice { get; set; }

        public DateTime Created { get; set; }

        public IDictionary<string, ExternalResources> ExternalResources { get; set; }

        /// <summary>
        /// Returns the entry stored under Constants.ExternalResourcePlatform. Returns null when the
        /// dictionary is missing or has no such key.
        /// </summary>
        public ExternalResources GetCurrentExternalResources()
        {
            if (ExternalResources != null &&
                ExternalResources.TryGetValue(Constants.ExternalResourcePlatform, out var resources))
            {
                return resources;
            }

            return null;
        }

        /// <summary>
        /// Tries the certificates in list order and stops at the first one whose key verifies the
        /// signature. Only the signature is checked, because lifetime, audience and issuer checks
        /// are turned off. If no certificate verifies, it throws SecurityTokenValidationException
        /// with the last certificate's error as the inner exception. An empty list throws with no
        /// inner exception.
        /// </summary>
        public void Validate(List<X509Certificate2> signingCertificates)
        {
            var handler = new JwtSecurityTokenHandler();
            var validated = false;
            Exception exception = null;

            foreach (var certificate in signingCertificates)
            {
                try
                {
                    var validationParameters = new TokenValidationParameters
                    {
                        IssuerSigningKey = new X509SecurityKey(certificate),
                        ValidateLifetime = false,
                        ValidateAudience = false,
                        ValidateIssuer = false
                    };

                    handler.ValidateToken(jwtToken.RawData, validationParameters, out _);

                    Log.Debug("Configuration validated successfully! (Subject={0}, Issuer={1}, S/N={2})",
                        certificate.Subject,
                        certificate.Issuer, certificate.GetSerialNumberString());

                    validated = true;
                    exception = null;
                    break;
                }
                catch (Exception e)
                {
                    exception = e;
                    Log.Debug("Configuration validation failed using signer: Subject={0}, Issuer={1}, S/N={2}",
                        certificate.Subject,
                        certificate.Issuer, certificate.GetSerialNumberString());
                }
            }

            if (validated == false)
            {
                Log.Error("Configuration validation failed.");
                throw new SecurityTokenValidationException("Configuration validation failed", exception);
            }
        }

        /// <summary>
        /// Builds claims from the current properties and signs them with the given credentials,
        /// returning the compact token text. Trusted certificates are written as base64 of their
        /// raw bytes, the form the constructor decodes.
        /// </summary>
        public string CreateSignedToken(SigningCredentials signingCredentials)
        {
            var trustedCertificates = new List<string>();
            foreach (var cert in Trusted)
            {
                trustedCertificates.Add(Base64Utils.Base64Encode(cert.RawData));
            }

            var handler = new JwtSecurityTokenHandler();
            var descriptor = new SecurityTokenDescriptor
            {
                Claims = new Dictionary<string, object>
                {
                    { ClientActiveTimeoutClaimType, ClientActiveTimeout },
                    { TrustedClaimType, trustedCertificates },
                    { CreatedClaimType, GetUnixTimeStamp(Created) },
                    { CertificateExpirationNoticeClaimType, CertificateExpirationNotice },
                    { MinLengthPinClaimType, MinLengthPin },
                    { MaxLengthPinClaimType, MaxLengthPin },
                    { ConfigurationExpirationClaimType, ConfigurationExpiration },
                    { ExternalResourcesClaimType, ExternalResources }
                },
                SigningCredentials = signingCredentials
            };

            var token = handler.CreateToken(descriptor);

            return handler.WriteToken(token);
        }

        private long GetUnixTimeStamp(DateTime dateTime)
        {
            return (long)dateTime.Subtract(new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        /// <summary>
        /// Parsing uses TimeSpan.TryParse, so "1.02:30:00" gives 1 day, 2 hours and 30 minutes.
        /// Text that does not parse throws FormatException.
        /// </summary>
        private TimeSpan GetTimeSpan(string s)
        {
            if (TimeSpan.TryParse(s, out var timeSpan))
            {
                Log.Debug("Created timespan: Days={0}, Hours={1}, Minutes={2}, Seconds={3}",
                    timeSpan.Days,
                    timeSpan.Hours, timeSpan.Minutes, timeSpan.Seconds);

                return timeSpan;
            }

            throw new FormatException("Invalid time span format");
        }

        /// <summary>
        /// The claim value is JSON text that maps a platform name to its resources. Any
        /// deserialization error is caught, and the method returns null.
        /// </summary>
        private IDictionary<string, ExternalResources> ParseExternalResources(string jsonData)
        {
            IDictionary<string, ExternalResources> externalResources = null;
            try
            {
                externalResources =
                    JsonConvert.DeserializeObject<IDictionary<string, ExternalResources>>(jsonData);
            }
            catch (Exception e)
            {
                Log.Error("Error while processing external resources in configuration: {0}", e.Message);
            }

            return externalResources;
        }
    }
}
