namespace TorsaRa.Tests;

using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using TorsaRa.Core.Custom;
using TorsaRa.Core.Repository;
using TorsaRa.Core.Signaling;
using TorsaRa.Core.WebRTC;
using TorsaRa.Signaling;
using TorsaRa.Stubs.Gateway;
using TorsaRa.Stubs.WebRTC;
using Xunit;

/// <summary>
/// The signaling jobs through real sockets on loopback, against the gateway and media-engine stand-ins.
/// </summary>
public sealed class CallTests : IDisposable
{
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
	/// <summary>
	/// The 200 ms keep-alive lets the keep-alive test see one quickly.
	/// </summary>
	private readonly CallGateway gateway = new CallGateway(FreePort(), TimeSpan.FromMilliseconds(200));
	private readonly CallRegisteredRepositoryService aliceLog = new CallRegisteredRepositoryService();
	private readonly CallRegisteredRepositoryService bobLog = new CallRegisteredRepositoryService();

	/// <summary>
	/// The gateway records users under the userName they registered with, such as rtc:bob. The id
	/// comes from bob's ACCEPT, so it holds only when bob is the callee, and it is null until he
	/// has accepted.
	/// </summary>
	private string CallId => (string)this.Sent("rtc:bob", "ACCEPT")?["id"];

	public void Dispose()
	{
		this.gateway.Dispose();
	}

	[Fact]
	public void RegisterOpensTheChannelAndASecondConnectionOfTheSameUserIsRefused()
	{
		var alice = this.Join("alice", this.aliceLog);
		Assert.True(alice.UserRegistered);
		// Register was given "alice", but the gateway recorded rtc:alice.
		Assert.Equal("rtc:alice", (string)this.Sent("rtc:alice", "REGISTER")["userName"]);

		var again = new SignalingService(new WebRTCService(), new CallRegisteredRepositoryService());
		DisconnectedReason? closed = null;
		again.OnClosed += (sender, e) => closed = e.DisconnectReason;
		// Ok only means the REGISTER was sent. The refusal comes later, as REGACK
		// user_already_registered, and the service then closes with ServerDisconnect while the
		// first connection stays registered.
		Assert.Equal(SignalingReturnCode.Ok, again.Register("alice", this.gateway.Url, "secret"));
		this.WaitFor(() => closed != null);
		Assert.Equal(DisconnectedReason.ServerDisconnect, closed);
		Assert.False(again.UserRegistered);
		Assert.True(alice.UserRegistered);
	}

	[Fact]
	public void TheGatewaysKeepAliveIsAnsweredWithTheUser()
	{
		var alice = this.Join("alice", this.aliceLog);
		// The service answers each gateway KA with its own KA naming the user and stays Idle.
		this.WaitFor(() => this.Sent("rtc:alice", "KA") != null);
		Assert.Equal("rtc:alice", (string)this.Sent("rtc:alice", "KA")["user"]);
		Assert.Equal(SignalingState.Idle, alice.CurrentState);
	}

