// Stand-in for the WebRTC media engine, which can't be had here: no media flows. It writes plain SDP from its input and,
// from its own thread as a real engine does, reports each description and then one host candidate back to the client.
namespace TorsaRa.Stubs.WebRTC;

using TorsaRa.Core.Signaling;
using TorsaRa.Core.WebRTC;

public class WebRTCService : IWebRTCService
{
	private static readonly Dictionary<string, string> AnswerDirections = new Dictionary<string, string>
	{
		["a=sendonly"] = "a=recvonly",
		["a=recvonly"] = "a=sendonly"
	};

	private bool peerConnection;

	public ISignalingService Signaling { get; set; }

	public void CreatePeerConnection()
	{
		this.peerConnection = true;
	}

	public bool CreateOffer(ref string error)
	{
		if (!this.peerConnection)
		{
			error = "no peer connection";
			return false;
		}
		this.Report(SignalingSdpType.Offer,
			"m=audio 9 UDP/TLS/RTP/SAVPF 111\r\na=mid:0\r\na=sendrecv\r\na=rtpmap:111 opus/48000/2\r\n" +
			"m=video 9 UDP/TLS/RTP/SAVPF 102\r\na=mid:1\r\na=sendrecv\r\na=rtpmap:102 H264/90000\r\n" +
			"a=fmtp:102 packetization-mode=1;profile-level-id=42e01f\r\n");
		return true;
	}

	public bool CreateAnswer(string sdp, ref string error)
	{
		var media = sdp.IndexOf("m=", StringComparison.Ordinal);
		if (!this.peerConnection || media < 0)
		{
			error = this.peerConnection ? "no media in the offer" : "no peer connection";
			return false;
		}
		var lines = sdp.Substring(media).Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
		this.Report(SignalingSdpType.Answer, string.Concat(lines.Select(line => AnswerDirections.GetValueOrDefault(line, line) + "\r\n")));
		return true;
	}

	public void SetRemoteDescription(SignalingSdpType type, string sdp)
	{
		// No media flows, so the remote description changes nothing here.
	}

	public void HangUp()
	{
		this.peerConnection = false;
	}

	private void Report(SignalingSdpType type, string media)
	{
		var sdp = "v=0\r\no=- " + Random.Shared.Next() + " 2 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n" + media;
		Task.Run(() =>
		{
			this.Signaling.SetSessionDescription(sdp, type);
			this.Signaling.OnIceCandidate(new IceCandidateInfo
			{
				Label = 0,
				Id = "0",
				Candidate = "candidate:1 1 udp 2122260223 127.0.0.1 9 typ host"
			});
		});
	}
}
