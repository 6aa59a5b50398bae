/*
 * STOMP 1.1 over a WebSocketSharp websocket. Frames are text: the command, header lines, an empty
 * line and the body, ended by a NUL. Bodies are JSON: a MESSAGE frame goes to the handler of the
 * subscription it names, read as that subscription's type. A close of the opened websocket is
 * handed to the close callback given to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NLog;
using WebSocketSharp;

namespace CardMgmt.Stomp
{
    public class StompWebsocketClient : IStompClient
    {
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        private readonly WebSocket webSocket;

        /// <summary>
        /// Handlers of the subscriptions by their id; each takes the JSON body of a MESSAGE frame.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<string>> subscriptions = new ConcurrentDictionary<string, Action<string>>();

        private int subscriptionCount;

        /// <summary>
        /// Set once the websocket is open; only closes after that reach the close callback.
        /// </summary>
        private volatile bool opened;

        public StompWebsocketClient(string url, Action<CloseEventArgs> closeHandler)
        {
            webSocket = new WebSocket(url);
            webSocket.Log.Output = (data, file) => Log.Debug("WebSocket: {0}", data.Message);
            webSocket.OnMessage += (sender, args) => ProcessFrame(args.Data);
            // A connect that fails never opened the websocket: Connect reports it by throwing.
            webSocket.OnClose += (sender, args) =>
            {
                Log.Debug("WebSocket closed (Code={0}, WasClean={1})", args.Code, args.WasClean);
                if (opened)
                    closeHandler(args);
            };
        }

        public void Connect(Dictionary<string, string> headers)
        {
            webSocket.Connect();
            if (webSocket.ReadyState != WebSocketState.Open)
                throw new InvalidOperationException($"Cannot connect to {webSocket.Url}");

            opened = true;
            SendFrame("CONNECT", headers, "");
        }

        public void Subscribe<T>(string topic, Dictionary<string, string> headers, Action<object, T> handler)
        {
            var id = $"sub-{Interlocked.Increment(ref subscriptionCount)}";
            subscriptions[id] = body => handler(this, JsonConvert.DeserializeObject<T>(body));

            SendFrame("SUBSCRIBE", new Dictionary<string, string>(headers)
            {
                [StompHeader.Id] = id,
                [StompHeader.Destination] = topic
            }, "");
        }

        public void Send(object message, string topic, Dictionary<string, string> headers)
        {
            var body = JsonConvert.SerializeObject(message);
            SendFrame("SEND", new Dictionary<string, string>(headers)
            {
                [StompHeader.Destination] = topic,
                [StompHeader.ContentType] = "application/json",
                [StompHeader.ContentLength] = Encoding.UTF8.GetByteCount(body).ToString()
            }, body);
        }

        public void Dispose()
        {
            if (webSocket.ReadyState == WebSocketState.Open)
            {
                SendFrame("DISCONNECT", new Dictionary<string, string>(), "");
                webSocket.Close(CloseStatusCode.Normal);
            }
        }

        private void SendFrame(string command, Dictionary<string, string> headers, string body)
        {
            webSocket.Send(new StompFrame(command, headers, body).ToString());
        }

        private void ProcessFrame(string text)
        {
            var frame = StompFrame.Parse(text);
            if (frame == null)
                return;

            if (frame.Command == "MESSAGE" && frame.Headers.TryGetValue("subscription", out var id) && subscriptions.TryGetValue(id, out var handler))
                handler(frame.Body);
            else if (frame.Command == "ERROR")
                Log.Error("STOMP error frame received: {0} {1}", frame.Headers.GetValueOrDefault("message"), frame.Body);
            else
                Log.Debug("STOMP {0} frame received", frame.Command);
        }
    }
}
