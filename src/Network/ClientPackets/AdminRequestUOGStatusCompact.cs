/*
 * Sends the same four-byte request as its base class, with sub-command 0xFE in place of 0xFF.
 */
namespace UoClientSDK.Network.ClientPackets
{
    public class AdminRequestUOGStatusCompact : AdminRequestUOGStatus
    {
        public AdminRequestUOGStatusCompact(ClientVersion version) : base(version) { }

        protected override byte SubCommand
        {
            get { return 0xFE; }
        }
    }
}
