/*
 * Empty base type marking incoming packet classes, which PacketHandler and GetHandler require.
 */
namespace UoClientSDK.Network.ServerPackets
{
    public abstract class ServerPacket
    {
    }
}