	[Fact]
	public void OutgoingCallSendsTheRewrittenOfferAndConnectsOnTheAnswer()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		var connected = false;
		alice.OnConnectedHandler += (sender, e) => connected = e;
		// An empty callee is refused at once, before anything is sent.
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, alice.Call("", CallType.Both));

		this.Connect(alice, bob);
		// The stub engine writes profile-level-id=42e01f, but the CALL the gateway received holds
		// 42e01e, so the service rewrites the offer's SDP on the way out.
		Assert.Contains("profile-level-id=42e01e", (string)this.Sent("rtc:alice", "CALL")["sdp"]["sdp"]);
		this.WaitFor(() => connected);
		// The in-memory log returns completed tasks, so Result does not block; ?. covers the time
		// before the entry is inserted.
		this.WaitFor(() => this.aliceLog.GetByCallId(this.CallId).Result?.Incoming == false);
		// A second call while one is up is refused.
		Assert.Equal(SignalingReturnCode.OperationOccupied, alice.Call("bob", CallType.Both));

		// The OfferFails engine makes CreateOffer fail, so Call must report an error and leave the
		// state at Idle.
		var carol = new SignalingService(new OfferFails(), new CallRegisteredRepositoryService());
		Assert.Equal(SignalingReturnCode.Ok, carol.Register("carol", this.gateway.Url, "secret"));
		this.WaitFor(() => carol.CurrentState == SignalingState.Idle);
		Assert.NotEqual(SignalingReturnCode.Ok, carol.Call("bob", CallType.Both));
		Assert.Equal(SignalingState.Idle, carol.CurrentState);
	}

	[Fact]
	public void IncomingCallIsAcceptedThenAnswered()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		// Nothing has been offered yet, so there is nothing to answer.
		Assert.Equal(SignalingReturnCode.OperationDenied, bob.Answer());
		string offerFrom = null;
		bob.OnCallOfferEvent += (sender, e) => offerFrom = e.LocalUri;

		this.Connect(alice, bob);
		// From bob's side, the offer's LocalUri is the caller's URI.
		Assert.Equal("rtc:alice", offerFrom);
		// The gateway turns this provisional ACCEPT into RINGING for alice.
		Assert.Equal("OperationAcceptedProvisional", (string)this.Sent("rtc:bob", "ACCEPT")["result"]);
		// The stub answer copies the offer's media lines, so video stays in the answer.
		Assert.Contains("m=video", (string)this.Sent("rtc:bob", "ANSWER")["sdp"]["sdp"]);
		this.WaitFor(() => this.bobLog.GetByCallId(this.CallId).Result?.Incoming == true);
	}

	[Fact]
	public void HangUpEndsTheCallOnBothSides()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		this.Connect(alice, bob);
		string hungUp = null;
		bob.OnHangUpHandler += (sender, e) => hungUp = e.Identifier;

		// The gateway removes the call and relays BYE with the call's id, which bob's hang-up
		// event then carries.
		Assert.Equal(SignalingReturnCode.Ok, alice.HangUp("done"));
		this.WaitFor(() => hungUp != null && bob.CurrentState == SignalingState.Idle);
		Assert.Equal(this.CallId, hungUp);
		Assert.Equal(SignalingState.Idle, alice.CurrentState);
		this.WaitFor(() => this.aliceLog.GetByCallId(this.CallId).Result.DateEnd != null);
		this.WaitFor(() => this.bobLog.GetByCallId(this.CallId).Result.DateEnd != null);
		// With no call left, a second hang-up is refused.
		Assert.Equal(SignalingReturnCode.OperationDenied, alice.HangUp());
	}

	[Fact]
	public void DeregisterSendsUnregAndTheGatewaysUnregClosesTheChannel()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		// Only the registered user's own name may be deregistered.
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, alice.DeRegisterUser("bob"));
		Assert.Equal(SignalingReturnCode.Ok, alice.DeRegisterUser("alice"));
		this.WaitFor(() => !alice.UserRegistered);
		Assert.Equal("rtc:alice", (string)this.Sent("rtc:alice", "UNREG")["user"]);

		DisconnectedReason? closed = null;
		bob.OnClosed += (sender, e) => closed = e.DisconnectReason;
		// Plays an UNREG coming from the gateway side; the service treats it as a channel close,
		// unlike the refused registration's ServerDisconnect. The returned task is not awaited;
		// WaitFor covers the delay.
		this.gateway.Send("rtc:bob", new UnregisterMessage { User = "rtc:bob" }.ToString());
		this.WaitFor(() => closed == DisconnectedReason.ChannelClosed);
		Assert.False(bob.UserRegistered);
		Assert.False(bob.IsConnected);
	}

	[Fact]
	public void InfoReachesTheOtherSideAsChatIdAndMute()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		// INFO is refused outside a call.
		Assert.Equal(SignalingReturnCode.OperationDenied, alice.SendInfo("text/plain", "MUTEON"));
		this.Connect(alice, bob);
		string chatId = null;
		var mutes = new List<bool>();
		bob.OnChatReadyHandler += (sender, e) => chatId = e.ChatID;
		bob.OnMuteHandler += (sender, e) => mutes.Add(e.On);

		// The text after CHATID: becomes the chat id, here "42"; MUTEON and MUTEOFF raise the mute
		// event with true and false.
		Assert.Equal(SignalingReturnCode.Ok, alice.SendInfo("text/plain", "CHATID:42"));
		Assert.Equal(SignalingReturnCode.Ok, alice.SendInfo("text/plain", "MUTEON"));
		Assert.Equal(SignalingReturnCode.Ok, alice.SendInfo("text/plain", "MUTEOFF"));
		// The chat id is checked only after both mutes have arrived.
		this.WaitFor(() => mutes.Count == 2);
		Assert.Equal("42", chatId);
		Assert.Equal(new[] { true, false }, mutes);
	}

	[Fact]
	public void MessageReachesTheUserItIsFor()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		var frames = new ConcurrentQueue<string>();
		bob.OnMessageReceived += (sender, frame) => frames.Enqueue(frame);
		// An empty recipient is refused before sending.
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, alice.SendMessage("", "text/plain", "hello"));

		Assert.Equal(SignalingReturnCode.Ok, alice.SendMessage("rtc:bob", "text/plain", "hello"));
		// Frames are raw JSON with the type written by name, so the quoted type picks out the
		// relayed frame; the gateway passes it on unchanged to remoteUri.
		this.WaitFor(() => frames.Any(frame => frame.Contains("\"MESSAGE\"")));
		var message = JObject.Parse(frames.First(frame => frame.Contains("\"MESSAGE\"")));
		Assert.Equal("rtc:alice", (string)message["localUri"]);
		Assert.Equal("hello", (string)message["content"]);
	}

	[Fact]
	public void DtmfReachesTheOtherSideWithLongDurationsCut()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		this.Connect(alice, bob);
		// "X" is not a DTMF digit, and "12" holds two digits; both are refused.
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, alice.SendDTMF("X", 100));
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, alice.SendDTMF("12", 100));
		var frames = new ConcurrentQueue<string>();
		bob.OnMessageReceived += (sender, frame) => frames.Enqueue(frame);

		Assert.Equal(SignalingReturnCode.Ok, alice.SendDTMF("5", 1500));
		this.WaitFor(() => frames.Any(frame => frame.Contains("\"DTMF\"")));
		var dtmf = JObject.Parse(frames.First(frame => frame.Contains("\"DTMF\"")));
		Assert.Equal("5", (string)dtmf["digit"]);
		// The 1500 requested arrives as 100.
		Assert.Equal(100, (int)dtmf["duration"]);
	}

	[Fact]
	public void UpdateDuringACallIsAnsweredWithAnUpdateAck()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		this.Connect(alice, bob);
		// Builds a hold offer by turning every a=sendrecv in the recorded CALL SDP into
		// a=inactive.
		var held = ((string)this.Sent("rtc:alice", "CALL")["sdp"]["sdp"]).Replace("a=sendrecv", "a=inactive");

		// The gateway injects the UPDATE into bob as if it came from the network; bob must ack it
		// with the same id and result Ok.
		this.gateway.Send("rtc:bob", new UpdateMessage { Id = "update-1", Sdp = held }.ToString());
		this.WaitFor(() => this.Sent("rtc:bob", "UPDATEACK") != null);
		var ack = this.Sent("rtc:bob", "UPDATEACK");
		Assert.Equal("update-1", (string)ack["id"]);
		Assert.Equal("Ok", (string)ack["result"]);
		Assert.Contains("a=recvonly", (string)ack["sdp"]);
		// The update leaves bob's call up.
		this.WaitFor(() => bob.CurrentState == SignalingState.Connected);
	}

	[Fact]
	public void TheEnginesCandidateReachesTheGateway()
	{
		var alice = this.Join("alice", this.aliceLog);
		var bob = this.Join("bob", this.bobLog);
		this.Connect(alice, bob);
		// After each description, the stub engine reports one host candidate with label 0 and id
		// "0", which the service sends as CANDIDATE.
		this.WaitFor(() => this.Sent("rtc:alice", "CANDIDATE") != null);
		var candidate = this.Sent("rtc:alice", "CANDIDATE");
		Assert.Equal(0, (int)candidate["label"]);
		Assert.Equal("0", (string)candidate["id"]);
		Assert.Contains("typ host", (string)candidate["candidate"]);
	}

	/// <summary>
	/// An engine whose CreateOffer always fails with "no camera", to drive Call's failure path; its
	/// other members do nothing.
	/// </summary>
	private sealed class OfferFails : IWebRTCService
	{
		public void CreatePeerConnection()
		{
		}

		public bool CreateOffer(ref string error)
		{
			error = "no camera";
			return false;
		}

		public bool CreateAnswer(string sdp, ref string error)
		{
			return false;
		}

		public void SetRemoteDescription(SignalingSdpType type, string sdp)
		{
		}

		public void HangUp()
		{
		}
	}

	/// <summary>
	/// Binding port 0 lets the system choose a free loopback port, which is read and then released
	/// for the gateway to use.
	/// </summary>
	private static int FreePort()
	{
		var listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		var port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Wires the engine back to the service before any call, since the stub engine reports through
	/// Signaling; reaching Idle means the REGACK has been handled.
	/// </summary>
	private SignalingService Join(string name, ICallRegisteredRepositoryService log)
	{
		var engine = new WebRTCService();
		var service = new SignalingService(engine, log);
		engine.Signaling = service;
		Assert.Equal(SignalingReturnCode.Ok, service.Register(name, this.gateway.Url, "secret"));
		this.WaitFor(() => service.CurrentState == SignalingState.Idle);
		return service;
	}

	/// <summary>
	/// The callee answers from within its offer event. This adds a new handler on each call, so a
	/// test connects a pair only once.
	/// </summary>
	private void Connect(SignalingService caller, SignalingService callee)
	{
		callee.OnCallOfferEvent += (sender, e) => callee.Answer();
		Assert.Equal(SignalingReturnCode.Ok, caller.Call(callee.UserName, CallType.Both));
		this.WaitFor(() => caller.CurrentState == SignalingState.Connected && callee.CurrentState == SignalingState.Connected);
	}

	/// <summary>
	/// The newest recorded message of that type, or null if the user has sent none.
	/// </summary>
	private JObject Sent(string user, string type)
	{
		return this.gateway.SentBy(user).LastOrDefault(message => (string)message["type"] == type);
	}

	private void WaitFor(Func<bool> condition)
	{
		// SpinUntil gives false when the five seconds run out, which fails the assertion.
		Assert.True(SpinWait.SpinUntil(condition, Timeout));
	}
}
