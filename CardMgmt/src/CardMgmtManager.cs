/*
 * Keeps one process-wide STOMP-over-websocket session with the card management service and moves
 * messages between it and the local token layer. Connect builds the client, subscribes to the
 * request and authentication-response topics under the client nonce, starts the keep-alive timer
 * and sends the signed connect request. The session stays NotAuthenticated until a
 * ConnectionVerifiedReq sets the connection mode. After that, incoming requests go to the message
 * processor, replies go back on the response topic, and token-manager events and timer ticks go
 * out through SendEvent. An unclean close that was not requested starts a reconnect loop with the
 * saved connection parameters. Connect and message handling rely on the STOMP headers and message
 * processor that Initialize creates.
 */
using System;
using System.Collections.Generic;
using CardMgmt.Models;
using CardMgmt.Models.Exceptions;
using CardMgmt.Stomp;
using NLog;
using CardMgmt.Processors;
using CardMgmt.Utils;
using Common.Models;
using Common.Utils;
using CommunityToolkit.Mvvm.Messaging;
using CardMgmt.Models.Messages.Internal;
using CardMgmt.Models.Messages.Cms;
using Token.Models;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Threading.Tasks;
using CardMgmt.Models.Enums;
using PCSC.Monitoring;
using Tokens;
using Org.BouncyCastle.Pkcs;
using WebSocketSharp;

namespace CardMgmt
{
    public partial class CardMgmtManager : ICardMgmtManager
    {
        /// <summary>
        /// Logger instance for logging messages of the CardMgmtManager
        /// </summary>
        private static readonly NLog.Logger Log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mutex object for locking purposes
        /// </summary>
        private static readonly object mutex = new object();

        /// <summary>
        /// CardMgmtManager instance after calling GetInstance()
        /// </summary>
        private static ICardMgmtManager instance = null;

        /// <summary>
        /// Set by Disconnect(delayed: true). While it is set, HandleClose skips reconnection, and
        /// ProcessCardMgmtMessage disconnects after sending the response to the next authenticated
        /// request and then clears it.
        /// </summary>
        public bool CloseConnectionRequested { get; set; }

        /// <summary>
        /// Set only at the end of Initialize and never cleared in this class; IsInitialized reports
        /// it.
        /// </summary>
        private bool initialized = false;

        /// <summary>
        /// Flag that indicates whether this instance of the CardMgmtManager is connected or not
        /// </summary>
        private bool connected = false;

        /// <summary>
        /// Connection mode of the card management, indicating if the connection is just authenticated or verified to be used by an Authorized person or by an Operator.
        /// Authenticated mode only allows non-PIN-related operations (like listReaders), while the others allow PIN related ops too (like getToken)
        /// </summary>
        private ConnectionModeType connectionMode = ConnectionModeType.NotAuthenticated;
        
        /// <summary>
        /// STOMP Client instance for managing the websocket connection
        /// </summary>
        private IStompClient stompClient = null;

        /// <summary>
        /// STOMP protocol headers for the current message processing
        /// </summary>
        private Dictionary<string, string> stompHeaders;

        /// <summary>
        /// Instance for processing the incoming card management messages
        /// </summary>
        private IMessageProcessor messageProcessor = null;
        
        /// <summary>
        /// Client nonce that identifies the current card management session
        /// </summary>
        private string clientNonce = null;

        /// <summary>
        /// Parameters of the last connection attempt, used for automatic reconnection
        /// </summary>
        private ConnectionParameters activeConnectionParameters;

        /// <summary>
        /// Message format STOMP protocol is expecting by default
        /// </summary>
        private static readonly string AcceptableStompVersion = "1.1";
        
        /// <summary>
        /// Topic on which the Card management client instance is subscribed to in order to receive messages from the service
        /// </summary>
        public static readonly string IncomingRequestTopic = "/topic/client/request";

        /// <summary>
        /// Topic on which the Card management client instance should publish its responses to
        /// </summary>
        public static readonly string OutgoingResponseTopic = "/websocket/client/response";
        
        /// <summary>
        /// Topic on which the authenticated connection is made with the card management server
        /// </summary>
        public static readonly string AuthenticationRequestTopic = "/websocket/client/connect";
        
