using System;
using System.Collections.Concurrent;
using System.Text;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using Common.Utils;
using Xunit;

namespace Security.Tests.CardMgmt
{
    /// <summary>
    /// CardMgmtManager and TokenManager are process-wide: the tests that use them run one at a
    /// time, with the manager initialized once.
    /// </summary>
    [CollectionDefinition("CardMgmt")]
    public class CardMgmtCollection : ICollectionFixture<CardMgmtFixture>
    {
    }

    public class CardMgmtFixture
    {
        public string Pin { get; set; } = "1234";
        public ConcurrentQueue<CardMgmtServiceException> Errors { get; } = new ConcurrentQueue<CardMgmtServiceException>();
        public ICardMgmtManager Manager { get; }
        public TestCertificate Client { get; } = new TestCertificate("CN=Client");

        public CardMgmtFixture()
        {
            Manager = CardMgmtManager.Instance.Initialize(null, () => new AuthenticationInfo { Pin = Pin == null ? null : StringUtils.ToSecureString(Pin) }, Errors.Enqueue);
        }

        /// <summary>Connects with a fresh challenge signed by the client certificate, or by another key when forged.</summary>
        public bool Connect(TestService service, bool forged = false)
        {
            var challenge = StringUtils.GenerateRandomNumbers(20);
            var signature = (forged ? new TestCertificate() : Client).Sign(Encoding.UTF8.GetBytes(challenge));
            return Manager.Connect(service.Url, challenge, signature, Client.Certificate2);
        }
    }
}
