using System;
using System.Threading;
using CardMgmt;
using CardMgmt.Models;
using CardMgmt.Models.Enums;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Utils;
using Common.Models;
using CommunityToolkit.Mvvm.Messaging;
using Tokens;
using Xunit;

namespace Security.Tests.CardMgmt
{
    /// <summary>
    /// Being in the CardMgmt collection keeps these tests from running in parallel with the others
    /// that use the singleton manager and TokenManager. All of them share one fixture.
    /// </summary>
    [Collection("CardMgmt")]
    public class CardMgmtManagerTests
    {
        private readonly CardMgmtFixture fixture;

        public CardMgmtManagerTests(CardMgmtFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Sends a GetConnectionModeRequest to the default messenger and reads the reply at once.
        /// Reading Response fails if no recipient has replied.
        /// </summary>
        private static ConnectionModeType Mode() => WeakReferenceMessenger.Default.Send(new GetConnectionModeRequest()).Response;

        [Fact]
        public void ConnectIsVerifiedByTheService()
        {
            using var service = new TestService();

            // Connect must return true, the service must receive ConnectionVerifiedResp, and the
            // mode must be Operator, which is the mode TestService starts in by default.
            Assert.True(fixture.Connect(service));

            Assert.NotNull(service.Next(MessageNameType.ConnectionVerifiedResp).Message);
            Assert.Equal(ConnectionModeType.Operator, Mode());
            Assert.True(fixture.Manager.IsConnected());
            Assert.Equal(fixture.Client.Certificate2.RawData, fixture.Manager.GetConnectionInfo().Certificate.RawData);

            // A request sent from the service side must be answered with a ResponseId equal to the
            // request's Id, which shows the live connection carries replies back.
            var request = service.Service.Send(MessageUtils.CreateGetStatusReq());
            var response = service.Next(MessageNameType.GetStatusResp).Message;
            Assert.Equal(request.Header.Id, response.Header.ResponseId);

            // After Disconnect the service sees ClientClosedEvent, the manager reports no
            // connection and no connection info, and the mode falls back to NotAuthenticated.
            fixture.Manager.Disconnect();
            Assert.NotNull(service.Next(MessageNameType.ClientClosedEvent).Message);
            Assert.False(fixture.Manager.IsConnected());
            Assert.Null(fixture.Manager.GetConnectionInfo());
            Assert.Equal(ConnectionModeType.NotAuthenticated, Mode());
        }

        [Fact]
        public void RefusedConnectReachesErrorHandlerAndRequestsGetNoReply()
        {
            using var service = new TestService();
            // The error queue lives in the shared fixture, so errors left by earlier tests are
            // cleared before this test counts on the first one.
            fixture.Errors.Clear();

            // The client certificate is presented with a challenge signed by a fresh, unrelated
            // key. The return value is not checked, only the effects.
            fixture.Connect(service, forged: true);
            // The error reaches the handler asynchronously, so a fixed wait gives it time before
            // the queue is read.
            Thread.Sleep(500);

            Assert.True(fixture.Errors.TryDequeue(out var error));
            Assert.Equal(ErrorNameType.ClientError, error.Error.Name);
            Assert.Equal(ConnectionModeType.NotAuthenticated, Mode());
            // With the connection refused, a ListReadersReq must get no ListReadersResp within 1.5
            // seconds.
            service.Service.Send(MessageUtils.CreateListReadersReq());
            Assert.Null(service.Next(MessageNameType.ListReadersResp, 1500).Message);
            fixture.Manager.Disconnect();
        }

        [Fact]
        public void ReaderAndCardChangesReachTheServiceAsEvents()
        {
            using var service = new TestService();
            fixture.Connect(service);
            // Waits for ConnectionVerifiedResp so the session is up before TokenManager raises its
            // events.
            service.Next(MessageNameType.ConnectionVerifiedResp);

            // Attaching and then inserting raises two TokensChanged events: a
            // DeviceChangeEventArgs, then a CardStatusEventArgs with state Present. The service
            // must see them as ReaderAddedEvent followed by TokenInsertedEvent.
            TokenManager.Instance.AttachReader("Events reader");
            TokenManager.Instance.InsertCard("Events reader", new SoftCard("events-token", "1234", "87654321"));

            var added = service.Next(MessageNameType.ReaderAddedEvent).Message.GetBody<ReaderInfo>();
            var inserted = service.Next(MessageNameType.TokenInsertedEvent).Message.GetBody<ReaderInfo>();
            Assert.Equal("Events reader", added.ReaderId);
            Assert.Equal(ReaderType.SithsCard, added.Type);
            Assert.Equal("Events reader", inserted.ReaderId);
            Assert.True(inserted.HasToken);
            Assert.Equal(ReaderType.SithsCard, inserted.Type);
            // Detaching removes the reader from the singleton TokenManager, so later tests that
            // list readers do not see it.
            TokenManager.Instance.DetachReader("Events reader");
            fixture.Manager.Disconnect();
        }

        [Fact]
        public void LateResponseSentThroughTheMessengerReachesTheService()
        {
            using var service = new TestService();
            fixture.Connect(service);
            service.Next(MessageNameType.ConnectionVerifiedResp);

            // The response goes out on the default messenger rather than as a reply to a request
            // from the service.
            WeakReferenceMessenger.Default.Send(MessageUtils.CreateCloseResp("some-request-id"));

            var (destination, message) = service.Next(MessageNameType.CloseResp);
            // The destination must be OutgoingResponseTopic, then the service's nonce, then the
            // response id, joined with slashes.
            Assert.Equal($"{CardMgmtManager.OutgoingResponseTopic}/{service.Service.Nonce}/some-request-id", destination);
            Assert.Equal("some-request-id", message.Header.ResponseId);
            fixture.Manager.Disconnect();
        }

        [Fact]
        public void UncleanCloseReconnects()
        {
            using var service = new TestService();
            fixture.Connect(service);
            service.Next(MessageNameType.ConnectionVerifiedResp);

            // CloseUncleanly drops the connection without a clean close.
            service.Service.CloseUncleanly();

            // A second ConnectionVerifiedResp within 15 seconds is taken as proof that the manager
            // reconnected on its own.
            Assert.NotNull(service.Next(MessageNameType.ConnectionVerifiedResp, 15000).Message);
            Assert.True(fixture.Manager.IsConnected());
            fixture.Manager.Disconnect();
        }

        [Fact]
        public void CleanCloseByTheServiceEndsTheSession()
        {
            // There is no using here, because the test disposes the service itself and then
            // watches for the effect.
            var service = new TestService();
            fixture.Connect(service);
            service.Next(MessageNameType.ConnectionVerifiedResp);

            service.Dispose();

            // Polls up to 50 times at 100 ms, about five seconds, for the manager to notice the
            // close.
            for (var i = 0; i < 50 && fixture.Manager.IsConnected(); i++)
                Thread.Sleep(100);
            Assert.False(fixture.Manager.IsConnected());
            Assert.Equal(ConnectionModeType.NotAuthenticated, Mode());
        }

        [Fact]
        public void AuthenticatedModeAnswersOnlyRequestsWithoutPin()
        {
            // The service starts in Authenticated mode instead of the default Operator.
            using var service = new TestService(ConnectionModeType.Authenticated);
            fixture.Connect(service);
            service.Next(MessageNameType.ConnectionVerifiedResp);

            service.Service.Send(MessageUtils.CreateListReadersReq());
            Assert.Equal(MessageType.Response, service.Next(MessageNameType.ListReadersResp).Message.Header.Type);
            // GetTokenReq must come back as an Error that keeps the request's name and carries
            // NotAllowed. ListReadersReq above still gets a Response.
            service.Service.Send(MessageUtils.CreateGetTokenReq("any reader"));
            var refused = service.Next(MessageNameType.GetTokenReq).Message;
            Assert.Equal(MessageType.Error, refused.Header.Type);
            Assert.Equal(ErrorNameType.NotAllowed, refused.GetBody<ErrorInfo>().Name);
            fixture.Manager.Disconnect();
        }
    }
}
