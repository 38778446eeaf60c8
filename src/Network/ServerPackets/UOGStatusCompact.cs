/*
 * Parses the compact status reply by fixed offsets after a three-byte header: four big-endian
 * Int32 values at 3, 7, 11 and 15 for clients, items, mobiles and uptime in seconds, then an Int64
 * memory figure at 19, 27 bytes in all. A shorter buffer makes BinaryPrimitives throw
 * ArgumentOutOfRangeException.
 */
using System;
using System.Buffers.Binary;

namespace UoClientSDK.Network.ServerPackets
{
    public class UOGStatusCompact : ServerPacket
    {
        internal UOGStatusCompact(byte[] buffer)
        {
            this.Clients = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(3));
            this.Items = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(7));
            this.Mobiles = BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(11));
            // For example, the bytes 00 00 0E 10 are 3600 seconds, which gives an Age of one hour.
            this.Age = TimeSpan.FromSeconds(BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(15)));
            this.Memory = BinaryPrimitives.ReadInt64BigEndian(buffer.AsSpan(19));
        }

        public int Clients { get; private set; }
        public int Items { get; private set; }
        public int Mobiles { get; private set; }
        public TimeSpan Age { get; private set; }
        public long Memory { get; private set; }
    }
}
