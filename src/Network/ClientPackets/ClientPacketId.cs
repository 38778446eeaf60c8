/*
 * Ids of outgoing packets, each written as a single byte.
 */
namespace UoClientSDK.Network.ClientPackets
{
    public enum ClientPacketId : byte
    {
        LoginRequest = 0x80,
        AdminRequest = 0xF1
    }
}
