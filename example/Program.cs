/*
 * A host of the card management client: `dotnet run -- SERVICE_URL PIN`. It signs a random
 * challenge with a self-signed certificate, initializes and connects CardMgmtManager, and then
 * does the host's side of the jobs from console lines: readers and cards in the token layer
 * stand-in, the connection mode and info, and disconnecting.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Messages.Internal;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using Tokens;

namespace Example
{
    /// <summary>
    /// Console host of the card management client: it connects CardMgmtManager once at start-up,
    /// then plays the token layer and the user from typed lines until the input ends or "quit" is
    /// typed.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Only the PUK is typed for "insert": the card gets the PIN from the command line, or no
        /// PIN at all when "inactive" follows.
        /// </summary>
        private const string Usage = @"Commands:
  attach READER | detach READER
  insert READER TOKEN PUK [inactive] | remove READER      (the card's PIN is the one given)
  mode | info | disconnect | disconnect delayed | quit";

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: dotnet run -- SERVICE_URL PIN");
                return;
            }

            var url = args[0];
            var pin = args[1];

            // The same key signs the challenge and backs the self-signed certificate, so the
            // service can check the signature with the certificate's public key.
            using var rsa = RSA.Create(2048);
            var certificate = new CertificateRequest("CN=Card management host", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            var challenge = StringUtils.GenerateRandomNumbers(20);
            var signature = rsa.SignData(Encoding.UTF8.GetBytes(challenge), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

            // The second callback hands the manager the command-line PIN as a SecureString; the
            // error callback uses ?. because an error event can lack its Error.
            var manager = CardMgmtManager.Instance.Initialize(null,
                () => new AuthenticationInfo { Pin = StringUtils.ToSecureString(pin) },
                e => Console.WriteLine($"Error from the card management service: {e.Error?.Name} {e.Message}"));
            // A failed connect doesn't end the program, so the token commands still work offline.
            Console.WriteLine(manager.Connect(url, challenge, signature, certificate) ? $"Connected to {url}" : $"Not connected to {url}");
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                // RemoveEmptyEntries keeps repeated spaces from making empty words; a blank line
                // gives no words and falls to the empty case.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.Length > 0 ? words[0] : "")
                    {
                        case "": break;
                        case "attach": TokenManager.Instance.AttachReader(words[1]); break;
                        case "detach": TokenManager.Instance.DetachReader(words[1]); break;
                        case "insert":
                            // "insert R1 T1 PUK1 inactive" makes a card with a null PIN; any other
                            // fifth word, or none, gives the typed PIN.
                            var inactive = words.Length > 4 && words[4] == "inactive";
                            TokenManager.Instance.InsertCard(words[1], new SoftCard(words[2], inactive ? null : pin, words[3]));
                            break;
                        case "remove": TokenManager.Instance.RemoveCard(words[1]); break;
                        case "mode": Console.WriteLine($"Mode: {WeakReferenceMessenger.Default.Send(new GetConnectionModeRequest()).Response}"); break;
                        // GetConnectionInfo gives null when there is no connection, which prints
                        // "none".
                        case "info": Console.WriteLine($"Connection certificate: {manager.GetConnectionInfo()?.Certificate.Subject ?? "none (not connected)"}"); break;
                        // Only "disconnect delayed" passes true; any other second word passes
                        // false.
                        case "disconnect": manager.Disconnect(words.Length > 1 && words[1] == "delayed"); break;
                        default: Console.WriteLine(Usage); break;
                    }
                }
                catch (Exception e)
                {
                    // A command with too few words throws on words[1] and lands here, printing the
                    // usage again.
                    Console.WriteLine($"{e.Message}\n{Usage}");
                }
            }

            // Runs after "quit" or the end of input, so the connection is always closed on the way
            // out.
            manager.Disconnect();
        }
    }
}
