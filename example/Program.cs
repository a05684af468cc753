// The caller's part of TorsaRa: it plays the Android host, the call gateway and the media engine, then runs each job and
// prints what it gives. The gateway's port is the first argument (8090 by default).
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Media;
using Android.Util;
using Newtonsoft.Json.Linq;
using TorsaRa.Core.Repository;
using TorsaRa.Core.Signaling;
using TorsaRa.Services.Platforms.Android;
using TorsaRa.Signaling;
using TorsaRa.Stubs.Gateway;
using TorsaRa.Stubs.WebRTC;

var context = new Context { PackageName = "torsara.app" };
// Keyed by the context's own package name, because the stub's GetPackageInfo throws
// NameNotFoundException for any name not in this dictionary.
context.PackageManager.InstalledPackages[context.PackageName] = new PackageInfo { VersionName = "6.2", VersionCode = 31 };
context.Resources.DisplayMetrics = new DisplayMetrics { WidthPixels = 1080, HeightPixels = 2340, Density = 2.625f };
// The stub's GetSystemService gives null for any name that is not registered here.
context.SystemServices[Context.AudioService] = new AudioManager();
Application.Context = context;

var appVersion = new AppVersionService();
Console.WriteLine($"version {appVersion.GetVersion()}, build {appVersion.GetBuild()}");
var device = new DeviceService();
var size = device.GetDeviceSize();
Console.WriteLine($"screen {size.Width:0.0} x {size.Height:0.0}, bottom inset {device.GetSafeAreaBottom()}");
var speaker = new SpeakerService();
Console.WriteLine($"speaker on: {speaker.TurnON()}, speaker off: {speaker.TurnOFF()}");

var timeout = TimeSpan.FromSeconds(5);
// A first argument that is not a number makes int.Parse throw FormatException. The keep-alive is
// sent every second.
var gateway = new CallGateway(args.Length > 0 ? int.Parse(args[0]) : 8090, TimeSpan.FromSeconds(1));
var (alice, aliceLog) = Join("alice");
var (bob, bobLog) = Join("bob");
// Answers from inside the offer event, on whatever thread raises it.
bob.OnCallOfferEvent += (sender, e) =>
{
	Console.WriteLine($"bob: call offer from {e.LocalUri}");
	Console.WriteLine($"bob: Answer -> {bob.Answer()}");
};
// Starts empty so the wait after the hang-up can tell when bob's hang-up event has arrived; the id
// it receives is the key both call logs use.
var callId = "";
bob.OnHangUpHandler += (sender, e) => callId = e.Identifier;

Console.WriteLine($"alice: Call bob -> {alice.Call("bob", CallType.Both)}");
// SpinUntil gives false after five seconds; the result is not checked, so the next line prints
// whatever states have been reached by then.
SpinWait.SpinUntil(() => alice.CurrentState == SignalingState.Connected && bob.CurrentState == SignalingState.Connected, timeout);
Console.WriteLine($"alice: state {alice.CurrentState}; bob: state {bob.CurrentState}");

// A duration of 1500 leaves as 100, as the DTMF test shows.
Console.WriteLine($"alice: SendDTMF 5 -> {alice.SendDTMF("5", 1500)}");
Console.WriteLine($"alice: SendInfo MUTEON -> {alice.SendInfo("text/plain", "MUTEON")}");
// Uses the full URI, since the gateway routes MESSAGE by remoteUri and registers users as rtc:
// plus the name.
Console.WriteLine($"bob: SendMessage to alice -> {bob.SendMessage("rtc:alice", "text/plain", "see you soon")}");
// Gives the relayed frames time to be printed before the hang-up.
Thread.Sleep(500);

Console.WriteLine($"alice: HangUp -> {alice.HangUp("call ended")}");
SpinWait.SpinUntil(() => callId != "" && alice.CurrentState == SignalingState.Idle && bob.CurrentState == SignalingState.Idle, timeout);
Console.WriteLine($"alice: state {alice.CurrentState}; bob: state {bob.CurrentState}");
foreach (var (name, log) in new[] { ("alice", aliceLog), ("bob", bobLog) })
{
	// Both sides log the call under the id the gateway gave it, so the single id from bob's
	// hang-up finds the entry in each log.
	var call = await log.GetByCallId(callId);
	Console.WriteLine($"{name}'s call log: call {call.Identifier}, {call.LocalUri} -> {call.RemoteUri}, incoming {call.Incoming}, {call.DateStart:T} to {call.DateEnd:T}");
}

foreach (var (name, service) in new[] { ("alice", alice), ("bob", bob) })
{
	Console.WriteLine($"{name}: DeRegisterUser -> {service.DeRegisterUser(name)}");
	// Deregistration completes only when the gateway's UNREGACK arrives, so the loop waits for
	// UserRegistered to turn false.
	SpinWait.SpinUntil(() => !service.UserRegistered, timeout);
	Console.WriteLine($"{name}: registered {service.UserRegistered}");
}

(SignalingService, CallRegisteredRepositoryService) Join(string name)
{
	var engine = new WebRTCService();
	var log = new CallRegisteredRepositoryService();
	var service = new SignalingService(engine, log);
	// The engine reports through Signaling from a task of its own, so this has to be set before
	// any offer or answer is made.
	engine.Signaling = service;
	service.OnConnectedHandler += (sender, e) => Console.WriteLine($"{name}: connected");
	service.OnHangUpHandler += (sender, e) => Console.WriteLine($"{name}: hung up, call {e.Identifier}");
	service.OnClosed += (sender, e) => Console.WriteLine($"{name}: channel closed, {e.DisconnectReason}");
	service.OnException += (sender, e) => Console.WriteLine($"{name}: {e.Exception.Message}");
	service.OnMuteHandler += (sender, e) => Console.WriteLine($"{name}: mute {(e.On ? "on" : "off")}");
	service.OnMessageReceived += (sender, frame) =>
	{
		// Types go on the wire by name. A frame with no type casts to null and matches neither
		// name, so keep-alives, acks and other traffic are not printed.
		if ((string)JObject.Parse(frame)["type"] is "MESSAGE" or "DTMF")
		{
			Console.WriteLine($"{name}: received {frame}");
		}
	};
	// Register returns before the gateway has answered; the state reaching Idle shows that the
	// REGACK has been handled.
	Console.WriteLine($"{name}: Register -> {service.Register(name, gateway.Url, "secret")}");
	SpinWait.SpinUntil(() => service.CurrentState == SignalingState.Idle, timeout);
	Console.WriteLine($"{name}: registered {service.UserRegistered}, state {service.CurrentState}");
	return (service, log);
}
