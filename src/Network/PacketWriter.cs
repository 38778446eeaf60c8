/*
 * Builds a packet in a growable memory buffer: ids and bytes go in as single bytes, ushorts in
 * big-endian order, and strings as fixed-width ASCII fields. ToArray copies out everything written
 * so far.
 */
using System;
using System.IO;
using System.Text;
using UoClientSDK.Network.ClientPackets;

namespace UoClientSDK.Network
{
    public class PacketWriter
    {
        private readonly MemoryStream stream;

        public PacketWriter(int capacity)
        {
            this.stream = new MemoryStream(capacity);
        }

        public void Write(ClientPacketId id)
        {
            this.Write((byte)id);
        }

        public void Write(byte value)
        {
            this.stream.WriteByte(value);
        }

        public void Write(ushort value)
        {
            // High byte first, so 4 becomes 0x00 0x04.
            this.Write((byte)(value >> 8));
            this.Write((byte)value);
        }

        public void WriteStringFixed(string value, int length)
        {
            // The field is zero-filled: null counts as empty, and longer text is cut to length.
            // For example, "secret" in 30 bytes gives 6 letters followed by 24 zeros.
            var bytes = new byte[length];
            value = value ?? string.Empty;
            Encoding.ASCII.GetBytes(value, 0, Math.Min(value.Length, length), bytes, 0);
            this.stream.Write(bytes, 0, length);
        }

        public byte[] ToArray()
        {
            return this.stream.ToArray();
        }
    }
}
