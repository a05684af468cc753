/*
 * Tests the guard paths of SignalingService without any network traffic. Each test gets a fresh
 * service built over a WebRTC stub and a call repository. The tests check only returned codes, the
 * registration flag and the state. Invalid registration input is rejected, every call operation is
 * refused while no user is registered, and a malformed channel frame raises OnException.
 */
namespace TorsaRa.Tests;

using TorsaRa.Core.Custom;
using TorsaRa.Core.Repository;
using TorsaRa.Core.Signaling;
using TorsaRa.Signaling;
using TorsaRa.Stubs.WebRTC;
using Xunit;

public class SignalingServiceTests
{
	private readonly SignalingService service = new SignalingService(new WebRTCService(), new CallRegisteredRepositoryService());

	[Fact]
	public void RegisterRefusesAnEmptyNameAndAUrlThatIsNoWebSocket()
	{
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, this.service.Register("", "ws://localhost:1/", "secret"));
		Assert.Equal(SignalingReturnCode.InputInvalidParameters, this.service.Register("alice", "http://localhost:1/", "secret"));
		Assert.False(this.service.UserRegistered);
	}

	[Fact]
	public void CallJobsNeedARegisteredUser()
	{
		Assert.Equal(SignalingReturnCode.UserAccountNotRegistered, this.service.Call("bob", CallType.Both));
		Assert.Equal(SignalingReturnCode.UserAccountNotRegistered, this.service.Answer());
		Assert.Equal(SignalingReturnCode.UserAccountNotRegistered, this.service.HangUp());
		Assert.Equal(SignalingReturnCode.UserAccountNotRegistered, this.service.SendInfo("text/plain", "MUTEON"));
		Assert.Equal(SignalingReturnCode.UserAccountNotRegistered, this.service.SendMessage("rtc:bob", "text/plain", "hi"));
		Assert.Equal(SignalingReturnCode.UserAccountNotRegistered, this.service.SendDTMF("1", 100));
	}

	[Fact]
	public void AFrameThatIsNoSignalingMessageRaisesOnException()
	{
		ExceptionEventArgs raised = null;
		// The handler is attached before the frame is fed in, because the event is raised during
		// OnChannelMessage.
		this.service.OnException += (sender, e) => raised = e;
		this.service.OnChannelMessage("this is no signaling message");
		Assert.NotNull(raised?.Exception);
		// After the rejected frame, the state reads Other.
		Assert.Equal(SignalingState.Other, this.service.CurrentState);
	}
}
