/*
 * ServerPacketHandlers compares versions by reference, so only this shared instance selects the
 * admin readers.
 */
namespace UoClientSDK.Network
{
    public class ClientVersion
    {
        public static readonly ClientVersion vAdminClient = new ClientVersion();
    }
}
