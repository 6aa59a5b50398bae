using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using CardMgmt.Models;
using CardMgmt.Models.Enums;
using StandInService = CardMgmtService.CardMgmtService;

namespace Security.Tests.CardMgmt
{
    /// <summary>The stand-in service on a free local port, with what clients send it queued.</summary>
    public sealed class TestService : IDisposable
    {
        public StandInService Service { get; }
        public string Url { get; }
        private readonly BlockingCollection<(string Destination, Message Message)> received = new BlockingCollection<(string, Message)>();

        public TestService(ConnectionModeType mode = ConnectionModeType.Operator)
        {
            // Binding to port 0 lets the operating system pick a free port. The listener is
            // stopped at once so the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Service = new StandInService(port, mode);
            // Each message the service receives is queued in arrival order.
            Service.Received += (destination, message) => received.Add((destination, message));
            Url = $"ws://localhost:{port}{StandInService.ServicePath}";
        }

        /// <summary>The next message with the given name, or null when none comes in time.</summary>
        public (string Destination, Message Message) Next(MessageNameType name, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            // Each wait lasts only for the time left until the deadline, clamped at zero. Messages
            // with other names are taken and dropped, so later calls cannot see them.
            while (received.TryTake(out var item, Math.Max(0, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                if (item.Message.Header.Name == name)
                    return item;
            }

            // On timeout both parts are null, which tests use to assert that no such message came.
            return (null, null);
        }

        public void Dispose()
        {
            Service.Dispose();
        }
    }
}
