namespace TorsaRa.Core.WebRTC;

using TorsaRa.Core.Signaling;

/// <summary>
/// The WebRTC media engine that the signaling client drives. It reports its descriptions and candidates back through
/// <see cref="ISignalingService"/>.
/// </summary>
public interface IWebRTCService
{
    void CreatePeerConnection();

    bool CreateOffer(ref string error);

    bool CreateAnswer(string sdp, ref string error);

    void SetRemoteDescription(SignalingSdpType type, string sdp);

    void HangUp();
}

public class SdpConstraints
{
    public bool OfferToReceiveAudio { get; set; }

    public bool OfferToReceiveVideo { get; set; }
}

public class IceCandidateInfo
{
    public int Label { get; set; }

    public string Id { get; set; }

    public string Candidate { get; set; }
}
