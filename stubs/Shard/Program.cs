// Stand-in for a shard server, a host that can't be had here: it answers the status requests with
// its own figures and prints the login packets that it reads. It is no game server.
using System;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

class Program
{
    static string name;
    static int items, chars, open;
    static readonly DateTime started = DateTime.Now;

    static void Main(string[] args)
    {
        var port = int.Parse(args[0]);
        name = args[1];
        items = int.Parse(args[2]);
        chars = int.Parse(args[3]);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Shard " + name + " listens on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            Interlocked.Increment(ref open);
            Task.Run(() => Serve(client));
        }
    }

    static void Serve(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var request = new byte[66];
            stream.ReadExactly(request, 0, 5);
            if (request[4] == 0xF1)
            {
                stream.ReadExactly(request, 5, 3);
                var age = DateTime.Now - started;
                var memory = Process.GetCurrentProcess().WorkingSet64;
                byte[] reply;
                if (request[7] == 0xFE)
                {
                    reply = new byte[27];
                    reply[0] = 0x51;
                    reply[2] = 27;
                    BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(3), open);
                    BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(7), items);
                    BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(11), chars);
                    BinaryPrimitives.WriteInt32BigEndian(reply.AsSpan(15), (int)age.TotalSeconds);
                    BinaryPrimitives.WriteInt64BigEndian(reply.AsSpan(19), memory);
                }
                else
                    reply = Encoding.ASCII.GetBytes("Shard, Name=" + name + ", Age=" + (int)age.TotalHours + ", Clients=" + open
                        + ", Items=" + items + ", Chars=" + chars + ", Mem=" + memory / 1024 + "K, Ver=2\0");
                stream.Write(reply, 0, reply.Length);
                Console.WriteLine("Status request " + request[7].ToString("X2") + ": answered " + reply.Length + " bytes");
            }
            else if (request[4] == 0x80)
            {
                stream.ReadExactly(request, 5, 61);
                Console.WriteLine("Login: account " + Encoding.ASCII.GetString(request, 5, 30).TrimEnd('\0')
                    + ", password " + Encoding.ASCII.GetString(request, 35, 30).TrimEnd('\0') + ", key " + request[65]);
            }
            else
                Console.WriteLine("Unknown packet " + request[4].ToString("X2"));
        }
        catch (Exception e)
        {
            Console.WriteLine("Request failed: " + e.Message);
        }
        client.Close();
        Interlocked.Decrement(ref open);
    }
}
