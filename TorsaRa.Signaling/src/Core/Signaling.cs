/*
 * The shared vocabulary of the signaling layer: the contract the media engine reports back
 * through, the message types and return codes that travel by name in each message's type and
 * result fields, the call states, the SDP kinds, and small carriers for an SDP, a call's session
 * data and an in-call event.
 */
namespace TorsaRa.Core.Signaling;

/// <summary>
/// What the media engine calls back on the signaling client.
/// </summary>
public interface ISignalingService
{
    void SetSessionDescription(string sessionDescription, SignalingSdpType type);

    void OnIceCandidate(TorsaRa.Core.WebRTC.IceCandidateInfo candidate);
}

public enum SignalingMessageType
{
    REGISTER,
    REGACK,
    UNREG,
    UNREGACK,
    KA,
    KAACK,
    CALL,
    ACCEPT,
    RINGING,
    ANSWER,
    ANSWERACK,
    BYE,
    INFO,
    INFOACK,
    MESSAGE,
    DTMF,
    UPDATE,
    UPDATEACK,
    CANDIDATE
}

public enum SignalingReturnCode
{
    Ok,
    InputInvalidParameters,
    OperationErrorUnknown,
    NoConfigurationReady,
    UserAccountNotRegistered,
    UserAccountRegistered,
    OperationDenied,
    OperationOccupied,
    OperationAccepted,
    OperationAcceptedProvisional,
    user_already_registered
}

public enum SignalingState
{
    Other,
    Idle,
    Calling,
    Ringing,
    Calling__,
    Answering,
    Connected,
    Reconnecting,
    Transfered,
    Hangup,
    Disconnected
}

public enum SignalingSdpType
{
    Offer,
    Answer
}

public enum CallType
{
    Both,
    OnlyAudio
}

public class SessionDescription
{
    public SignalingSdpType Type { get; set; }

    public string Sdp { get; set; }

    /// <summary>
    /// Gives only the SDP text; when serialized inside a message, the object keeps both fields, as
    /// type and sdp.
    /// </summary>
    public override string ToString()
    {
        return this.Sdp;
    }
}

public class CallSession
{
    public string UserContentType { get; set; }

    public string UserContent { get; set; }

    public string RemoteContentType { get; set; }

    public string RemoteContent { get; set; }

    public string UpdateCallId { get; set; }

    public string RemoteSdp { get; set; }
}

public class InCallEventArgs : EventArgs
{
    public string LocalUri { get; set; }
}
