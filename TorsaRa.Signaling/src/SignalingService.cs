/*
 * Runs a WebRTC call signaling client over one WebSocket. Register opens the socket, and once it
 * opens a RegisterMessage is sent; each received text message goes through OnChannelMessage, which
 * picks a branch from the message Type and moves the call along through StateTransition.
 * StateTransition is the central state machine over currentState and drives IWebRTCService for
 * peer connections, offers, answers, remote descriptions and hangup. Local SDP handed to
 * SetSessionDescription is sent as an offer, an answer or an update acknowledgement, depending on
 * isCaller, isCallee and maskEvents. Most public operations need userRegistered, which only a
 * successful REGACK sets, and nothing is sent unless ChannelReady is true. Call start and end
 * times are written through ICallRegisteredRepositoryService without the callers waiting.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using System.Threading;
using TorsaRa.Core.Custom;
using TorsaRa.Core.Model;
using TorsaRa.Core.Repository;
using TorsaRa.Core.Signaling;
using TorsaRa.Core.WebRTC;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocket4Net;
using SuperSocket.ClientEngine;


namespace TorsaRa.Signaling
{
    /// <summary>
    /// Keeps the state of at most one call in its fields (currentState, callOfferMsg, callSession
    /// and the flags), so a second call can only begin after a hangup has reset them.
    /// </summary>
    public sealed class SignalingService : SignalingServiceBase, ISignalingService
    {
        #region Fields

        /// <summary>
        /// Register always adds this prefix to the local name, and Call adds it to the remote name
        /// only when it is absent. For example, "alice" becomes "rtc:alice". DeRegisterUser
        /// compares names in their prefixed form.
        /// </summary>
        private const string RTCPREFIX = "rtc:";
        /// <summary>
        /// OpenChannel replaces this on each Register. Websocket_Closed compares the sender with
        /// this field to ignore a socket that has already been replaced.
        /// </summary>
        private WebSocket _client;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Set by Reconnect and cleared by CleanSession. While it is true, SetLocalSDP and the
        /// create-failure handlers send UpdateACKMessage replies instead of offers, answers or
        /// hangups.
        /// </summary>
        private bool maskEvents;
        /// <summary>
        /// Set to true only by a REGACK whose result is UserAccountRegistered. It is cleared by
        /// UserUnregistered or by an UNREGACK with result Ok. StateTransition refuses every state
        /// except Hangup while it is false.
        /// </summary>
        private bool userRegistered;
        /// <summary>
        /// Set by ConnectStart once a peer connection exists, so a second ConnectStart does
        /// nothing. ProcessSignalingMessage applies a remote answer only while it is true.
        /// </summary>
        private bool started;
        /// <summary>
        /// SetLocalSDP tests isCaller before isCallee. Reconnect can set both, and then the caller
        /// branch wins.
        /// </summary>
        private bool isCaller;
        private bool isCallee;
        private bool remoteMediaAdded;
        /// <summary>
        /// Initialize needs this to be Other; a successful REGACK and UserUnregistered set it to
        /// Other.
        /// </summary>
        private SignalingState currentState;
        private CallType callType;
        /// <summary>
        /// Holds the prefixed remote name from Call. It is used as the RemoteUri of outgoing offers
        /// and as the target when Transfered calls Reconnect.
        /// </summary>
        private string userToCall;

        private IWebRTCService _webRTCService;

        /// <summary>
        /// Set when an incoming offer is accepted or a RINGING arrives. It becomes the Identifier
        /// of OnHangUpHandler and the id for the hangup record, and is emptied after a BYE or a
        /// local HangUp.
        /// </summary>
        private string _currentCallId = string.Empty;
        private ICallRegisteredRepositoryService _callRegisteredRepositoryService;

        #endregion
        /// <summary>
        /// The 16 symbols that SendDTMF accepts; the match is exact, so lowercase letters are
        /// refused.
        /// </summary>
        private char[] DTMFs = new char[16]
        {
          '1',
          '2',
          '3',
          '4',
          '5',
          '6',
          '7',
          '8',
          '9',
          '0',
          '*',
          '#',
          'A',
          'B',
          'C',
          'D'
        };

        /// <summary>
        /// Replaced by each incoming CALL message and set to null by CleanSession. OnCallOffer,
        /// SetLocalSDP and the Answering branch read its Id, URIs and Sdp.
        /// </summary>
        private OfferMessage callOfferMsg = new OfferMessage();
        /// <summary>
        /// Holds user content for outgoing messages, plus the id and remote SDP from an UPDATE.
        /// CleanSession replaces it with a new instance.
        /// </summary>
        private CallSession callSession = new CallSession();
        private SdpConstraints _sdpConstraints = new SdpConstraints();
        #region Callbacks

        private void OnRegOkDefCb()
        {
        }

        private void OnRegFailDefCb()
        {
        }

        private void OnRingingDefCb()
        {
        }

        private void OnConnectedDefCb()
        {
        }

        private void OnHangupDefCb(string reason, string contentType, string content)
        {
        }

        private void OnDisconnectDefCb(string error = null)
        {
        }

        private void OnUserMediaDefCb()
        {
        }

        private void OnUserMediaFailDefCb(string error)
        {
        }

        private void OnRemoteStreamDefCb()
        {
        }

        private void OnMessageDefCb(string contentType, string content)
        {
        }

        private void OnInfoDefCb(string contentType, string content)
        {
        }

        private void OnMessageDefCb(string remoteUri, string contentType, string content)
        {
        }

        private void OnDeregisterDefCb(string reason)
        {
        }

        private void OnInfoAckDefCb(string contentType, string content)
        {
        }


        private void OnRegisterOk()
        {
            // A first successful REGACK lands here after currentState has been set to Other, so
            // Initialize moves the service to Idle and calls can start.
            this.Initialize();
        }

        private void OnRegisterFail()
        {
        }

        private void OnRinging()
        {
        }

        private void OnConnected()
        {
        }

        public event EventHandler<TorsaRa.Core.Signaling.InCallEventArgs> OnCallOfferEvent;

        private void OnInCall(string localUri = null)
        {
            // Called from OnCallOffer after the provisional accept has been sent. LocalUri is the
            // caller's URI taken from the offer.
            if (OnCallOfferEvent != null)
                OnCallOfferEvent(this, new TorsaRa.Core.Signaling.InCallEventArgs() { LocalUri = localUri });
            
        }

        private void OnHangUp()
        {
        }

        private void OnDisconnect()
        {
        }

        private void OnUserMediaOk()
        {
            this.SetMediaOptions();
        }

        private void OnUserMediaFail()
        {
        }

        private void OnRemoteStreamOk()
        {
        }

        private void OnMessage()
        {
        }

        private void OnInfo()
        {
        }

        private void OnDeregister()
        {
        }

        private void OnInfoAck()
        {
        }
        #endregion
        #region EventSignalingProxy
        public void OnAddIceCandidateSuccess()
        {
        }

        public void OnAddIceCandidateError(string error)
        {
        }

        public void OnSetSessionDescriptionSuccess()
        {
        }

        public void OnSetSessionDescriptionError(string error)
        {
        }

        #endregion


        #region CallRegisteredService
        /// <summary>
        /// Runs as async void, so callers do not wait and the insert can finish after later
        /// messages. Every exception is swallowed, including the one from ToUpper on a null
        /// remoteUri.
        /// </summary>
        public async void RegisterCallRinging(string id, string localUri, string remoteUri)
        {
            bool incoming = false;

            try
            {
                var item = await _callRegisteredRepositoryService.GetByCallId(id);
                // A record is written only for an id not yet stored, so a CALL and a RINGING with
                // the same id give one record.
                if (item == null)
                {
                    // The call counts as incoming when the remote URI equals the local user name,
                    // ignoring case. For example, "rtc:Bob" against UserName "rtc:bob" gives true.
                    incoming = remoteUri.ToUpper() == UserName.ToUpper();
                    var newcall = new TorsaRa.Core.Model.CallRegistered()
                    {
                        Identifier = id,
                        LocalUri = localUri,
                        RemoteUri = remoteUri,
                        DateStart = DateTime.Now,
                        Incoming = incoming,
                        Missed = false
                    };

                    await _callRegisteredRepositoryService.InsertAsync(newcall);
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        /// <summary>
        /// Fire-and-forget like RegisterCallRinging. It stamps DateEnd only on an existing record;
        /// an unknown id writes nothing, and any error is swallowed.
        /// </summary>
        public async void RegistarCallHangup(string id)
        {
            try
            {
                var record = await _callRegisteredRepositoryService.GetByCallId(id);
                if (record == null)
                    return;
                record.DateEnd = DateTime.Now;
                await _callRegisteredRepositoryService.UpdateAsync(record);
            }
            catch (Exception ex)
            {

            }
        }

        #endregion
        #region Events

        public event EventHandler<ExceptionEventArgs> OnException;

        internal OfferMessage CallOfferMsg
        {
            get
            {
                return callOfferMsg;
            }
        }

        public bool MaskEvents
        {
            get
            {
                return maskEvents;
            }
        }

        #endregion
        #region Properties

        /// <summary>
        /// If communication channel opened
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // The field is read once into a local, so the null check and the State read use
                // the same socket even if Register replaces it meanwhile. Before the first
                // Register this is null and the result is false.
                var ws = _client;
                if (ws == null)
                    return false;
                return ws.State == WebSocketState.Open;
            }
        }

        /// <summary>
        /// If user's registering was done
        /// </summary>
        public bool UserRegistered
        {
            get
            {
                return userRegistered;
            }
        }

        /// <summary>
        /// If the peer connection of the call was started
        /// </summary>
        public bool Started
        {
            get
            {
                return started;
            }
        }

        /// <summary>
        /// If communication channel (WS) was opened
        /// </summary>
        public bool ChannelReady { get; set; }

        /// <summary>
        /// If caller call outgoing
        /// </summary>
        public bool IsCaller
        {
            get
            {
                return isCaller;
            }
        }

        /// <summary>
        /// If user received an incoming call
        /// </summary>
        public bool IsCalle
        {
            get
            {
                return isCallee;
            }
        }

        /// <summary>
        /// If remote media stream available
        /// </summary>
        public bool RemoteMediaAdded
        {
            get
            {
                return this.remoteMediaAdded;
            }
        }

        internal SignalingState CurrentState
        {
            get
            {
                return this.currentState;
            }
        }

        internal CallSession CallSession
        {
            get
            {
                return this.callSession;
            }
        }

        internal CallType CallType
        {
            get
            {
                return this.callType;
            }
        }

        internal SdpConstraints SdpConstraints
        {
            get
            {
                return this._sdpConstraints;
            }
        }
        internal string UserToCall
        {
            get
            {
                return this.userToCall;
            }
        }
        #endregion

        #region CallBacks
        public string UserName { get; set; }

        public string UserPassword { get; set; }

        public string WsUrl { get; set; }

        public string DisconnectReason { get; set; }

        public event EventHandler<EventArgs> OnIncomingCallHandler;

        public event EventHandler<HangupEventArgs> OnHangUpHandler;

        public event EventHandler<bool> OnConnectedHandler;

        public event EventHandler<Core.Custom.ChatReadyEventArgs> OnChatReadyHandler;

        public event EventHandler<Core.Custom.MuteEventArgs> OnMuteHandler;

        #endregion
        public SignalingService(IWebRTCService webRTCService, ICallRegisteredRepositoryService callRegisteredRepositoryService)
        {
            // No socket is opened here; Register must be called before any signaling happens.
            _webRTCService = webRTCService;
            _callRegisteredRepositoryService = callRegisteredRepositoryService;

        }


        #region Public Method

        /// <summary>
        /// Reset all flags of call
        /// </summary>
        public void ResetCallFlags()
        {
            // Leaves maskEvents, currentState and the session data untouched. Reconnect calls this
            // and then sets its own caller and callee flags.
            this.isCaller = false;
            this.isCallee = false;
            this.started = false;
            this.remoteMediaAdded = false;
        }

        /// <summary>
        /// Message to disconnect from remote user of current call
        /// </summary>
        public void OnDisconnecting()
        {
            // Reached from the Hangup case of StateTransition after the engine hangup. The state
            // is set to Hangup first because the Idle transition accepts only Other, Idle or
            // Hangup. If the user is no longer registered, that Idle transition returns false and
            // the state stays Hangup.
            this.currentState = SignalingState.Hangup;
            this.CleanSession();
            this.OnDisconnectDefCb();
            this.StateTransition(SignalingState.Idle);
        }

        /// <summary>
        /// Set callback methods for all user's signaling event releated to calling functions
        /// </summary>
        /// <returns>Processing result</returns>
        public SignalingReturnCode SetHandlers()
        {
            return SignalingReturnCode.Ok;
        }

        /// <summary>
        /// Set options of WebRTC stream (video/audio/recv_only/send_only/both)
        /// </summary>
        public SignalingReturnCode SetMediaOptions()
        {
            return SignalingReturnCode.Ok;
        }

        /// <summary>
        /// Perform registering a user to remote gateway
        /// </summary>
        /// <param name="userName">Name of user as identifier on remote gateway</param>
        /// <param name="wsUrl">Url to remote signaling channel gateway (websocket) - ws:/wss:</param>
        /// <param name="password">Password to authenticate the user on gateway if necessary</param>
        /// <returns>Processing result</returns>
        public SignalingReturnCode Register(string userName, string wsUrl, string password)
        {
            // Returns Ok as soon as the socket open is started without an exception. Registration
            // itself completes later, when a REGACK arrives; OnChannelOpened sends the
            // RegisterMessage that asks for it.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(wsUrl))
                return SignalingReturnCode.InputInvalidParameters;
            
            if (wsUrl.IndexOf("ws://") <= -1 && wsUrl.IndexOf("wss://") <= -1)
                return SignalingReturnCode.InputInvalidParameters;
            //  By default the rtc prefix was not included in the username
            this.UserName = SignalingService.RTCPREFIX + userName;
            // An empty password keeps whatever UserPassword held from an earlier Register.
            if (!string.IsNullOrEmpty(password))
                this.UserPassword = password;
            this.WsUrl = wsUrl;
            if (this.OpenChannel())
                return SignalingReturnCode.Ok;
            return SignalingReturnCode.OperationErrorUnknown;
        }

        /// <summary>
        /// Unregister a user from remote gateway
        /// </summary>
        /// <param name="userName">Value about the name of user's sending from Register function 
        /// invoked before. The param is necessary to specific target work for unregistering or
        /// targeted user offline</param>
        /// <returns>Processing result</returns>
        public SignalingReturnCode DeRegisterUser(string userName)
        {
            // userName is passed without the prefix. For UserName "rtc:alice" only "alice"
            // matches; "rtc:alice" would be compared as "rtc:rtc:alice" and refused.
            if (!this.userRegistered)
                return SignalingReturnCode.NoConfigurationReady;
            var withRtcPrefix = SignalingService.RTCPREFIX + userName;
            if (string.IsNullOrEmpty(userName) || withRtcPrefix != this.UserName)
                return SignalingReturnCode.InputInvalidParameters;
            //  Hang up current call
            this.HangUp("user sign out", null, null);
            var msg = new UnregisterMessage() { User = withRtcPrefix };
            
            // The registered flag is not cleared here. That happens when the gateway answers with
            // UNREGACK Ok or sends UNREG, and sending is skipped if the channel is not ready.
            SendWebSocketMessage(msg);
            return SignalingReturnCode.Ok;
        }

        public SignalingReturnCode Initialize()
        {
            // This only works straight after registration, while the state is still Other. It
            // moves the service to Idle, where Call and incoming offers are accepted.
            if (!this.userRegistered)
                return SignalingReturnCode.UserAccountNotRegistered;
            if (this.currentState != SignalingState.Other)
                return SignalingReturnCode.OperationDenied;
            
            this.StateTransition(SignalingState.Idle);
            return SignalingReturnCode.Ok;
        }


        #endregion

        #region Websocket
        /// <summary>
        /// Open WebSocket tcp-ip connection under wss:/ws: protocol
        /// </summary>
        /// <returns><c>true</c>, if websocket</returns>
        private bool OpenChannel()
        {
            var result = false;
            try
            {
                // A socket that is still open is closed first, as a deregistration.
                this.UserUnregistered();
                // Uses the "rtcweb" subprotocol, RFC 6455 framing and TLS 1.2 for wss addresses.
                // The handlers are attached before Open so that the Opened event cannot be missed.
                _client = new WebSocket(WsUrl, "rtcweb", null, null, "", "", WebSocketVersion.Rfc6455, null, SslProtocols.Tls12, 0);

                _client.Opened += Websocket_Opened;
                _client.Error += Websocket_Error;
                _client.MessageReceived += Websocket_MessageReceived;
                _client.Closed += Websocket_Closed;
                _client.DataReceived += _client_DataReceived;

                _client.Open();
                result = true;
            }
            catch (Exception ex)
            {
                // Open failures are reported only through OnException, and Register then returns
                // OperationErrorUnknown.
                OnException?.Invoke(this, new ExceptionEventArgs() { Exception = ex });
            }
            return result;
        }

        #endregion 
        #region Webrtc

        public SignalingReturnCode AcquireLocalMedia()
        {
            return SignalingReturnCode.Ok;
        }

        public void ReleaseLocalMedia()
        {
        }

        public void ObtainMedia()
        {
        }

        public void OnUserMediaSuccess()
        {
        }

        public void OnUserMediaError()
        {
        }

        public bool ConnectStart()
        {
            var result = false;
            // The && chain short-circuits, so CreatePeerConnection runs only when no peer
            // connection was started and the channel is ready.
            if (!this.started && this.ChannelReady && this.CreatePeerConnection())
            {
                this.started = true;
                result = true;
            }

            return result;
        }

        /// <summary>
        /// Create a new peer connection to hadle webrtc functionality
        /// </summary>
        private bool CreatePeerConnection()
        {
            // An engine exception becomes an OnException event and a false result, which
            // ConnectStart reports as a failure to start.
            try
            {
                _webRTCService.CreatePeerConnection();
                return true;
            }
            catch (Exception ex)
            {
                OnException?.Invoke(this, new ExceptionEventArgs() { Exception = ex });
                return false;
            }
        }

        /// <summary>
        /// Append default fields to SDP message
        /// </summary>
        string InsertVPXfmtp(JObject sdp, string max_fr, string max_fs)
        {
            // The SDP is read from the JSON text, where its line ends stand escaped as \r\n.
            var VP8 = @"(a=rtpmap:(\d*) VP8/90000\\r\\n)";
            var VP9 = @"(a=rtpmap:(\d*) VP9/90000\\r\\n)";

            // The JObject is turned into its JSON text, so the patterns match the escaped
            // two-character sequences \r\n, and the replacement writes them back in that escaped
            // form. For example, a=rtpmap:96 VP8/90000\r\n with max_fr "30" and max_fs "3600"
            // gains a=fmtp:96 max-fr=30; max-fs=3600\r\n right after it. VP9 lines get the same
            // treatment.
            var text = Regex.Replace(sdp.ToString(), VP8, "$1a=fmtp:$2 max-fr=" + max_fr + "; max-fs=" + max_fs + @"\r\n");
            return Regex.Replace(text, VP9, "$1a=fmtp:$2 max-fr=" + max_fr + "; max-fs=" + max_fs + @"\r\n");
        }

        string ReorderCodecs(string[] codecs, string sdp_in)
        {
            return string.Empty;
        }

        string DoReorder(string media_type, string[] codecs, string sdp)
        {
            return string.Empty;
        }

        /// <summary>
        /// Rewrites every H.264 profile-level-id value in place. Splitting on the key leaves the
        /// value at the start of each piece after the first; the first four hex digits are kept and
        /// the last two, the level byte of the standard layout, become 1e. For example,
        /// "profile-level-id=42e01f;" becomes "profile-level-id=42e01e;". SetLocalSDP applies it to
        /// local SDP that mentions H264.
        /// </summary>
        string ModifyH264ProfileLevelId(string sdp)
        {
            var search_string = "profile-level-id=";
            var items = sdp.Split(new string[] { search_string }, StringSplitOptions.None);
            var count = items.Length;
            var result = "";
            for (int i = 0; i < count; i++)
            {
                var sub_item = items[i];
                if (i != 0)
                {
                    sub_item = sub_item.Substring(0, 4) + "1e" + sub_item.Substring(6);
                }
                result += sub_item;
                if (i != count - 1)
                    result += search_string;
            }
            return result;
        }

        /// <summary>
        /// Keeps only the first two hex digits of each profile-level-id and writes e01f after them.
        /// It also turns mode=0 into mode=1 in the text that follows that value. For example,
        /// "profile-level-id=42001f;packetization-mode=0" becomes
        /// "profile-level-id=42e01f;packetization-mode=1".
        /// </summary>
        string ModifyH264ProfileLevelId2(string sdp)
        {
            var search_string = "profile-level-id=";
            var items = sdp.Split(new string[] { search_string }, StringSplitOptions.None);
            var count = items.Length;
            var result = string.Empty;
            for (int i = 0; i < count; i++)
            {
                var sub_item = items[i];
                if (i != 0)
                {
                    sub_item = sub_item.Substring(0, 2) + "e01f" + sub_item.Substring(6).Replace("mode=0", "mode=1");
                }
                result += sub_item;
                if (i != count - 1)
                    result += search_string;
            }
            return result;
        }

        public void SetLocalSDP()
        {
            // The rewrite is stored back into SessionDescription, so the message sent below and
            // any later reader see the changed level.
            if (this.SessionDescription.Sdp.Contains("H264"))
            {
                this.SessionDescription.Sdp = this.ModifyH264ProfileLevelId(this.SessionDescription.Sdp);
            }

            if (!this.maskEvents)
            {
                if (this.isCaller)
                {
                    string contentType = this.callSession.UserContentType ?? "";
                    string content = this.callSession.UserContent ?? "";
                    // An outgoing offer always carries the fixed Id "callfromweb" together with
                    // the local and remote user names. Both content fields fall back to empty
                    // strings.
                    var offerMessage = new OfferMessage()
                    {
                        Id = "callfromweb",
                        LocalUri = this.UserName,
                        RemoteUri = this.UserToCall,
                        Sdp = this.SessionDescription,
                        ContentType = contentType,
                        Content = content
                    };
                    this.SendWebSocketMessage(offerMessage);
                }
                else if (this.isCallee)
                {
                    string contentType = this.callSession.UserContentType ?? "";
                    string content = this.callSession.UserContent ?? "";
                    // The answer echoes the offer's Id and both URIs unchanged, so its LocalUri is
                    // still the caller's URI, as the gateway sent it.
                    var answer = new AnswerMessage()
                    {
                        Id = this.callOfferMsg.Id,
                        Result = SignalingReturnCode.OperationAccepted,
                        Sdp = this.SessionDescription,
                        LocalUri = this.callOfferMsg.LocalUri,
                        RemoteUri = this.callOfferMsg.RemoteUri,
                        ContentType = contentType,
                        Content = content
                    };

                    this.SendWebSocketMessage(answer);


                    // An offer that had no SDP goes through DoCall in the Answering branch. What
                    // is sent here is then this side's offer, so the call stays in Answering until
                    // the peer's answer arrives.
                    if (this.callOfferMsg.Sdp != null)
                    {
                        this.StateTransition(SignalingState.Connected);
                    }
                }
            }
            else
            {
                // During a masked reconnect, the local SDP goes out as an update acknowledgement
                // against the UPDATE id instead of as an offer or answer.
                var ackAnswer = new UpdateACKMessage()
                {
                    Id = this.callSession.UpdateCallId,
                    Sdp = this.SessionDescription.ToString(),
                    Result = SignalingReturnCode.Ok
                };
                this.SendWebSocketMessage(ackAnswer);
            }
        }

        public void CreateAnswerFailed(string error)
        {
            // A failed answer during an update is reported with an empty Sdp and an error result.
            // Otherwise the call is ended locally through OnCallHangup, which tears the call down
            // and raises OnHangUpHandler without sending a HangUpMessage.
            if (this.maskEvents)
            {
                var ackAnswer = new UpdateACKMessage()
                {
                    Id = this.callSession.UpdateCallId,
                    SdpType = SignalingSdpType.Answer,
                    Result = SignalingReturnCode.OperationErrorUnknown,
                    Sdp = ""
                };
                this.SendWebSocketMessage(ackAnswer);
            }
            else
            {
                this.OnCallHangup("error_internal", null, null);
            }
        }

        public void CreateOfferFailed(string error)
        {
            // Mirrors CreateAnswerFailed with SdpType Offer. The Calling transition depends on the
            // hangup path here clearing started.
            if (this.maskEvents)
            {
                var ackAnswer = new UpdateACKMessage()
                {
                    Id = this.callSession.UpdateCallId,
                    SdpType = SignalingSdpType.Offer,
                    Result = SignalingReturnCode.OperationErrorUnknown,
                    Sdp = ""
                };
                this.SendWebSocketMessage(ackAnswer);
            }
            else
            {
                this.OnCallHangup("error_internal", null, null);
            }
        }

        public void DoCall()
        {
            string errorString = string.Empty;

            // The engine reports failure through its return value and fills errorString. A
            // successful SDP is turned into a message only when SetSessionDescription is called
            // with it.
            if (!_webRTCService.CreateOffer(ref errorString))
            {
                CreateOfferFailed(errorString);
            }
        }

        public void DoAnswer(string sdp)
        {
            string errorString = string.Empty;

            if (!_webRTCService.CreateAnswer(sdp, ref errorString))
            {
                CreateAnswerFailed(errorString);
            }
        }

        public void ProcessSignalingMessage(SessionDescription msg)
        {
            // A remote offer is applied and answered at once. A remote answer is applied only
            // after ConnectStart has set started, so an earlier answer is dropped. Any other SDP
            // type is ignored.
            if (msg.Type == SignalingSdpType.Offer)
            {
                _webRTCService.SetRemoteDescription(SignalingSdpType.Offer, msg.Sdp);
                this.DoAnswer(msg.Sdp);
            }
            else if (msg.Type == SignalingSdpType.Answer && started)
            {
                _webRTCService.SetRemoteDescription(SignalingSdpType.Answer, msg.Sdp);
            }
        }

        public void OnIceCandidate(IceCandidateInfo candidate)
        {
            // A null candidate is ignored. Candidates sent while the channel is not ready are
            // dropped by SendWebSocketMessage.
            if (candidate != null)
            {
                var iceMessage = new OnIceCandidateMessage()
                {
                    Label = candidate.Label,
                    Id = candidate.Id,
                    Candidate = candidate.Candidate
                };

                this.SendWebSocketMessage(iceMessage);
            }
        }

        /// <summary>
        /// Runs from Websocket_Opened. ChannelReady must be set before the send, because
        /// SendWebSocketMessage drops everything while it is false.
        /// </summary>
        public void OnChannelOpened()
        {
            //  Confirm websocket channel was opened
            this.ChannelReady = true;

            //  Send registering message to remote gateway
            var regMessage = new RegisterMessage()
            {
                UserName = this.UserName,
                Password = this.UserPassword
            };

            //  Send register message to remote
            this.SendWebSocketMessage(regMessage);
        }

        #endregion
        #region Social

        string ChangeSdpVideoDirection(string sdp, string direction)
        {
            // Only the text after the first "m=video" marker is searched, so audio lines before it
            // are left alone. For example, with direction "a=sendrecv" an "a=sendonly" in the
            // video section becomes "a=sendrecv". Without a video section the SDP is returned
            // unchanged.
            var sdpSections = sdp.Split(new string[] { "m=video" }, StringSplitOptions.None);
            if (sdpSections.Length > 1)
            {
                sdp = sdpSections[0] + @"m=video" + Regex.Replace(sdpSections[1], @"a=sendonly", direction);
            }

            return sdp;
        }
        #endregion

        #region Message Resolve

        /// <summary>
        /// Process data will close connection to remote gateway
        /// </summary>
        /// <param name="reason"></param>
        public void UserUnregistered(string reason = "")
        {
            // The ChannelReady guard makes a second call a no-op. This covers the re-entry from
            // Websocket_Closed and the call from OpenChannel before any socket has opened.
            if (!this.ChannelReady)
                return;
            //  Store reason of close channel
            this.DisconnectReason = reason;
            //  Mark communication channel not ready WS
            this.ChannelReady = false;
            //  Mark user not registered on remote gateway
            this.userRegistered = false;
            // The flags are cleared before this, so StateTransition treats the hangup as
            // unregistered. Hangup is still run when the state differs; CleanSession runs, but the
            // follow-up Idle transition fails and the state stays Hangup until it is set to Other
            // below. OnHangUpHandler still fires with the current call id.
            this.OnCallHangup(reason, null, null);

            //  Set home state to other
            this.currentState = SignalingState.Other;
            this.OnDeregisterDefCb(reason);
            //  Close WebSocket
            if (this._client != null)
            {
                // Handlers are detached before Close, so only Closed can still fire. Closed is
                // left attached and calls back into here, where the ChannelReady check stops it.
                // Websocket_Closed ignores a socket that Register has replaced since.
                this._client.Opened -= Websocket_Opened;
                this._client.Error -= Websocket_Error;
                this._client.MessageReceived -= Websocket_MessageReceived;
                this._client.DataReceived -= _client_DataReceived;
                
                this._client.Close();
            }
        }

        public void OnChannelMessage(string serializedMessage)
        {
            SignalingMessage signaling = null;

            try
            {
                // A message that cannot be parsed is reported through OnException and dropped.
                // Each branch below parses the same text again into its own message type.
                signaling = JsonConvert.DeserializeObject<SignalingMessage>(serializedMessage);
            }
            catch (System.Exception ex)
            {
                OnException?.Invoke(this, new ExceptionEventArgs() { Exception = ex });
                return;
            }

            if (signaling.Type != SignalingMessageType.KAACK)
            {
                if (signaling.Type == SignalingMessageType.KA)
                {
                    // A keep-alive from the gateway is answered with a KA that carries the local
                    // user name. KAACK messages fall through with no action.
                    var keepAliveReturn = new KAMesage()
                    {
                        Type = SignalingMessageType.KA,
                        User = UserName
                    };

                    //  Send keep alive message to remote
                    this.SendWebSocketMessage(keepAliveReturn);
                }
                else
                    if (signaling.Type == SignalingMessageType.CALL)
                {
                    var callMessage = JsonConvert.DeserializeObject<OfferMessage>(serializedMessage);
                    // The stored offer is replaced before the state change, because the Calling__
                    // and Answering branches read callOfferMsg. A refused offer gives it back.
                    var currentOffer = callOfferMsg;
                    callOfferMsg = callMessage;
                    // Calling__ is accepted only from Idle, where a provisional accept is sent and
                    // OnCallOfferEvent is raised, or from Transfered, where the call is answered
                    // at once.
                    var accepted = this.StateTransition(SignalingState.Calling__);
                    if (!accepted)
                        callOfferMsg = currentOffer;

                    // The ringing record is written even when the offer was refused, but the
                    // current call id changes only for an accepted offer.
                    RegisterCallRinging(callMessage.Id, callMessage.LocalUri, callMessage.RemoteUri);
                    if (accepted)
                        _currentCallId = callMessage.Id;

                }
                else
                        if (signaling.Type == SignalingMessageType.RINGING)
                {
                    var ringingMessage = JsonConvert.DeserializeObject<RingingMessage>(serializedMessage);
                    // The state changes only if a Calling is under way, but the record and the
                    // call id are updated in every case.
                    this.StateTransition(SignalingState.Ringing);

                    RegisterCallRinging(ringingMessage.Id, ringingMessage.LocalUri, ringingMessage.RemoteUri);
                    _currentCallId = ringingMessage.Id;

                }
                else
                            if (signaling.Type == SignalingMessageType.ANSWERACK)
                {
                    var ackAnswer = JsonConvert.DeserializeObject<ACKAnswerMessage>(serializedMessage);
                    // An Ok acknowledgement without SDP changes nothing. Any other result ends the
                    // call locally with reason "error_bad_answer".
                    if (ackAnswer.Result == SignalingReturnCode.Ok)
                    {
                        if (ackAnswer.Sdp != null)
                        {
                            this.ProcessSignalingMessage(ackAnswer.Sdp);
                            this.StateTransition(SignalingState.Connected);
                        }
                    }
                    else
                    {
                        this.OnCallHangup("error_bad_answer", null, null);
                    }
                }
                else
                                if (signaling.Type == SignalingMessageType.ANSWER)
                {
                    var answerMessage = JsonConvert.DeserializeObject<AnswerMessage>(serializedMessage);
                    // The remote video direction is turned from send-only to send-and-receive
                    // before it is applied. The Connected transition below is accepted from
                    // Calling without raising OnConnectedHandler.
                    answerMessage.Sdp.Sdp = this.ChangeSdpVideoDirection(answerMessage.Sdp.Sdp, "a=sendrecv");
                    this.ProcessSignalingMessage(answerMessage.Sdp);
                    this.StateTransition(SignalingState.Connected);
                }
                else
                            if (signaling.Type == SignalingMessageType.REGACK)
                {
                    var regAck = JsonConvert.DeserializeObject<RegisterACKMessage>(serializedMessage);
                    if (regAck.Result == SignalingReturnCode.UserAccountRegistered)
                    {
                        // A repeated success while registered is ignored, so Initialize runs once
                        // per registration.
                        if (!userRegistered)
                        {
                            this.userRegistered = true;
                            this.currentState = SignalingState.Other;
                            this.OnRegisterOk();
                        }
                    }
                    else
                    {
                        this.OnRegisterFail();
                        // The reason given is the enum member name of the result. It stays in
                        // DisconnectReason, because the later close finds ChannelReady already
                        // false and does not overwrite it.
                        UserUnregistered(regAck.Result.ToString());
                    }
                }
                else
                                if (signaling.Type == SignalingMessageType.UNREG)
                {
                    var unregMessage = JsonConvert.DeserializeObject<UnregisterMessage>(serializedMessage);
                    // An unregister started by the gateway tears down the call and closes the
                    // socket with an empty reason.
                    this.UserUnregistered("");
                }
                else
                                    if (signaling.Type == SignalingMessageType.UNREGACK)
                {
                    var unregAck = JsonConvert.DeserializeObject<UnregisterACKMessage>(serializedMessage);
                    if (unregAck.Result == SignalingReturnCode.Ok)
                    {
                        // Only the flag is cleared here; the socket stays open and ChannelReady
                        // stays true.
                        userRegistered = false;
                    }
                }
                else
                                    if (signaling.Type == SignalingMessageType.INFO)
                {
                    var msginfo = JsonConvert.DeserializeObject<InfoMessage>(serializedMessage);
                    if (msginfo?.Content != null)
                    {
                        // A content of "CHATID:x" raises the chat event with the text after the
                        // first colon. If no colon is present, the index error is swallowed.
                        if (msginfo.Content.ToUpper().StartsWith("CHATID"))
                        {
                            try
                            {
                                string chatid = msginfo.Content.Split(':')[1];
                                OnChatReadyHandler?.Invoke(this, new Core.Custom.ChatReadyEventArgs() { ChatID = chatid });
                            }
                            catch
                            {

                            }
                        }
                        // The mute commands are matched ignoring case and surrounding spaces; "
                        // muteon " raises OnMuteHandler with On true. Any other content raises no
                        // event.
                        if (msginfo.Content.ToUpper().Trim() == "MUTEON")
                        {
                            OnMuteHandler?.Invoke(this, new Core.Custom.MuteEventArgs { On = true });
                        }
                        if (msginfo.Content.ToUpper().Trim() == "MUTEOFF")
                        {
                            OnMuteHandler?.Invoke(this, new Core.Custom.MuteEventArgs { On = false });
                        }
                    }
                }
                else
                                        if (signaling.Type == SignalingMessageType.INFOACK)
                {
                    var msginfo = JsonConvert.DeserializeObject<InfoACKMessage>(serializedMessage);
                    this.OnInfoAckDefCb(msginfo.ContentType, msginfo.Content);
                }
                else
                                            if (signaling.Type == SignalingMessageType.MESSAGE)
                {
                    var msginfo = JsonConvert.DeserializeObject<MessageMessage>(serializedMessage);
                    this.OnMessageDefCb(msginfo.LocalUri, msginfo.ContentType, msginfo.Content);
                }
                else
                                                if (signaling.Type == SignalingMessageType.BYE)
                {
                    var byeMessage = JsonConvert.DeserializeObject<HangUpReceivedMessage>(serializedMessage);
                    // OnCallHangup raises OnHangUpHandler with the current call id before that id
                    // is cleared below. The hangup record is looked up by the BYE's own Id.
                    this.OnChannelBye(byeMessage);
                    RegistarCallHangup(byeMessage.Id);
                    _currentCallId = String.Empty;
                }
                else
                                                    if (signaling.Type == SignalingMessageType.DTMF)
                {
                }
                else
                                                        if (signaling.Type == SignalingMessageType.UPDATE)
                {
                    var updateMessage = JsonConvert.DeserializeObject<UpdateMessage>(serializedMessage);
                    // The UPDATE id and SDP are stored first, because the Transfered branch and
                    // the later acknowledgements read them from callSession.
                    this.callSession.UpdateCallId = updateMessage.Id;
                    this.callSession.RemoteSdp = updateMessage.Sdp;
                    this.StateTransition(SignalingState.Transfered);
                }
            }
        }

        /// <summary>
        /// Process data disconnect from remote gateway
        /// </summary>
        /// <param name="message"></param>
        public void OnChannelBye(HangUpMessage message)
        {
            // A null or empty content type or content reaches the hangup callback as an empty
            // string, while the reason passes through unchanged.
            this.OnCallHangup(message.Reason, (string.IsNullOrEmpty(message.ContentType) ? "" : message.ContentType),
                (string.IsNullOrEmpty(message.Content) ? "" : message.Content));
        }

        /// <summary>
        /// Process data closed communication channel
        /// </summary>
        public void OnChannelClosed()
        {
            // When the channel was still ready, this records "error_channel_closed" as the
            // disconnect reason and tears down the call.
            this.UserUnregistered("error_channel_closed");
        }

        /// <summary>
        /// Processs data closed communication error
        /// </summary>
        public void OnChannelError()
        {
        }

        /// <summary>
        /// End up current call
        /// </summary>
        /// <param name="reason"></param>
        public void OnCallHangup(string reason, string contentType = null, string content = null)
        {
            // The state goes to Hangup before the event, so handlers see a session already cleaned
            // and, if still registered, back in Idle. A local HangUp does not pass through here
            // and raises no OnHangUpHandler.
            this.OnHangupDefCb(reason, contentType, content);
            this.StateTransition(SignalingState.Hangup);
            if (OnHangUpHandler != null)
                OnHangUpHandler(this, new HangupEventArgs() { Identifier = _currentCallId });

        }

        #endregion
        #region Call management

        /// <summary>
        /// Tell all milestone objects reset hidden signaling 
        /// </summary>
        public void Reconnect(string name, CallType callType, string contentType, string content)
        {
            // Called from the Transfered transition after an UPDATE. With no remote SDP, this side
            // offers again through Call, which the Calling branch accepts from Transfered, and the
            // offer goes out as an update acknowledgement. With remote SDP, the Answering branch
            // answers it from Transfered.
            this.ResetCallFlags();
            this.maskEvents = true;
            if (this.callSession.RemoteSdp == null)
            {
                this.isCaller = true;
                this.isCallee = true;
                this.Call(name, callType, contentType, content);
            }
            else
            {
                this.isCaller = true;
                this.isCallee = false;
                this.StateTransition(SignalingState.Answering);
            }
        }


        /// <summary>
        /// Perform call to other
        /// </summary>
        /// <param name="name">Call identification between user and server</param>
        public SignalingReturnCode Call(string name, CallType callType, string contentType = null, string content = null)
        {
            // Name and call type are checked before registration, so an unregistered caller gets
            // UserAccountNotRegistered only after callType, the SDP constraints and userToCall
            // have been overwritten.
            if (string.IsNullOrEmpty(name))
            {
                return SignalingReturnCode.InputInvalidParameters;
            }
            if (callType != CallType.Both && callType != CallType.OnlyAudio)
            {
                return SignalingReturnCode.InputInvalidParameters;
            }

            this.callType = callType;
            if (callType == CallType.OnlyAudio)
            {
                // An audio-only call asks to receive audio but not video; a Both call asks for
                // both.
                this._sdpConstraints = new SdpConstraints
                {
                    OfferToReceiveAudio = true,
                    OfferToReceiveVideo = false
                };
            }
            else
            {
                this._sdpConstraints = new SdpConstraints
                {
                    OfferToReceiveAudio = true,
                    OfferToReceiveVideo = true
                };
            }
            //  Check by rtc prefix in the remote username may be included
            this.userToCall = (name.IndexOf(SignalingService.RTCPREFIX) != -1) ? name : SignalingService.RTCPREFIX + name;
            if (!this.userRegistered)
            {
                return SignalingReturnCode.UserAccountNotRegistered;
            }
            if (!string.IsNullOrEmpty(contentType) && !string.IsNullOrEmpty(content))
            {
                this.CallSession.UserContentType = contentType;
                this.CallSession.UserContent = content;
            }
            // The Calling transition only succeeds from Idle or Transfered with a ready channel
            // and an offer made.
            // Every other failure is reported as occupied.
            if (!this.StateTransition(SignalingState.Calling))
            {
                return SignalingReturnCode.OperationOccupied;
            }
            return SignalingReturnCode.Ok;
        }

        /// <summary>
        /// Clean up all properties associated with a call from remote user
        /// </summary>
        public void CleanSession()
        {
            // Resets every field that belongs to one call and clears maskEvents, so the next call
            // starts with callType Both. currentState, _currentCallId, SessionDescription and the
            // channel and registration flags are left as they are.
            this.isCaller = false;
            this.isCallee = false;
            this.userToCall = null;
            this.callType = CallType.Both;
            this.started = false;
            this.remoteMediaAdded = false;
            this.callOfferMsg = null;
            this.callSession = new CallSession
            {
                UserContentType = null,
                UserContent = null,
                RemoteContentType = null,
                RemoteContent = null
            };
            this.maskEvents = false;
        }

        public SignalingReturnCode Answer(string contentType = null, string content = null)
        {
            // Answering is accepted only from Calling__ or Transfered. In any other state, for
            // example with no incoming offer, the result is OperationDenied.
            if (!this.userRegistered)
            {
                return SignalingReturnCode.UserAccountNotRegistered;
            }
            // Content is stored only when both the type and the text are non-empty, and it is sent
            // with the answer by SetLocalSDP.
            if (!string.IsNullOrEmpty(contentType) && !string.IsNullOrEmpty(content))
            {
                this.callSession.UserContentType = contentType;
                this.callSession.UserContent = content;
            }
            if (!this.StateTransition(SignalingState.Answering))
            {
                return SignalingReturnCode.OperationDenied;
            }
            return SignalingReturnCode.Ok;
        }

        /// <summary>
        /// Message to disconnect from remote user of current call
        /// </summary>
        /// <param name="reason">Bye message to maintain</param>
        public SignalingReturnCode HangUp(string reason = null, string contentType = null, string content = null)
        {
            // Refused while unregistered or Idle. In every other state the HangUpMessage is sent
            // first, then the local engine and session are torn down and the state returns to
            // Idle.
            if (!this.userRegistered)
            {
                return SignalingReturnCode.UserAccountNotRegistered;
            }
            if (this.currentState == SignalingState.Idle)
            {
                return SignalingReturnCode.OperationDenied;
            }
            if (string.IsNullOrEmpty(reason))
            {
                // A null or empty reason is replaced by this default text.
                reason = "user hungup the call";
            }

            var msg = new HangUpMessage()
            {
                From = this.UserName,
                Reason = reason,
                ContentType = !string.IsNullOrEmpty(contentType) ? contentType : "",
                Content = !string.IsNullOrEmpty(content) ? content : ""
            };

            this.SendWebSocketMessage(msg);
            this.StateTransition(SignalingState.Hangup);
            // The hangup record uses the id of the current call, which is then cleared. A new call
            // sets it again when an offer is accepted or ringing arrives.
            RegistarCallHangup(_currentCallId);
            _currentCallId = String.Empty;
            return SignalingReturnCode.Ok;
        }

        public SignalingReturnCode SendInfo(string contentType, string content)
        {
            if (!this.userRegistered)
            {
                return SignalingReturnCode.UserAccountNotRegistered;
            }
            // Info messages go out only during a connected or reconnecting call; any other state
            // gets OperationDenied.
            if (this.currentState == SignalingState.Connected || this.currentState == SignalingState.Reconnecting)
            {
                var infoMessage = new InfoMessage()
                {
                    ContentType = contentType,
                    FromName = UserName,
                    Content = content
                };

                this.SendWebSocketMessage(infoMessage);
                return SignalingReturnCode.Ok;
            }
            else
            {
                return SignalingReturnCode.OperationDenied;
            }
        }

        public SignalingReturnCode SendMessage(string destUri, string contentType, string content)
        {
            if (!this.userRegistered)
            {
                return SignalingReturnCode.UserAccountNotRegistered;
            }
            if (string.IsNullOrEmpty(destUri))
            {
                return SignalingReturnCode.InputInvalidParameters;
            }
            // Messages can be sent in any state once registered. destUri is used exactly as given,
            // without adding the prefix.
            var messageMessage = new MessageMessage()
            {
                LocalUri = this.UserName,
                RemoteUri = destUri,
                ContentType = contentType,
                Content = content
            };

            SendWebSocketMessage(messageMessage);
            return SignalingReturnCode.Ok;
        }

        public SignalingReturnCode SendDTMF(string dtmfNum, int dur)
        {
            if (!userRegistered)
            {
                return SignalingReturnCode.UserAccountNotRegistered;
            }
            if (dtmfNum.Length != 1)
            {
                // Exactly one character is required, and it must be one of the DTMFs symbols; "11"
                // or "e" is refused.
                return SignalingReturnCode.InputInvalidParameters;
            }
            if (!DTMFs.Contains(char.Parse(dtmfNum)))
            {
                return SignalingReturnCode.InputInvalidParameters;
            }
            if (this.currentState == SignalingState.Connected || this.currentState == SignalingState.Reconnecting)
            {
                // A duration of 1000 or more is reduced to 100, while smaller values pass
                // unchanged. For example, 1500 becomes 100 and 250 stays 250. The gap between
                // tones is fixed at 50.
                dur = ((dur >= 1000) ? 100 : dur);

                DTMFMessage dtmfMessage = new DTMFMessage
                {
                    FromName = UserName,
                    Digit = dtmfNum,
                    Duration = dur,
                    ToneGap = 50
                };

                SendWebSocketMessage(dtmfMessage);
                return SignalingReturnCode.Ok;
            }
            return SignalingReturnCode.OperationDenied;
        }


        #endregion
        #region Call Stages
        /// <summary>
        /// The call transition functionality that handles all transitions between the call
        /// states. The new state is  assigned to the event object and broadcast over the
        /// event object.
        /// Idle -> Calling -> Ringing -> Answering -> Connected -> Hungup
        /// </summary>
        public bool StateTransition(SignalingState newState)
        {
            bool result = true;
            SignalingState signalingState = this.currentState;
            // While unregistered, only Hangup is allowed. A Hangup while already in Hangup returns
            // true at once, with no second teardown.
            if (!this.userRegistered)
            {
                if (newState != SignalingState.Hangup)
                {
                    return false;
                }

                if (signalingState == newState)
                {
                    return true;
                }
            }

            switch (newState)
            {
                case SignalingState.Idle:
                    // Idle is reached from Other after registration, or from Hangup at the end of
                    // a call; Idle to Idle is also accepted.
                    if (signalingState == SignalingState.Other || signalingState == SignalingState.Idle ||
                        signalingState == SignalingState.Hangup)
                    {
                        this.currentState = newState;
                        break;
                    }
                    result = false;
                    break;
                case SignalingState.Calling:
                    if (signalingState == SignalingState.Idle || signalingState == SignalingState.Transfered)
                    {
                        // ConnectStart fails unless the channel is ready, no peer connection
                        // was started and the engine makes one. In that case result stays false,
                        // and the state remains Idle or Transfered.
                        result = this.ConnectStart();
                        if (!result)
                        {
                            break;
                        }
                        this.isCaller = true;
                        // DoCall runs before currentState becomes Calling. A failed offer
                        // therefore hangs up from the previous state, unless maskEvents is set, in
                        // which case it sends a failed update acknowledgement instead. The hangup
                        // clears started and leaves Idle, so the transition fails.
                        this.DoCall();
                        if (!this.started)
                        {
                            result = false;
                            break;
                        }
                        this.currentState = newState;
                        break;
                    }
                    result = false;
                    break;
                case SignalingState.Ringing:
                    // Only an outgoing call in progress can start ringing.
                    if (signalingState == SignalingState.Calling)
                    {
                        this.OnRingingDefCb();
                        this.currentState = newState;
                        break;
                    }
                    result = false;
                    break;
                // Marks an incoming offer that has been received but not yet answered.
                case SignalingState.Calling__:
                    switch (signalingState)
                    {
                        case SignalingState.Idle:
                            this.currentState = newState;
                            this.OnCallOffer();
                            break;
                        case SignalingState.Transfered:
                            this.currentState = newState;
                            this.Answer(null, null);
                            break;
                        default:
                            result = false;
                            break;
                    }

                    break;
                case SignalingState.Answering:
                    switch (signalingState)
                    {
                        case SignalingState.Calling__:
                            this.currentState = newState;
                            this.isCallee = true;
                            //  Send a message informing the other party that the user is answering the call
                            this.ConnectStart();
                            // An offer without SDP makes this side create the offer. Since
                            // isCallee is true and isCaller false, SetLocalSDP then sends it
                            // inside an AnswerMessage.
                            if (string.IsNullOrEmpty(callOfferMsg.Sdp?.Sdp))
                            {
                                this.DoCall();
                                break;
                            }
                            // An offer with no video section switches the call to audio only.
                            if (!string.IsNullOrEmpty(callOfferMsg.Sdp?.Sdp) && !callOfferMsg.Sdp.Sdp.Contains("m=video"))
                            {
                                this.callType = CallType.OnlyAudio;
                            }
                            this.ProcessSignalingMessage(this.callOfferMsg.Sdp);
                            break;
                        case SignalingState.Transfered:
                            // currentState stays Transfered here, so the Connected transition
                            // below takes the branch that raises no OnConnectedHandler.
                            if (!this.callSession.RemoteSdp.Contains("m=video"))
                            {
                                this.callType = CallType.OnlyAudio;
                            }
                            // Inactive media in the stored update is applied as send-only before
                            // being answered; for example "a=inactive" becomes "a=sendonly",
                            // ignoring case.
                            var updatedSDP = Regex.Replace(this.callSession.RemoteSdp, @"a=inactive", @"a=sendonly", RegexOptions.IgnoreCase);
                            var sdp = new SessionDescription
                            {
                                Type = SignalingSdpType.Offer,
                                Sdp = updatedSDP
                            };
                            this.ProcessSignalingMessage(sdp);
                            this.StateTransition(SignalingState.Connected);
                            break;
                        default:
                            result = false;
                            break;
                    }

                    break;
                case SignalingState.Connected:
                    // Raises OnConnectedHandler only when coming from Ringing, Answering or
                    // Reconnecting.
                    if (signalingState == SignalingState.Ringing ||
                        signalingState == SignalingState.Answering ||
                        signalingState == SignalingState.Reconnecting)
                    {
                        this.currentState = newState;
                        OnConnectedHandler?.Invoke(this, true);
                        if (this.maskEvents)
                        {
                            this.OnConnectedDefCb();
                            break;
                        }
                    }
                    else if (signalingState == SignalingState.Calling ||
                        signalingState == SignalingState.Transfered)
                    {
                        this.currentState = newState;
                    }
                    else
                    {
                        // A Connected request from any other state returns true without changing
                        // the state.
                        result = true;
                        break;
                    }
                    break;
                case SignalingState.Reconnecting:
                    // Allowed only from Answering or Connected. A masked caller acknowledges the
                    // update at once with an Ok result and empty SDP.
                    if (signalingState == SignalingState.Answering ||
                        signalingState == SignalingState.Connected)
                    {
                        this.currentState = newState;
                        if (this.maskEvents)
                        {
                            if (this.isCaller)
                            {
                                var ack = new UpdateACKMessage()
                                {
                                    Id = this.callSession.UpdateCallId,
                                    Result = SignalingReturnCode.Ok,
                                    Sdp = ""
                                };
                                this.SendWebSocketMessage(ack);
                            }
                        }
                        else
                        {
                            this.OnRemoteStreamOk();
                        }
                    }
                    else
                    {
                        result = false;
                    }
                    break;
                case SignalingState.Transfered:
                    // States not listed here, such as Ringing, leave the state unchanged and still
                    // return true.
                    switch (signalingState)
                    {
                        case SignalingState.Idle:
                        case SignalingState.Connected:
                        case SignalingState.Reconnecting:
                            this.currentState = newState;
                            // Reconnect uses the stored remote name and user content, and always
                            // asks for a call with audio and video.
                            this.Reconnect(this.userToCall, CallType.Both, this.callSession.UserContentType, this.callSession.UserContent);
                            break;
                        case SignalingState.Calling:
                            // An UPDATE arriving during an outgoing Calling is treated as the
                            // remote answer and connects the call.
                            var sdp = new SessionDescription
                            {
                                Type = SignalingSdpType.Answer,
                                Sdp = this.callSession.RemoteSdp
                            };
                            this.ProcessSignalingMessage(sdp);
                            this.StateTransition(SignalingState.Connected);
                            break;
                    }

                    break;
                case SignalingState.Hangup:
                    // Hangup is accepted from every state while registered. It always ends the
                    // engine's call and runs OnDisconnecting, which cleans the session and returns
                    // to Idle.
                    _webRTCService.HangUp();
                    this.OnDisconnecting();
                    break;
                // Disconnected is accepted as true but changes nothing.
                case SignalingState.Disconnected:
                    break;
                default:
                    result = false;
                    break;
            }

            return result;
        }

        public void OnCallOffer()
        {
            // The provisional accept echoes the offer's Id and URIs so the gateway can match it;
            // only after sending it are listeners told about the offer.
            var msg = new AcceptMessage()
            {
                Id = this.callOfferMsg.Id.ToString(),
                Result = SignalingReturnCode.OperationAcceptedProvisional,
                LocalUri = callOfferMsg.LocalUri,
                RemoteUri = callOfferMsg.RemoteUri
            };

            SendWebSocketMessage(msg);
            this.OnInCall(callOfferMsg.LocalUri);
        }

        public SessionDescription SessionDescription { get; set; }
        /// <summary>
        /// The new description is stored before SetLocalSDP runs, because that method reads the
        /// property and may rewrite its Sdp in place.
        /// </summary>
        public void SetSessionDescription(string sessionDescription, SignalingSdpType type)
        {
            SessionDescription = new SessionDescription()
            {
                Type = type,
                Sdp = sessionDescription
            };

            this.SetLocalSDP();

        }

        #endregion


        //Define WebSocket interface
        public event EventHandler OnOpened;

        public event EventHandler<string> OnMessageReceived;

        public event EventHandler<DisconnectReasonEventArgs> OnClosed;

        public event EventHandler<Exception> OnError;

        public event EventHandler<byte[]> OnDataReceived;

        private void Websocket_Closed(object sender, EventArgs e)
        {
            // The mapping below gives ServerDisconnect only when DisconnectReason equals
            // "user_already_registered" and gives ChannelClosed otherwise. OnChannelClosed runs
            // first, so a close while the channel was ready records "error_channel_closed"
            // beforehand.
            if (sender != this._client)
                return;
            OnChannelClosed();
            OnClosed?.Invoke(sender, new DisconnectReasonEventArgs()
            {
                DisconnectReason = (string.IsNullOrEmpty(DisconnectReason) ? DisconnectedReason.ChannelClosed :
                (DisconnectReason == "user_already_registered" ? DisconnectedReason.ServerDisconnect :
                DisconnectedReason.ChannelClosed))
            });
        }

        private void Websocket_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            // The message is processed internally before OnMessageReceived subscribers see it, so
            // they observe the state after the change.
            OnChannelMessage(e.Message);
            OnMessageReceived?.Invoke(sender, e.Message);
        }

        private void Websocket_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
        {
            OnChannelError();
            // Socket errors change no state here; the exception is only passed on to OnError
            // subscribers.
            OnError?.Invoke(sender, e.Exception);
        }

        private void Websocket_Opened(object sender, EventArgs e)
        {
            OnChannelOpened();
            OnOpened?.Invoke(sender, e);
        }

        private void _client_DataReceived(object sender, DataReceivedEventArgs e)
        {
            // Binary frames are not part of the signaling protocol here and are only passed on to
            // OnDataReceived.
            OnDataReceived?.Invoke(sender, e.Data);
        }

        public void Send(SignalingMessage message)
        {
            // Unlike SendWebSocketMessage, this sends without checking ChannelReady and needs
            // _client to have been created by Register.
            _client.Send(message.ToString());
        }

        public override void SendWebSocketMessage(SignalingMessage message)
        {
            // Messages are silently dropped while the channel is not ready, for example before the
            // socket opens or after UserUnregistered.
            if (ChannelReady)
                _client.Send(message.ToString());
        }
    }
}
