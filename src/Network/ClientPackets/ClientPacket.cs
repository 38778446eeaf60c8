/*
 * Base of all outgoing packets: each keeps the client version it was built for, names its id and
 * serializes itself through GetWriter, whose bytes Client.Send writes out.
 */
namespace UoClientSDK.Network.ClientPackets
{
    public abstract class ClientPacket
    {
        protected ClientPacket(ClientVersion version)
        {
            this.Version = version;
        }

        public ClientVersion Version { get; private set; }

        public abstract ClientPacketId PacketID { get; }

        internal abstract PacketWriter GetWriter();
    }
}
