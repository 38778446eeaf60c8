/*
 * Checks ShardPoller and Client against a listener on a free loopback port. Serve accepts one
 * connection, records the bytes the client sent and answers with a canned reply. Each test awaits
 * its events through TaskCompletionSources capped at five seconds, so a missing event fails by
 * timeout instead of hanging. The expectations pin down the wire format: the seed, the four-byte
 * status request, the 62-byte login packet, and how text and compact replies are read.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UoClientSDK;
using UoClientSDK.Network;
using UoClientSDK.Network.ClientPackets;
using UoClientSDK.Network.ServerPackets;
using Xunit;

public class ShardTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    // Stands in for the shard: reads `count` bytes, sends the reply, and returns what it read
    // once the client has closed the connection.
    private static async Task<byte[]> Serve(TcpListener listener, int count, byte[] reply)
    {
        using (var client = await listener.AcceptTcpClientAsync())
        {
            var stream = client.GetStream();
            var received = new byte[count];
            await stream.ReadExactlyAsync(received, 0, count);
            if (reply != null)
                await stream.WriteAsync(reply, 0, reply.Length);
            // Any further bytes are discarded; only the end of the stream matters here.
            while (await stream.ReadAsync(new byte[64], 0, 64) > 0) { }
            return received;
        }
    }

    private static TcpListener Listen()
    {
        // Port 0 lets the system pick a free port, which Port reads back after Start.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener)
    {
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    [Fact]
    public async Task TextPollGivesNameAndParsedValues()
    {
        var listener = Listen();
        // Eight bytes are read: the four seed bytes plus the four-byte status request.
        var served = Serve(listener, 8, Encoding.ASCII.GetBytes("XShard, Name=Test, Age=36, Clients=5, Items=189, Chars=27, Mem=512M;\0"));
        var poller = new ShardPoller();
        var name = new TaskCompletionSource<string>();
        var result = new TaskCompletionSource<ShardPoller.PollResult>();
        poller.OnShardName += text => name.TrySetResult(text);
        poller.OnPollResult += r => result.TrySetResult(r);

        poller.BeginPollShard("127.0.0.1", Port(listener));

        Assert.Equal("Test", await name.Task.WaitAsync(Wait));
        var poll = await result.Task.WaitAsync(Wait);
        Assert.True(poll.isOnline);
        // The reply says Clients=5 but 4 is expected, so the test requires the poller to report
        // one client fewer in text replies.
        Assert.Equal(4, poll.Clients);
        Assert.Equal(TimeSpan.FromHours(36), poll.Uptime);
        Assert.Equal(189, poll.Items);
        Assert.Equal(27, poll.Chars);
        // 512M is read as 512 × 1024 × 1024 = 536870912 bytes.
        Assert.Equal(536870912L, poll.Memory);
        // Seed 0,0,0,1, then id 0xF1, length 0 4 and sub-command 0xFF.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0xF1, 0, 4, 0xFF }, await served.WaitAsync(Wait));
        listener.Stop();
    }

    [Fact]
    public async Task CompactPollGivesTheSixValues()
    {
        var listener = Listen();
        // Layout: id 0x51 and length 0 27, then clients 3, items 100, chars 7, uptime 0x0E10 =
        // 3600 seconds, and memory bytes 00 00 00 01 00 00 00 02 = 2^32 + 2. No client is
        // subtracted here.
        var reply = new byte[] { 0x51, 0, 27, 0, 0, 0, 3, 0, 0, 0, 100, 0, 0, 0, 7, 0, 0, 0x0E, 0x10, 0, 0, 0, 1, 0, 0, 0, 2 };
        var served = Serve(listener, 8, reply);
        var poller = new ShardPoller();
        var result = new TaskCompletionSource<ShardPoller.PollResult>();
        poller.OnPollResult += r => result.TrySetResult(r);

        poller.BeginPollShard("127.0.0.1", Port(listener), true);

        var poll = await result.Task.WaitAsync(Wait);
        Assert.Equal(3, poll.Clients);
        Assert.Equal(100, poll.Items);
        Assert.Equal(7, poll.Chars);
        Assert.Equal(TimeSpan.FromSeconds(3600), poll.Uptime);
        Assert.Equal((1L << 32) + 2, poll.Memory);
        // Index 7 holds the sub-command: it follows the four seed bytes and the three-byte header.
        Assert.Equal(0xFE, (await served.WaitAsync(Wait))[7]);
        listener.Stop();
    }

    /// <summary>
    /// The three cases are a text reply with a control character, a two-byte reply starting with
    /// 0x51 that is too short for the compact layout, and no reply at all. Latin1 keeps each
    /// character as a single byte. The 300 ms TimeSpan is what the silent case relies on to end
    /// well inside the five-second wait.
    /// </summary>
    [Theory]
    [InlineData("XShard\u0001, Name=Test\0")]
    [InlineData("\u0051\u0000")]
    [InlineData(null)]
    public async Task ControlCharacterShortReplyOrSilenceIsInvalid(string reply)
    {
        var listener = Listen();
        var served = Serve(listener, 8, reply == null ? null : Encoding.Latin1.GetBytes(reply));
        var poller = new ShardPoller(TimeSpan.FromMilliseconds(300));
        var invalid = new TaskCompletionSource<bool>();
        var results = 0;
        poller.OnInvalidResponse += () => invalid.TrySetResult(true);
        // Counts results of any kind; none may arrive for an invalid reply.
        poller.OnPollResult += r => results++;

        poller.BeginPollShard("127.0.0.1", Port(listener));

        await invalid.Task.WaitAsync(Wait);
        // Serve only finishes once the poller has closed the connection, so this also checks that
        // an invalid reply leads to a disconnect.
        await served.WaitAsync(Wait);
        Assert.Equal(0, results);
        listener.Stop();
    }

    [Fact]
    public async Task UnreachableShardRaisesConnectFailed()
    {
        var listener = Listen();
        var port = Port(listener);
        // Stopping the listener frees the port, so nothing listens there and connecting fails.
        listener.Stop();
        var poller = new ShardPoller();
        var failed = new TaskCompletionSource<string>();
        poller.OnConnectFailed += message => failed.TrySetResult(message);

        poller.BeginPollShard("127.0.0.1", port);

        // The message is the SocketException's text passed on by ConnectToServer.
        Assert.False(string.IsNullOrEmpty(await failed.Task.WaitAsync(Wait)));
    }

    [Fact]
    public async Task SamePollerPollsAgain()
    {
        var listener = Listen();
        // Clients=2 should give 1, by the same one-fewer rule as the first text test.
        var reply = Encoding.ASCII.GetBytes("XShard, Name=Test, Clients=2\0");
        var poller = new ShardPoller();
        var invalid = false;
        poller.OnInvalidResponse += () => invalid = true;
        for (var i = 0; i < 2; i++)
        {
            var served = Serve(listener, 8, reply);
            var result = new TaskCompletionSource<ShardPoller.PollResult>();
            // Declared with its delegate type so that the same instance can be removed at the end
            // of each pass, keeping one subscriber per poll.
            ShardPoller.PollResultEvent onResult = r => result.TrySetResult(r);
            poller.OnPollResult += onResult;

            poller.BeginPollShard("127.0.0.1", Port(listener));

            Assert.Equal(1, (await result.Task.WaitAsync(Wait)).Clients);
            await served.WaitAsync(Wait);
            poller.OnPollResult -= onResult;
        }
        Assert.False(invalid);
        listener.Stop();
    }

    [Fact]
    public async Task LoginSendsSeedAndThe62BytePacket()
    {
        var listener = Listen();
        // 66 bytes: four seed bytes plus the 62-byte login packet. No reply is sent.
        var served = Serve(listener, 66, null);
        var client = new Client(ClientVersion.vAdminClient);
        // Longer than 30 characters, so the account field must be cut to 30 bytes.
        var account = "account-name-longer-than-thirty-bytes";
        client.OnConnected += (server, port) =>
        {
            client.SendSeed();
            client.Send(new LoginRequest(client.Version, account, "secret", 7));
            // Closing the connection lets Serve's drain loop end, so that served can complete.
            client.Disconnect();
        };

        client.ConnectToServer("127.0.0.1", Port(listener));

        // Expected bytes: the seed, id 0x80, the first 30 account characters, "secret" padded with
        // 24 zeros to 30 bytes, then the key byte 7.
        var expected = new byte[] { 0, 0, 0, 1, 0x80 }
            .Concat(Encoding.ASCII.GetBytes(account.Substring(0, 30)))
            .Concat(Encoding.ASCII.GetBytes("secret")).Concat(new byte[24])
            .Concat(new byte[] { 7 });
        Assert.Equal(expected, await served.WaitAsync(Wait));
        listener.Stop();
    }

    /// <summary>
    /// A packet type that no client version registers.
    /// </summary>
    private class NotReceived : ServerPacket
    {
    }

    [Fact]
    public void HandlerForAPacketTheVersionDoesNotReceiveThrows()
    {
        var client = new Client(ClientVersion.vAdminClient);

        // Only UOGStatusCompact is registered for the admin version, so any other type throws.
        Assert.Throws<PacketRegistrationException>(() => client.Handlers.GetHandler<NotReceived>());
    }
}
