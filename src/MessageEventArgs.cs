/// <summary>
/// Carries one MqttConnectPacket as event data; the constructor stores it, and handlers can read
/// Message but cannot replace it.
/// </summary>
public sealed class MessageEventArgs : System.EventArgs
{
    private MqttConnectPacket message;

    public MessageEventArgs(MqttConnectPacket message)
    {
        Message = message;
    }

    public MqttConnectPacket Message
    {
        get
        {
            return message;
        }
        private set
        {
            message = value;
        }
    }
}