        /// <summary>
        /// Topic on which the authenticated connection respose is received by the card management
        /// </summary>
        public static readonly string AuthenticationResponseTopic = "/topic/client/connectresp";

        /// <summary>
        /// Topic on which the Card management client instance should publish its events to
        /// </summary>
        public static readonly string OutgoingEventTopic = "/websocket/client/event";

        /// <summary>
        /// Error handler that is called when an ERROR message is received
        /// </summary>
        private Action<CardMgmtServiceException> errorHandler;
        
        /// <summary>
        /// Keep Alive Timer
        /// </summary>
        private Timer keepAliveTimer;

        /// <summary>
        /// Private so that instances come only from the Instance property, which creates one
        /// lazily.
        /// </summary>
        private CardMgmtManager()
        {           
        }

        /// <summary>
        /// Initialize card management module
        /// </summary>
        /// <param name="settings">Application settings (locations, timeouts, etc)</param>
        /// <param name="getAuthenticationInfo">Pinpad authentication information (otpRequest)</param>
        /// <param name="errorHandler">Error handler callback function</param>
        public ICardMgmtManager Initialize(ILocalConfiguration settings, Func<AuthenticationInfo> getAuthenticationInfo, System.Action<CardMgmtServiceException> errorHandler = null)
        {
            // May be null; InvokeErrorHandler then only logs instead of calling it.
            this.errorHandler = errorHandler;

            // This same dictionary is passed to every Connect, Subscribe and Send call. Disconnect
            // replaces it with a fresh one that again holds only accepted-version.
            stompHeaders = new Dictionary<string, string>()
            {
                { "accepted-version", AcceptableStompVersion },
            };

            // Guarding with IsDebugEnabled avoids serializing the headers to JSON when debug
            // logging is off.
            if (Log.IsDebugEnabled)
                Log.Debug("Using STOMP headers: {0}", JsonConvert.SerializeObject(stompHeaders));

            // subscribing to token events
            Tokens.TokenManager.Instance.TokensChanged += TokensChanged;
            
            // Create the Message Processor instance
            messageProcessor = new MessageProcessor(getAuthenticationInfo);

            // register for message from Messenger
            WeakReferenceMessenger.Default.Register<CardMgmt.Models.Message>(this, (r, message) =>
            {
                // Handles responses produced later, outside ProcessCardMgmtMessage. The topic uses
                // the message's own Header.ResponseId, so that must already hold the id of the
                // request being answered. For example, nonce abc and ResponseId 42 give
                // /websocket/client/response/abc/42.
                if (message != null)
                {
                    if (Log.IsDebugEnabled)
                        Log.Debug("Sending delayed card management response message: {0}", message.ToJson());

                    // Reads stompClient and clientNonce at send time, so the reply goes over
                    // whichever connection is current at that moment.
                    stompClient.Send(message, $"{CardMgmtManager.OutgoingResponseTopic}/{clientNonce}/{message.Header.ResponseId}", stompHeaders);
                }
                else
                {
                    Log.Debug("Cannot send delayed card management response message because it is null!");
                }
            });

            // Lets other components query the current mode through the messenger. The reply is
            // NotAuthenticated until a ConnectionVerifiedReq has been handled, and again after
            // Disconnect.
            WeakReferenceMessenger.Default.Register<GetConnectionModeRequest>(this, (r, message) =>
            {
                Log.Debug("Received GetConnectionModeRequest");
                message.Reply(connectionMode);
            });

            // Now ready for business
            initialized = true;

            // Returns the static field that the Instance property fills when it creates the
            // object.
            return instance;
        }

        public bool IsInitialized()
        {
            return initialized;
        }

        //
        // ICardMgmtManager interface
        //

