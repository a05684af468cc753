using TorsaRa.Core.Signaling;

namespace TorsaRa.Signaling;

/// <summary>
/// Provides base functionality for handling WebSocket messages in a signaling service.
/// </summary>
public abstract class SignalingServiceBase
{
    /// <summary>
    /// Sends a message through the WebSocket connection.
    /// </summary>
    /// <param name="message">The message to be sent encapsulated in a <see cref="SignalingMessage"/> object.</param>
    public abstract void SendWebSocketMessage(SignalingMessage message);
}
