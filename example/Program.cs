// The library's example: polls a shard, or logs in to it.
// dotnet run --project example -- <host> <port> [compact]
// dotnet run --project example -- <host> <port> login <account> <password>
using System;
using System.Threading;
using UoClientSDK;
using UoClientSDK.Network;
using UoClientSDK.Network.ClientPackets;

class Program
{
    /// <summary>
    /// Set by each handler that ends a run (failed connect, login sent, invalid reply, printed
    /// result); Main blocks on it because connecting and polling finish on other threads.
    /// </summary>
    static readonly ManualResetEventSlim done = new ManualResetEventSlim();

    static void Main(string[] args)
    {
        // The host and port are required; a missing argument throws IndexOutOfRangeException, and
        // a non-numeric port throws FormatException.
        var host = args[0];
        var port = int.Parse(args[1]);
        // In login mode args[3] and args[4] are also required, but they are only read once the
        // connection is up.
        var login = args.Length > 2 && args[2] == "login";
        var poller = new ShardPoller();
        // In poll mode the poller itself is the client, so the OnConnectFailed handler attached
        // below also serves the poll.
        var client = login ? new Client(ClientVersion.vAdminClient) : poller;
        client.OnConnectFailed += message =>
        {
            Console.WriteLine("Connecting failed: " + message);
            // A failed poll still prints every field, using the offline result.
            if (!login)
                Print(ShardPoller.PollResult.OfflineResult());
            done.Set();
        };
        if (login)
        {
            client.OnConnected += (server, p) =>
            {
                // Seed first, then the packet; this works here because Client stores the socket
                // before raising OnConnected.
                client.SendSeed();
                client.Send(new LoginRequest(client.Version, args[3], args[4], 0));
                Console.WriteLine("Sent the seed and a login request for " + args[3] + " to " + server + ":" + p);
                // No reply is awaited; closing the socket ends Client's read loop.
                client.Disconnect();
                done.Set();
            };
            client.ConnectToServer(host, port);
        }
        else
        {
            poller.OnShardName += name => Console.WriteLine("Name: " + name);
            poller.OnPollResult += Print;
            poller.OnInvalidResponse += () =>
            {
                Console.WriteLine("The response was invalid.");
                done.Set();
            };
            poller.BeginPollShard(host, port, args.Length > 2 && args[2] == "compact");
        }
        done.Wait();
    }

    static void Print(ShardPoller.PollResult result)
    {
        // Only public fields are listed, so properties of PollResult would not be printed.
        foreach (var field in typeof(ShardPoller.PollResult).GetFields())
            Console.WriteLine(field.Name + ": " + field.GetValue(result));
        // The first result printed ends the program, since it sets done.
        done.Set();
    }
}
