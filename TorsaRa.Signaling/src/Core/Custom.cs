/*
 * Event arguments for the signaling client's events, each carrying one value: a chat id, the mute
 * switch, an exception, a call identifier or why the channel closed.
 */
namespace TorsaRa.Core.Custom;

public class ChatReadyEventArgs : EventArgs
{
    public string ChatID { get; set; }
}

public class MuteEventArgs : EventArgs
{
    public bool On { get; set; }
}

public class ExceptionEventArgs : EventArgs
{
    public Exception Exception { get; set; }
}

public class HangupEventArgs : EventArgs
{
    public string Identifier { get; set; }
}

public class DisconnectReasonEventArgs : EventArgs
{
    public DisconnectedReason DisconnectReason { get; set; }
}

public enum DisconnectedReason
{
    ChannelClosed,
    ServerDisconnect
}
