namespace EvdeVex.Core.Comms;

/// <summary>The state <see cref="AmqpClient.ConnectionStateChanged"/> reports.</summary>
public enum AmqpConnectionState
{
    Connecting,
    Connected,
    Disconnected,
}
