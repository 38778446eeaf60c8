/*
 * Connects to a server over TCP without blocking the caller, stores the socket, raises
 * OnConnected, then reads until the connection ends and hands each chunk to Handlers. Chunks whose
 * first byte has no registered reader are raised through OnUnknownPacket. SendSeed and Send write
 * straight to the stored socket's stream, so they can only be called from OnConnected or later.
 * Disconnect closes that socket, which makes the pending read fail or return zero and so ends the
 * read loop.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UoClientSDK.Network;
using UoClientSDK.Network.ClientPackets;
using UoClientSDK.Network.ServerPackets;

namespace UoClientSDK
{
    public delegate void EventHandler();
    public delegate void OnConnectedEvent(string server, int port);
    public delegate void OptionalStringEvent(string text = null);

    public class Client
    {
        private TcpClient tcp;

        public Client(ClientVersion version)
        {
            this.Version = version;
            this.Handlers = new ServerPacketHandlers(version);
        }

        public ClientVersion Version { get; private set; }
        public ServerPacketHandlers Handlers { get; private set; }

        public event OnConnectedEvent OnConnected;
        public event UnknownPacketEvent OnUnknownPacket;
        public event OptionalStringEvent OnConnectFailed;

        /// <summary>
        /// The caller gets no task to await, so results come only through the events, and only a
        /// SocketException raised while connecting is reported through OnConnectFailed.
        /// </summary>
        public async void ConnectToServer(string server, int port)
        {
            var tcp = new TcpClient();
            try
            {
                // Returns to the caller before connecting, even where the connect completes at once.
                await Task.Yield();
                await tcp.ConnectAsync(server, port);
            }
            catch (SocketException e)
            {
                tcp.Dispose();
                if (this.OnConnectFailed != null)
                    this.OnConnectFailed(e.Message);
                return;
            }
            // The socket is stored before OnConnected is raised, so handlers can call SendSeed and
            // Send from inside that event.
            this.tcp = tcp;
            if (this.OnConnected != null)
                this.OnConnected(server, port);
            try
            {
                var stream = tcp.GetStream();
                var buffer = new byte[4096];
                int read;
                // Each read is handed on as one packet, up to 4096 bytes, however the sender split
                // its writes.
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    // Copied so that a handler keeps its own array while the shared buffer is
                    // reused by the next read.
                    var data = buffer.AsSpan(0, read).ToArray();
                    // Handle returns false when no reader matches byte 0; the chunk is then raised
                    // both as ASCII text and as raw bytes.
                    if (!this.Handlers.Handle(data) && this.OnUnknownPacket != null)
                        this.OnUnknownPacket(Encoding.ASCII.GetString(data), data);
                }
            }
            catch (Exception)
            {
                // A closed connection or a reply too short for its packet ends the reading only.
            }
        }

        public void SendSeed()
        {
            // These four bytes must go out before any packet; the tests expect 0,0,0,1 ahead of
            // both the status request and the login packet.
            this.tcp.GetStream().Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
        }

        public void Send(ClientPacket packet)
        {
            // The whole packet is built in memory and written in one call.
            var bytes = packet.GetWriter().ToArray();
            this.tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        public void Disconnect()
        {
            // tcp is only set after a successful connect, so this also covers Disconnect before
            // connecting or after a failed connect.
            if (this.tcp != null)
                this.tcp.Close();
        }
    }
}
