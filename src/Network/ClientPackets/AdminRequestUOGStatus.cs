/*
 * Builds the four-byte admin status request: id 0xF1, then the length 4 as a big-endian ushort,
 * then a sub-command byte, which is 0xFF here and is replaced by subclasses.
 */
namespace UoClientSDK.Network.ClientPackets
{
    public class AdminRequestUOGStatus : ClientPacket
    {
        public AdminRequestUOGStatus(ClientVersion version) : base(version) { }

        public override ClientPacketId PacketID
        {
            get { return ClientPacketId.AdminRequest; }
        }

        protected virtual byte SubCommand
        {
            get { return 0xFF; }
        }

        internal override PacketWriter GetWriter()
        {
            // The capacity matches the packet: one id byte, two length bytes and one sub-command
            // byte.
            var stream = new PacketWriter(4);
            stream.Write(this.PacketID);
            stream.Write((ushort)4);
            stream.Write(this.SubCommand);
            return stream;
        }
    }
}
