/*
 * Builds a client login packet from an account name, a password and a one-byte login key. The
 * constructor stores the values, and GetWriter later serializes them in a fixed order: packet id,
 * then each string in a 30-byte slot, then the key.
 */
namespace UoClientSDK.Network.ClientPackets
{
    public class LoginRequest : ClientPacket
    {
        private const ClientPacketId ID = ClientPacketId.LoginRequest;

        public override ClientPacketId PacketID
        {
            get { return ClientPacketId.LoginRequest; }
        }

        private string m_AccountName;
        public string AccountName
        {
            get { return m_AccountName; }
            private set { m_AccountName = value; }
        }

        private string m_Password;
        public string Password
        {
            get { return m_Password; }
            private set { m_Password = value; }
        }

        private byte m_NextLoginKey;
        public byte NextLoginKey
        {
            get { return m_NextLoginKey; }
            private set { m_NextLoginKey = value; }
        }

        public LoginRequest(ClientVersion version, string username, string password, byte nextloginkey)
            : base(version)
        {
            AccountName = username;
            Password = password;
            NextLoginKey = nextloginkey;
        }

        internal override PacketWriter GetWriter()
        {
            // The capacity of 62 is the two 30-byte string fields plus 2 bytes, for the packet id
            // and the one-byte key.
            var stream = new PacketWriter(62);
            {
                stream.Write(PacketID);
                // Fixed-width fields keep the key at the same offset whatever the name's length.
                stream.WriteStringFixed(AccountName, 30);
                stream.WriteStringFixed(Password, 30);
                stream.Write(NextLoginKey);
            }
            return stream;
        }
    }
}
