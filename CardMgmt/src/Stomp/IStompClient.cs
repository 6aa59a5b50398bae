/*
 * A STOMP client as CardMgmtManager uses it: connect, subscribe to topics whose messages arrive as
 * T, send messages to topics, and end the session on Dispose.
 */
using System;
using System.Collections.Generic;

namespace CardMgmt.Stomp
{
    public interface IStompClient : IDisposable
    {
        void Connect(Dictionary<string, string> headers);

        void Subscribe<T>(string topic, Dictionary<string, string> headers, Action<object, T> handler);

        void Send(object message, string topic, Dictionary<string, string> headers);
    }
}
