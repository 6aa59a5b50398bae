/*
 * Fixed names and values used across the client: registry value and subkey names, HTTP header
 * names, a local named-pipe endpoint, a file name, a start flag, timing and retry numbers, and a
 * per-user data folder. The fields are static readonly, so their values are set once when the
 * class is first used.
 */
using System;
using System.IO;

namespace Common.Models
{
    public static class Constants
    {
        /// <summary>
        /// A fixed 16-byte identifier value.
        /// </summary>
        public static readonly byte[] AuthenticatorId = { 0x50, 0xF7, 0x58, 0x09, 0xAF, 0x8B, 0x84, 0x07, 0x7B, 0x1B, 0xD4, 0xFF, 0xEA, 0xC6, 0xFA, 0xC4 };
        public static readonly string ConfigurationRegistryValue = "ClientConfiguration";
        public static readonly string DisableNotificationRegistryValue = "DisableNotification";
        public static readonly string EnableDebugLogRegistryValue = "EnableDebugLog";
        public static readonly string LastNotificationRegistryValue = "LastNotification";
        public static readonly string LastOrderTokenIdRegistryValue = "LastOrderTokenId";
        public static readonly string NotificationRegistrySubKey = "Notifications";
        public static readonly string LocalConfigurationRegistryValue = "LocalConfiguration";
        public static readonly string AllowConfigurationChangeRegistryValue = "AllowConfigurationChange";
        /// <summary>
        /// This path begins at Software, so it is relative to whichever registry hive the caller
        /// opens.
        /// </summary>
        public static readonly string DefaultBaseRegistrySubKey = @"Software\Jalratro\AuthenticationClient";
        public static readonly string LocalConfigurationSubKey = "LocalConfiguration";
        public static readonly string Pkcs11Application = "authenticationclient";
        public static readonly string SignatureCounterObjectLabel = "signaturecounter";
        public static readonly string UserAgentWindows = "nls.app.windows";
        public static readonly string HeaderUserAgent = "User-Agent";
        public static readonly string HeaderPlatformType = "Platform-Type";
        public static readonly string HeaderPlatformOsVer = "Platform-OSVer";
        public static readonly string HeaderAppVersion = "App-Version";
        /// <summary>
        /// A local named-pipe address, so the service behind it can only be reached on the same
        /// machine.
        /// </summary>
        public static readonly string RunServiceBaseEndpoint = @"net.pipe://localhost/authenticationclient/runservice";
        public static readonly string ApplicationConfigFileName = @"SITHS_eID.exe.config";
        public static readonly string StartFlagHide = "-hide";
        public static readonly string ExternalResourcePlatform = @"windows";
        public static readonly int DefaultMaxLengthPin = 6;
        public static readonly int CardMgmtKeepAliveInterval = 60000;
        public static readonly int ReloadTokensTimeout = 120000;
        public static readonly int TokenManagerSelfHealingAttempts = 10;
        public static readonly int TokenManagerSelfHealingDelay = 5000;
        public static readonly int CardMgmtManagerSelfHealingDelay = 5000;
        public static readonly int CertificateStatusGracePeriod = 15;
        /// <summary>
        /// Built when the class is first used from the current user's roaming application-data
        /// folder plus two subfolder names. Nothing here creates the folder.
        /// </summary>
        public static readonly string AppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalratro", "SITHS eID");
    }
}
