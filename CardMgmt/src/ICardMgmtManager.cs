/*
 * What a host calls on the card management module: initialize it, connect to the service, send
 * events and disconnect.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using Common.Models;

namespace CardMgmt
{
    public interface ICardMgmtManager
    {
        ICardMgmtManager Initialize(ILocalConfiguration settings, Func<AuthenticationInfo> getAuthenticationInfo, Action<CardMgmtServiceException> errorHandler = null);

        bool IsInitialized();

        bool Connect(string serviceUrl, string challenge, byte[] challengeSignature, X509Certificate2 signatureCertificate);

        bool SendEvent(MessageNameType eventName, object body = null);

        void Disconnect(bool delayed = false, bool sendClientClosed = true);

        bool IsConnected();

        ConnectionInfo GetConnectionInfo();
    }
}
