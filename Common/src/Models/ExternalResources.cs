/*
 * Data models shared across the server. They map JSON fields to resource links, fix a revocation
 * status at construction, bundle an authentication service with its request and certificates, and
 * name the supported client platforms.
 */
using System.Collections.Generic;
using Common.Models.Fido2;
using Common.Services;
using Newtonsoft.Json;

namespace Common.Models
{
    public class ExternalResources
    {
        /// <summary>
        /// JsonProperty fixes the camelCase JSON field names, so renaming a C# property does not
        /// change the wire format.
        /// </summary>
        [JsonProperty("unlockInstructions")]
        public UrlResource UnlockInstructions { get; set; }
        [JsonProperty("testSite")]
        public UrlResource TestSite { get; set; }
        [JsonProperty("licenseInformation")]
        public UrlResource LicenseInformation { get; set; }
        [JsonProperty("userManual")]
        public UrlResource UserManual { get; set; }
        [JsonProperty("selfService")]
        public UrlResource SelfService { get; set; }
        [JsonProperty("sithsEIdPortal")]
        public UrlResource SithsEIdPortal { get; set; }
        [JsonProperty("certificateServices")]
        public UrlResource CertificateServices { get; set; }
    }

    public class GracePeriodRevocationStatus : RevocationStatus
    {
        /// <summary>
        /// Sets the inherited Status and Reason, so each instance carries both values from the
        /// moment it is created.
        /// </summary>
        public GracePeriodRevocationStatus(CredentialStatus status, RevocationReason reason)
        {
            Status = status;
            Reason = reason;
        }
    }

    public class AuthenticationServiceRegistrationInfo
    {
        public IAuthenticationService AuthenticationService { get; set; }
        public PublicKeyCredentialRequestOptions RelatedAuthenticationRequest { get; set; }
        public List<System.Security.Cryptography.X509Certificates.X509Certificate2> UnregisteredCertificates { get; set; }
    }

    public static class AvailablePlatforms
    {
        /// <summary>
        /// Platform identifiers kept as uppercase strings.
        /// </summary>
        public static readonly string IOS = "IOS";
        public static readonly string IPADOS = "IPADOS";
        public static readonly string ANDROID = "ANDROID";

        public static readonly string WINDOWS = "WINDOWS";
    }
}
