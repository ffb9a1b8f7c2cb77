// Stand-in for the MQTT library's connect packet: the served versions of that library have no
// net48 build. It holds only what this program uses: the type itself, carried by MessageEventArgs.
public class MqttConnectPacket
{
}
