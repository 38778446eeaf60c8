/*
 * Turns incoming chunks into typed packet events. Readers are keyed by a chunk's first byte; each
 * one parses the chunk and raises the PacketHandler for its packet type. Both tables are filled
 * once in the constructor, according to the client version. Callers subscribe through
 * GetHandler<T>().OnPacket, and Client feeds Handle with every chunk it reads.
 */
using System;
using System.Collections.Generic;

namespace UoClientSDK.Network.ServerPackets
{
    public delegate void UnknownPacketEvent(string text, byte[] buffer);
    public delegate void OnPacketEventHandler<T>(T packet);

    public class PacketHandler<T> where T : ServerPacket
    {
        public event OnPacketEventHandler<T> OnPacket;

        internal void Raise(T packet)
        {
            if (this.OnPacket != null)
                this.OnPacket(packet);
        }
    }

    public class ServerPacketHandlers
    {
        /// <summary>
        /// Values are PacketHandler&lt;T&gt; objects of differing T, so they are stored as object
        /// and cast back in GetHandler.
        /// </summary>
        private readonly Dictionary<Type, object> handlers = new Dictionary<Type, object>();
        private readonly Dictionary<byte, Action<byte[]>> readers = new Dictionary<byte, Action<byte[]>>();

        public ServerPacketHandlers(ClientVersion version)
        {
            // Any other version registers nothing, so every chunk counts as unknown and every
            // GetHandler call throws.
            if (version == ClientVersion.vAdminClient)
            {
                var handler = new PacketHandler<UOGStatusCompact>();
                this.handlers[typeof(UOGStatusCompact)] = handler;
                // The lambda captures the handler instance, so subscribers added later through
                // GetHandler still receive packets. A chunk shorter than 27 bytes makes the parser
                // throw; the exception leaves Handle and ends Client's read loop.
                this.readers[0x51] = buffer => handler.Raise(new UOGStatusCompact(buffer));
            }
        }

        public PacketHandler<T> GetHandler<T>() where T : ServerPacket
        {
            object handler;
            if (!this.handlers.TryGetValue(typeof(T), out handler))
                throw new PacketRegistrationException(typeof(T).Name + " is not received by this client version.");
            // Cannot fail, because each handler is stored under the type it was created for.
            return (PacketHandler<T>)handler;
        }

        internal bool Handle(byte[] buffer)
        {
            Action<byte[]> reader;
            // Client only passes non-empty chunks, since it calls this only when a read returned
            // more than zero bytes.
            if (!this.readers.TryGetValue(buffer[0], out reader))
                return false;
            reader(buffer);
            return true;
        }
    }
}