        /// <summary>
        /// Connect to the websocket of the card management and send signed authentication request
        /// </summary>
        /// <param name="serviceUrl">Websocket URL</param>
        /// <param name="challenge">Challenge for authentication</param>
        /// <param name="challengeSignature">Detached signature by the client certificate to prevent replay attacks</param>
        /// <param name="signatureCertificate">Client digital signature certificate used for signing</param>
        /// <returns>true, if the connection to the card management service was successful; false otherwise</returns>
        public bool Connect(string serviceUrl, string challenge, byte[] challengeSignature, X509Certificate2 signatureCertificate)
        {
            // The steps run in a fixed order: both subscriptions are in place before the
            // authentication request is sent, so its reply and the later ConnectionVerifiedReq can
            // be received. Any exception is logged and turned into false. Because connected is set
            // only as the last step, a failure before it never sets it in this call.
            try
            {
                // Saved first so that HandleClose can replay the same arguments. A running
                // reconnect loop also compares this Challenge with its own and stops when it
                // differs.
                activeConnectionParameters = new ConnectionParameters
                {
                    ServiceUrl = serviceUrl,
                    Challenge = challenge,
                    ChallengeSignature = challengeSignature,
                    SignatureCertificate = signatureCertificate
                };

                // Disconnect(false, true) disposes the old keep-alive timer and client and resets
                // the mode and headers before the new session is built. The ClientClosedEvent goes
                // out only if the old session was authenticated, because SendEvent checks the
                // mode.
                if (connected)
                {
                    // disconnect stomp com before reconnecting
                    Log.Debug("Client was already connected. disconnecting previous connection");
                    Disconnect(false, true);
                }

                // The challenge doubles as the session nonce that ends every topic. With challenge
                // abc, requests arrive on /topic/client/request/abc and events go to
                // /websocket/client/event/abc.
                clientNonce = challenge;
                
                Log.Debug("Using client nonce: {0}", clientNonce);

                Log.Debug("Connecting to {0}", serviceUrl);

                // HandleClose is handed to the client as its close callback, which is what drives
                // automatic reconnection.
                stompClient = new StompWebsocketClient(serviceUrl, HandleClose);

                // Create an Authentication request and place it into the content of the CONNECT

                Message authenticationMessage = MessageUtils.CreateConnectReq(challenge, signatureCertificate, challengeSignature);

                // The authentication response will be the same as well as the incoming request topic
                stompClient.Connect(stompHeaders);

                // Blocks the calling thread for one second between the STOMP connect and the
                // subscriptions.
                System.Threading.Thread.Sleep(1000);

                Log.Debug("Subscribing to incoming request topic {0}", $"{CardMgmtManager.IncomingRequestTopic}/{clientNonce}");
                // Service requests arrive on this subscription, including the
                // ConnectionVerifiedReq that switches the session out of NotAuthenticated.
                stompClient.Subscribe<Message>($"{CardMgmtManager.IncomingRequestTopic}/{clientNonce}", stompHeaders, ProcessCardMgmtMessage);

                Log.Debug("Subscribing to authentication response topic {0}", $"{CardMgmtManager.AuthenticationResponseTopic}/{clientNonce}/{authenticationMessage.Header.Id}");
                // The topic ends with the connect request's header Id, a fresh GUID from
                // MessageUtils, so each attempt listens on its own reply topic. Replies there go
                // to ProcessAuthenticationResponse.
                stompClient.Subscribe<Message>($"{CardMgmtManager.AuthenticationResponseTopic}/{clientNonce}/{authenticationMessage.Header.Id}", stompHeaders, ProcessAuthenticationResponse);
 
                Log.Debug("Starting to keep the connection alive (Interval = {0} ms).", Constants.CardMgmtKeepAliveInterval);
                // The first tick comes one interval from now and then once every interval until
                // Disconnect disposes the timer. Ticks that come before authentication send
                // nothing, because SendEvent requires an authenticated mode.
                keepAliveTimer = new System.Threading.Timer(SendKeepAlive, null, Constants.CardMgmtKeepAliveInterval, Constants.CardMgmtKeepAliveInterval);

                if (Log.IsDebugEnabled)
                    Log.Debug("Sending authentication request: {0}", authenticationMessage.ToJson());

                // Send the authentication request

                stompClient.Send(authenticationMessage, $"{CardMgmtManager.AuthenticationRequestTopic}/{clientNonce}", stompHeaders);
                
                // Set only after the request has gone out. Until a ConnectionVerifiedReq arrives
                // the mode is still NotAuthenticated, so SendEvent keeps dropping events.
                connected = true;

                return true;
            }
            catch (Exception e)
            {
                Log.Error("Error while connecting to card management service: {0}", e.Message);
                // Disconnect disposes the client only of a connected session, so this attempt's
                // client is disposed here.
                stompClient?.Dispose();
                stompClient = null;
                return false;
            }
        }

