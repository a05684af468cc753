/*
 * One class per kind of wire message; each class fixes its type tag in its constructor and adds
 * the fields that kind carries, and the base class turns any of them into JSON. Sending code
 * builds a message, sets its fields and calls ToString. The gateway and the tests read the same
 * text back by camelCase field names such as userName, remoteUri or sdp.sdp, so renaming a
 * property changes the wire format.
 */
namespace TorsaRa.Core.Signaling;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

/// <summary>
/// One message of the signaling channel. <see cref="ToString"/> gives it as the JSON text that goes on the wire: names in
/// camelCase, enum values by their names.
/// </summary>
public class SignalingMessage
{
    /// <summary>
    /// Built once and shared by every message. Null properties are still written, since the default
    /// null handling of Newtonsoft.Json includes them, so unset strings go out as null.
    /// </summary>
    private static readonly JsonSerializerSettings WireSettings = new JsonSerializerSettings
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        Converters = { new StringEnumConverter() }
    };

    /// <summary>
    /// A message made with this constructor has Type REGISTER, the enum's first member, until Type
    /// is set.
    /// </summary>
    public SignalingMessage()
    {
    }

    /// <summary>
    /// Every subclass passes its own tag here, so a new message already carries the right type when
    /// it is serialized.
    /// </summary>
    protected SignalingMessage(SignalingMessageType type)
    {
        this.Type = type;
    }

    /// <summary>
    /// Json.NET sorts properties that have no order as -1, so -2 writes "type" ahead of every other
    /// field.
    /// </summary>
    [JsonProperty(Order = -2)]
    public SignalingMessageType Type { get; set; }

    public override string ToString()
    {
        return JsonConvert.SerializeObject(this, WireSettings);
    }
}

public class RegisterMessage : SignalingMessage
{
    public RegisterMessage() : base(SignalingMessageType.REGISTER)
    {
    }

    public string UserName { get; set; }

    public string Password { get; set; }
}

public class RegisterACKMessage : SignalingMessage
{
    public RegisterACKMessage() : base(SignalingMessageType.REGACK)
    {
    }

    public SignalingReturnCode Result { get; set; }
}

public class UnregisterMessage : SignalingMessage
{
    public UnregisterMessage() : base(SignalingMessageType.UNREG)
    {
    }

    public string User { get; set; }
}

public class UnregisterACKMessage : SignalingMessage
{
    public UnregisterACKMessage() : base(SignalingMessageType.UNREGACK)
    {
    }

    public SignalingReturnCode Result { get; set; }
}

/// <summary>
/// Goes out as type KA with the user's name; in the tests the client sends one back after each
/// keep-alive the gateway sends.
/// </summary>
public class KAMesage : SignalingMessage
{
    public KAMesage() : base(SignalingMessageType.KA)
    {
    }

    public string User { get; set; }
}

public class OfferMessage : SignalingMessage
{
    public OfferMessage() : base(SignalingMessageType.CALL)
    {
    }

    public string Id { get; set; }

    public string LocalUri { get; set; }

    public string RemoteUri { get; set; }

    /// <summary>
    /// Serialized as a nested object, so the SDP text sits at sdp.sdp and the kind at sdp.type
    /// ("Offer" or "Answer").
    /// </summary>
    public SessionDescription Sdp { get; set; }

    public string ContentType { get; set; }

    public string Content { get; set; }
}

public class AcceptMessage : SignalingMessage
{
    public AcceptMessage() : base(SignalingMessageType.ACCEPT)
    {
    }

    public string Id { get; set; }

    public SignalingReturnCode Result { get; set; }

    public string LocalUri { get; set; }

    public string RemoteUri { get; set; }
}

public class RingingMessage : SignalingMessage
{
    public RingingMessage() : base(SignalingMessageType.RINGING)
    {
    }

    public string Id { get; set; }

    public string LocalUri { get; set; }

    public string RemoteUri { get; set; }
}

public class AnswerMessage : SignalingMessage
{
    public AnswerMessage() : base(SignalingMessageType.ANSWER)
    {
    }

    public string Id { get; set; }

    public SignalingReturnCode Result { get; set; }

    public SessionDescription Sdp { get; set; }

    public string LocalUri { get; set; }

    public string RemoteUri { get; set; }

    public string ContentType { get; set; }

    public string Content { get; set; }
}

public class ACKAnswerMessage : SignalingMessage
{
    public ACKAnswerMessage() : base(SignalingMessageType.ANSWERACK)
    {
    }

    public SignalingReturnCode Result { get; set; }

    public SessionDescription Sdp { get; set; }
}

public class HangUpMessage : SignalingMessage
{
    public HangUpMessage() : base(SignalingMessageType.BYE)
    {
    }

    public string From { get; set; }

    public string Reason { get; set; }

    public string ContentType { get; set; }

    public string Content { get; set; }
}

/// <summary>
/// Has no constructor of its own, so the inherited one still tags it BYE; it adds the call id that
/// a relayed hang-up carries.
/// </summary>
public class HangUpReceivedMessage : HangUpMessage
{
    public string Id { get; set; }
}

public class InfoMessage : SignalingMessage
{
    public InfoMessage() : base(SignalingMessageType.INFO)
    {
    }

    public string ContentType { get; set; }

    public string FromName { get; set; }

    public string Content { get; set; }
}

public class InfoACKMessage : SignalingMessage
{
    public InfoACKMessage() : base(SignalingMessageType.INFOACK)
    {
    }

    public string ContentType { get; set; }

    public string Content { get; set; }
}

public class MessageMessage : SignalingMessage
{
    public MessageMessage() : base(SignalingMessageType.MESSAGE)
    {
    }

    public string LocalUri { get; set; }

    public string RemoteUri { get; set; }

    public string ContentType { get; set; }

    public string Content { get; set; }
}

public class DTMFMessage : SignalingMessage
{
    public DTMFMessage() : base(SignalingMessageType.DTMF)
    {
    }

    public string FromName { get; set; }

    public string Digit { get; set; }

    public int Duration { get; set; }

    public int ToneGap { get; set; }
}

public class UpdateMessage : SignalingMessage
{
    public UpdateMessage() : base(SignalingMessageType.UPDATE)
    {
    }

    public string Id { get; set; }

    /// <summary>
    /// A plain string, unlike the nested SessionDescription of CALL and ANSWER; the ack carries its
    /// SDP kind in a separate SdpType field.
    /// </summary>
    public string Sdp { get; set; }
}

public class UpdateACKMessage : SignalingMessage
{
    public UpdateACKMessage() : base(SignalingMessageType.UPDATEACK)
    {
    }

    public string Id { get; set; }

    public SignalingReturnCode Result { get; set; }

    public string Sdp { get; set; }

    public SignalingSdpType SdpType { get; set; }
}

public class OnIceCandidateMessage : SignalingMessage
{
    public OnIceCandidateMessage() : base(SignalingMessageType.CANDIDATE)
    {
    }

    /// <summary>
    /// Same three fields as IceCandidateInfo, so an engine candidate maps across one for one.
    /// </summary>
    public int Label { get; set; }

    public string Id { get; set; }

    public string Candidate { get; set; }
}
