/*
 * Console of the card management stand-in service: `dotnet run -- PORT [MODE]`. Each line typed
 * sends one request to the connected client; every response, error and event is printed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CardMgmt.Models;
using CardMgmt.Models.Enums;
using CardMgmt.Utils;
using Tokens.Models;

namespace CardMgmtService
{
    public static class Program
    {
        private const string Usage = @"Commands:
  listReaders | getStatus | getToken READER
  blockPin TOKEN PINTYPE | logoutPin TOKEN PINTYPE        (PINTYPE: Authentication or Signature)
  genCsr TOKEN SUBJECT [Authentication|Signature|Encryption]
  downloadCert TOKEN     (certificate for the last CSR)   | delCert TOKEN (the last certificate)
  reAuthenticate
  unblockPin TOKEN PINTYPE PUK | activateToken TOKEN PUK
  close   (drops the client's connection uncleanly)       | quit";

        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8088;
            var mode = args.Length > 1 ? Enum.Parse<ConnectionModeType>(args[1], true) : ConnectionModeType.Operator;
            using var service = new CardMgmtService(port, mode);
            service.Received += (destination, message) => Console.WriteLine($"<- {message.Header.Name} {message.Header.Type} on {destination}: {message.ToJson()}");

            Console.WriteLine($"Card management stand-in service on ws://localhost:{port}{CardMgmtService.ServicePath} (mode {mode})");
            Console.WriteLine(Usage);

            string line;
            while ((line = Console.ReadLine()) != "quit")
            {
                if (line == null)
                {
                    Thread.Sleep(Timeout.Infinite); // no console: serve until stopped
                }

                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    var request = Run(service, words);
                    if (request != null)
                        Console.WriteLine($"-> {request.Header.Name}: {request.ToJson()}");
                }
                catch (Exception e)
                {
                    Console.WriteLine($"{e.Message}\n{Usage}");
                }
            }
        }

        private static Message Run(CardMgmtService service, string[] words)
        {
            switch (words.Length > 0 ? words[0] : "")
            {
                case "": return null;
                case "listReaders": return service.Send(MessageUtils.CreateListReadersReq());
                case "getStatus": return service.Send(MessageUtils.CreateGetStatusReq());
                case "getToken": return service.Send(MessageUtils.CreateGetTokenReq(words[1]));
                case "blockPin": return service.Send(MessageUtils.CreateBlockPinReq(words[1], PinTypes(words[2])));
                case "logoutPin": return service.Send(MessageUtils.CreateLogoutPinReq(words[1], PinTypes(words[2])));
                case "genCsr":
                    var keyType = words.Length > 3 ? Enum.Parse<KeySpecType>(words[3], true) : KeySpecType.Authentication;
                    return service.Send(MessageUtils.CreateGenCsrReq(words[1], words[2], keyType, AlgorithmType.Rsa, "2048"));
                case "downloadCert": return service.Send(MessageUtils.CreateDownloadCertReq(words[1], service.LastCsr.KeyId, service.IssueCertificate()));
                case "delCert": return service.Send(MessageUtils.CreateDelCertReq(words[1], service.LastCertificate));
                case "reAuthenticate": return service.SendChallenge();
                case "unblockPin": return service.SendPukRequest(words[1], Enum.Parse<PinType>(words[2], true), words[3], false);
                case "activateToken": return service.SendPukRequest(words[1], PinType.Authentication, words[2], true);
                case "close":
                    service.CloseUncleanly();
                    return null;
                default: throw new ArgumentException($"Unknown command: {words[0]}");
            }
        }

        private static List<PinType> PinTypes(string pinType)
        {
            return new List<PinType> { Enum.Parse<PinType>(pinType, true) };
        }
    }
}