        public bool SendEvent(MessageNameType eventName, object body = null)
        {
            // Returns true only when the message was passed to the STOMP client. No connection,
            // the NotAuthenticated mode or any exception gives false, and exceptions do not reach
            // the caller.
            bool ret = false;
            try
            {
                // First check if connection exists and connection mode is set (so that we can ignore events catched on the handshake)
                if (connected && connectionMode != ConnectionModeType.NotAuthenticated)
                {
                    // Gets a new GUID as its id and an empty object body when body is null.
                    Message message = MessageUtils.CreateEventMessage(eventName, body);

                    if (Log.IsDebugEnabled)
                        Log.Debug("Sending card management event message: {0}", message.ToJson());

                    stompClient.Send(message, $"{CardMgmtManager.OutgoingEventTopic}/{clientNonce}", stompHeaders);

                    ret = true;
                }
                else
                {
                    Log.Debug("Event not sent since we dont have a websocket connection: {0}", eventName);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while sending event: {0}", e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Gets a singleton instance of the CardMgmtManager to be used
        /// </summary>
        public static ICardMgmtManager Instance
        {
            get
            {
                // The lock makes the null check and the creation one step, so concurrent first
                // calls share a single instance.
                lock (mutex)
                {
                    if (instance == null)
                    {
                        instance = new CardMgmtManager();
                    }
                    return instance;
                }
            }
        }

        /// <summary>
        /// Possibility to disconnect from the card management service server. Normally it's the card service's duty to close the connection.
        /// </summary>
        public void Disconnect(bool delayed = false, bool sendClientClosed = true)
        {
            // Delayed mode only sets the flag. The actual disconnect happens after the response to
            // the next authenticated request has been sent, and the flag also stops HandleClose
            // from reconnecting.
            if (delayed)
            {
                CloseConnectionRequested = true;
                return;
            }

            try
            {
                // Runs whether or not connected is set.
                if (keepAliveTimer != null)
                    keepAliveTimer.Dispose(); // stop sending keep alives

                if (connected)
                {
                    // The event is sent before connected is cleared and before the mode is reset,
                    // because SendEvent checks both. The reconnect path passes false here.
                    if (sendClientClosed)
                    {
                        Log.Debug("Sending client closed event to card management service");
                        Instance.SendEvent(MessageNameType.ClientClosedEvent);
                    }

                    connected = false;

                    if (stompClient != null)
                    {
                        Log.Debug("Disconnecting from card management service");
                        stompClient.Dispose();
                        stompClient = null;
                    }
                }

                // Reset even when not connected, so the next session starts unauthenticated and
                // with fresh headers.
                connectionMode = ConnectionModeType.NotAuthenticated;
                stompHeaders = new Dictionary<string, string>()
                {
                    { "accepted-version", AcceptableStompVersion },
                };
            }
            catch (Exception e)
            {
                Log.Error("Error while disconnecting from card management service: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns true if there's an active connection, or false otherwise
        /// </summary>
        /// <returns></returns>
        public bool IsConnected()
        {
            return connected;
        }

        private void HandleClose(CloseEventArgs args)
        {
            // A requested close or a clean close ends the session here; only an unclean,
            // unrequested close leads to retries.
            if (CloseConnectionRequested || args.WasClean)
            {
                Log.Debug("Connection closed intentionally. No automatic reconnection will be performed (WasClean={0})", args.WasClean);
                Disconnect(false, false);
                return;
            }

            if (activeConnectionParameters != null)
            {
                Log.Debug("Connection was lost. Initiating automatic reconnection");
                // Captured so the loop can tell whether another Connect call has replaced the
                // parameters in the meantime.
                var ownConnectionChallenge = activeConnectionParameters.Challenge;

                // Runs inside the close callback and repeats until connected is true. After each
                // failed attempt it waits Constants.CardMgmtManagerSelfHealingDelay. It stops
                // early only when another Connect changes the challenge.
                do
                {
                    // if reconnection has been initiated by a different thread
                    // (i.e. by explicit call to connect) we have to end this reconnection
                    if (ownConnectionChallenge != activeConnectionParameters.Challenge)
                    {
                        Log.Debug("Aborting automatic reconnection since new connection has been initiated");
                        return;
                    }

                    // Clears the old timer, client and mode without sending ClientClosedEvent, so
                    // Connect starts from a clean state.
                    Disconnect(false, false);

                    Log.Debug("Trying to reconnect to card management service ...");
                    if (!Connect(activeConnectionParameters.ServiceUrl, activeConnectionParameters.Challenge, activeConnectionParameters.ChallengeSignature, activeConnectionParameters.SignatureCertificate))
                    {
                        Thread.Sleep(Constants.CardMgmtManagerSelfHealingDelay);
                    }
                    else
                    {
                        Log.Debug("Reconnection successful");
                    }
                }
                while (!connected);
            }
            else
            {
                Log.Debug("Active connection parameters are missing. No automatic reconnection will be performed");
            }
        }

        /// <summary>
        /// Until the mode is set, only ConnectionVerifiedReq is accepted; every other message is
        /// logged and dropped without a reply. Exceptions are logged and swallowed rather than
        /// passed back to the subscription callback's caller.
        /// </summary>
        private void ProcessCardMgmtMessage(object sender, Message message)
        {
            try
            {
                if (Log.IsDebugEnabled)
                    Log.Debug("Received card management request message: {0}", message.ToJson());

                if (connectionMode == ConnectionModeType.NotAuthenticated)
                {
                    // just expect a Mode message
                    if (message.Header.Name == MessageNameType.ConnectionVerifiedReq)
                    {
                        var req = message.GetBody<ConnectionVerifiedReq>();
                        // The service chooses the mode. Any value other than NotAuthenticated
                        // opens the session for events and for requests handled by the processor.
                        connectionMode = req.Mode;
                        // The response's ResponseId is the request's header Id, which is also the
                        // last segment of the reply topic.
                        var response = MessageUtils.CreateConnectionVerifiedResp(message.Header.Id);

                        Log.Info("Connection verified request received ({0}), sending connection verified response: {1}", req.Mode, response.ToJson());

                        stompClient.Send(response, $"{CardMgmtManager.OutgoingResponseTopic}/{clientNonce}/{message.Header.Id}", stompHeaders);
                    }
                    else
                    {
                        Log.Error("Cannot process card management message when not authenticated");
                    }
                }
                else
                {
                    // The processor builds the whole reply. A null result means nothing is sent
                    // from here.
                    var response = messageProcessor.ProcessMessage(message);
                    
                    if (response != null)
                    {
                        if (Log.IsDebugEnabled)
                            Log.Debug("Sending card management response message: {0}", response.ToJson());

                        stompClient.Send(response, $"{CardMgmtManager.OutgoingResponseTopic}/{clientNonce}/{message.Header.Id}", stompHeaders);
                    }

                    // Checked after the reply, so the response to the current request still goes
                    // out before the link closes. The flag is cleared only after Disconnect
                    // returns, so it stays set for HandleClose while the close is in progress.
                    if (CloseConnectionRequested)
                    { 
                        Log.Info("Close connection requested. Disconnecting from card management server"); 
                        Disconnect(false, true);
                        CloseConnectionRequested = false;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while processing card management message: {0}", e.Message);
            }
        }

        /// <summary>
        /// Declared async void so it can serve as an event handler. The work runs on a thread-pool
        /// thread, and its own try/catch catches exceptions, since an async void method has no task
        /// through which to observe them.
        /// </summary>
        private async void TokensChanged(object sender, EventArgs args)
        {
            await Task.Run(() => 
            {
                try
                {
                    // Sends one event per reader, in list order. SendEvent drops each one while
                    // the session is not authenticated.
                    if (args is DeviceChangeEventArgs deviceEvent)
                    {
                        // These lists only collect names for the summary log line below.
                        List<string> attachedReaders = new List<string>();
                        foreach (string reader in deviceEvent.AttachedReaders)
                        {
                            attachedReaders.Add(reader);
                            SendEvent(MessageNameType.ReaderAddedEvent, new ReaderInfo()
                            {
                                ReaderId = reader,
                                HasToken = false,
                                Type = ReaderType.SithsCard
                            });
                        }
                        
                        List<string> detachedReaders = new List<string>();
                        foreach (string reader in deviceEvent.DetachedReaders)
                        {
                            detachedReaders.Add(reader);
                            SendEvent(MessageNameType.ReaderRemovedEvent, new ReaderInfo()
                            {
                                ReaderId = reader,
                                HasToken = false,
                                Type = ReaderType.SithsCard
                            });
                        }

                        Log.Debug("Card reader event received (attachedReaders=[{0}], detachedReaders=[{1}])", String.Join(",", attachedReaders), String.Join(",", detachedReaders));
                    }
                    else if (args is CardStatusEventArgs cardEvent)
                    {
                        // Only Present and Empty produce events; any other state is only logged.
                        if (cardEvent.State == PCSC.SCRState.Present)
                        {
                            SendEvent(MessageNameType.TokenInsertedEvent, new ReaderInfo()
                            {
                                ReaderId = cardEvent.ReaderName,
                                HasToken = true,
                                Type = ReaderType.SithsCard
                            });
                        }
                        else if (cardEvent.State == PCSC.SCRState.Empty)
                        {
                            SendEvent(MessageNameType.TokenRemovedEvent, new ReaderInfo()
                            {
                                ReaderId = cardEvent.ReaderName,
                                HasToken = false,
                                Type = ReaderType.SithsCard
                            });
                        }

                        Log.Debug("Card event received (readerName={0}, ATR={1})", cardEvent.ReaderName, HexUtils.ToHexString(cardEvent.Atr));
                    }
                    else if (args is DeviceMonitorExceptionEventArgs monitorErrorEvent)
                    {
                        Log.Error("Device monitor error event received: {0}", monitorErrorEvent.Exception.Message);
                        // The exception text goes into DetailedMessage, while Message holds a
                        // fixed description.
                        SendEvent(MessageNameType.ErrorEvent, new ErrorInfo() 
                        { Name = ErrorNameType.ClientError, Message = "Error occurred while monitoring connected readers", DetailedMessage = monitorErrorEvent.Exception.Message });
                    }
                    else
                    {
                        Log.Debug("Unexpected event arguments received on TokenChange callback: {0}", args.GetType().Name);
                    }
                }
                catch (Exception e)
                {
                    Log.Error("An error occurred during TokenChange event: {0}", e.Message);
                }
            }); 
        }

        /// <summary>
        /// The service's answer to the connect request: a ConnectResp is only logged, an Error
        /// message goes to the error handler as a CardMgmtServiceException.
        /// </summary>
        private void ProcessAuthenticationResponse(object sender, Message message)
        {
            try
            {
                if (message.Header.Type == MessageType.Error)
                {
                    var error = message.GetBody<ErrorInfo>();
                    Log.Error("Card management service refused the connection: {0} {1}", error.Name, error.DetailedMessage);
                    InvokeErrorHandler(new CardMgmtServiceException(error));
                }
                else
                {
                    Log.Info("Authentication response received: {0}", message.Header.Name);
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while processing authentication response: {0}", e.Message);
            }
        }

        /// <summary>
        /// Calls the handler given to Initialize synchronously, or only logs when none was given.
        /// </summary>
        private void InvokeErrorHandler(CardMgmtServiceException error)
        {
            if (errorHandler != null)
            {
                Log.Debug("Invoking error handler");
                errorHandler(error);
            }
            else
            {
                Log.Debug("No error handler specified");
            }
        }
        
        public ConnectionInfo GetConnectionInfo()
        {
            // Null when not connected; otherwise wraps the signature certificate from the saved
            // connection parameters.
            return connected ? new ConnectionInfo { Certificate = activeConnectionParameters?.SignatureCertificate } : null;
        }

        /// <summary>
        /// Timer callback. It goes through Instance, and SendEvent sends only in an authenticated
        /// session.
        /// </summary>
        private void SendKeepAlive(object state)
        {
            try
            {
                if (connected)
                    Instance.SendEvent(MessageNameType.ClientKeepAlive);
            }
            catch (Exception e)
            {
                Log.Error("Failed to send keep-alive event: {0}", e.Message);
            }
        }
    }
}
