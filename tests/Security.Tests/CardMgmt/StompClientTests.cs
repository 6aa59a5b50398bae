using System.Collections.Generic;
using System.Threading;
using CardMgmt.Models;
using CardMgmt.Stomp;
using CardMgmt.Utils;
using WebSocketSharp;
using Xunit;

namespace Security.Tests.CardMgmt
{
    public class StompClientTests
    {
        [Fact]
        public void SentMessageIsRoutedToSubscriptionAndServerCloseIsReported()
        {
            var service = new TestService();
            var closed = new ManualResetEventSlim();
            var received = new ManualResetEventSlim();
            Message routed = null;
            var headers = new Dictionary<string, string> { { "accept-version", "1.1" } };
            // The callback passed to the constructor signals that the server closed the
            // connection.
            using var client = new StompWebsocketClient(service.Url, args => closed.Set());

            client.Connect(headers);
            client.Subscribe<Message>("/topic/test", headers, (sender, message) => { routed = message; received.Set(); });
            var sent = MessageUtils.CreateGetTokenReq("reader-1");
            client.Send(sent, "/topic/test", headers);

            Assert.True(received.Wait(5000));
            Assert.Equal(sent.Header.Id, routed.Header.Id);
            Assert.Equal("reader-1", routed.GetBody<GetTokenReq>().ReaderId);

            // The service is disposed by hand rather than by using, because its close is what the
            // test checks.
            service.Dispose();
            Assert.True(closed.Wait(5000));
        }
    }
}
