/*
 * Declares an exception type with no members of its own; its constructors pass an optional message
 * and inner exception to Exception.
 */
using System;

namespace UoClientSDK.Network.ServerPackets
{
    public class PacketRegistrationException : Exception
    {
        public PacketRegistrationException() { }
        public PacketRegistrationException(string message) : base(message) { }
        public PacketRegistrationException(string message, Exception inner) : base(message, inner) { }
    }
}
