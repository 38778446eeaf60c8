/*
 * Polls a game shard for its status by connecting as an admin client, sending a seed and then a
 * compact or text status request, and disconnecting once the wait ends. A reply arrives either as
 * a UOGStatusCompact packet or as an unknown packet whose bytes are read as comma-separated
 * key=value text. Both paths set ResponseReceived, raise OnPollResult and cancel the shared
 * ctsTimeout so the wait in the connect handler ends early. If the wait runs its full Timeout with
 * no reply, OnInvalidResponse is raised instead. BeginPollShard starts each poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using UoClientSDK.Network.ServerPackets;
using UoClientSDK.Network.ClientPackets;

namespace UoClientSDK
{
    public class ShardPoller : Client
    {
        /// <summary>
        /// Snapshot of one poll. OfflineResult sets only the time and leaves isOnline false, while
        /// the full constructor marks the shard online and stamps the current local time.
        /// </summary>
        public struct PollResult
        {
            public DateTime PollTime;

            public bool isOnline;

            public int Clients;

            public TimeSpan Uptime;

            public int Items;

            public int Chars;

            public long Memory;

            public int Ver;

            public static PollResult OfflineResult()
            {
                return new PollResult { PollTime = DateTime.Now, isOnline = false };
            }
            public PollResult(int clients, TimeSpan uptime, int items, int chars, long memory, int ver)
            {
                this.PollTime = DateTime.Now;
                this.isOnline = true;
                this.Clients = clients;
                this.Uptime = uptime;
                this.Items = items;
                this.Chars = chars;
                this.Memory = memory;
                this.Ver = ver;
            }

        }
        public delegate void PollResultEvent(PollResult result);

        private bool UseCompactInfo = false;
        private EventHandler onInvalidResponse;
        /// <summary>
        /// Each accessor reads the field, builds the combined or reduced delegate, and retries if
        /// another thread swapped the field in between, so concurrent subscriptions are not lost
        /// without taking a lock.
        /// </summary>
        public event EventHandler OnInvalidResponse
        {
            add
            {
                EventHandler handler, desired;
                do
                {
                    handler = this.onInvalidResponse;
                    desired = (EventHandler)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref this.onInvalidResponse, desired, handler) != handler);
            }

            remove
            {
                EventHandler handler, desired;
                do
                {
                    handler = this.onInvalidResponse;
                    desired = (EventHandler)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref this.onInvalidResponse, desired, handler) != handler);
            }
        }
        private OptionalStringEvent onShardName;
        /// <summary>
        /// Raised with the shard's name value from a text reply; compact replies never raise it.
        /// </summary>
        public event OptionalStringEvent OnShardName
        {
            add
            {
                OptionalStringEvent handler, desired;
                do
                {
                    handler = this.onShardName;
                    desired = (OptionalStringEvent)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref this.onShardName, desired, handler) != handler);
            }

            remove
            {
                OptionalStringEvent handler, desired;
                do
                {
                    handler = this.onShardName;
                    desired = (OptionalStringEvent)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref this.onShardName, desired, handler) != handler);
            }
        }

        private PollResultEvent onPollResult;
        public event PollResultEvent OnPollResult
        {
            add
            {
                PollResultEvent handler, desired;
                do
                {
                    handler = this.onPollResult;
                    desired = (PollResultEvent)Delegate.Combine(handler, value);
                } while (Interlocked.CompareExchange(ref this.onPollResult, desired, handler) != handler);
            }

            remove
            {
                PollResultEvent handler, desired;
                do
                {
                    handler = this.onPollResult;
                    desired = (PollResultEvent)Delegate.Remove(handler, value);
                } while (Interlocked.CompareExchange(ref this.onPollResult, desired, handler) != handler);
            }
        }

        /// <summary>
        /// Replaced on every connect, so cancelling only ever ends the wait of the current poll.
        /// </summary>
        private CancellationTokenSource ctsTimeout = new CancellationTokenSource();

        private bool ResponseReceived;

        public ShardPoller() : this( TimeSpan.FromSeconds(5) ) { }
        /// <summary>
        /// Handlers are wired once here, so they fire for every later poll made by this instance.
        /// </summary>
        public ShardPoller(TimeSpan timeout) : base( Network.ClientVersion.vAdminClient )
        {
            this.Timeout = timeout;

            this.OnConnected += this.ShardPoller_OnConnected;

            this.OnUnknownPacket += this.ShardPoller_OnUnknownPacket;

            this.Handlers.GetHandler<UOGStatusCompact>().OnPacket += this.ShardPoller_OnPacket;
        }

        /// <summary>
        /// State is reset before the request is sent; resetting afterwards could overwrite the flag
        /// and token of a very fast reply and report a false timeout.
        /// </summary>
        private async void ShardPoller_OnConnected(string server, int port)
        {
            this.ctsTimeout = new CancellationTokenSource();
            this.ResponseReceived = false;
            this.SendSeed();

            if ( this.UseCompactInfo )
                this.Send( new AdminRequestUOGStatusCompact( this.Version ) );
            else
                this.Send(new AdminRequestUOGStatus(this.Version));
            try
            {
                // Ends either after Timeout (5 seconds gives 5000 ms) or as soon as a reply
                // cancels the token; the cancellation exception is swallowed so control always
                // reaches the check below.
                await TaskEx.Delay((int)this.Timeout.TotalMilliseconds, this.ctsTimeout.Token);
            }
            catch ( TaskCanceledException )
            {
            }
            // The connection is closed whether or not a reply came.
            if (!this.ResponseReceived)
                if (this.onInvalidResponse != null)
                    this.onInvalidResponse();
            this.Disconnect();
        }

        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// RequestCompact picks the compact request; Server and Port are recorded before
        /// connecting.
        /// </summary>
        public void BeginPollShard( string hostname, int port, bool RequestCompact = false )
        {
            this.Server = hostname;
            this.Port = port;

            this.UseCompactInfo = RequestCompact;
            this.ConnectToServer(hostname, port);
        }
        public string Server { get; private set; }
        public int Port { get; private set; }




        private void CancelTimeOut()
        {
            this.ctsTimeout.Cancel();
        }
        /// <summary>
        /// Compact replies carry no version field, so Ver is fixed at 2 and the packet's Age
        /// becomes the uptime.
        /// </summary>
        private void ShardPoller_OnPacket(UOGStatusCompact packet)
        {
            this.ResponseReceived = true;
            if (this.onPollResult != null)
                this.onPollResult(new PollResult(packet.Clients, packet.Age, packet.Items, packet.Mobiles, packet.Memory, 2));
            this.CancelTimeOut();
        }

        /// <summary>
        /// Any packet with no dedicated handler is taken as a text status reply. The flag is set
        /// even if the text later proves invalid, so the timeout path does not raise
        /// OnInvalidResponse a second time.
        /// </summary>
        private void ShardPoller_OnUnknownPacket(string text, byte[] buffer)
        {
            this.ResponseReceived = true;
            ProcessResponseAsString(buffer);
            this.CancelTimeOut();
        }

        /// <summary>
        /// Casts each byte to one char and stops at the first zero byte or the buffer's end. Any
        /// control character, such as a newline, raises OnInvalidResponse and returns without a
        /// result; an empty buffer yields an empty string and a result with default fields.
        /// </summary>
        private void ProcessResponseAsString(byte[] buffer)
        {
            int i = 0;
            StringBuilder builder = new StringBuilder(buffer.Length);
            char chr;

            while ( i < buffer.Length && buffer[i] != 0x00)
            {
                chr = (char)buffer[i++];
                if ( char.IsControl(chr) )
                {
                    if ( this.onInvalidResponse != null )
                        this.onInvalidResponse();
                    return;
                }
                builder.Append(chr);
            }
            var result = this.ParseResponse(builder.ToString());
            if(this.onPollResult != null)
                this.onPollResult(result);
        }

        /// <summary>
        /// Fields start at their defaults and isOnline becomes true only when a clients entry
        /// appears. Entries without exactly one '=' are skipped, and keys are trimmed and compared
        /// case-insensitively.
        /// </summary>
        private PollResult ParseResponse(string response)
        {
            var settings = response.Split( new char[] { ',' } );
            if ( settings.Length <= 0 )
            {
                if ( this.onInvalidResponse != null)
                    this.onInvalidResponse();

                return new PollResult(0, TimeSpan.Zero, 0, 0, 0, 0);
            }

            PollResult result = new PollResult();
            result.PollTime = DateTime.Now;

            string memstring = null;
            foreach( var setting in settings )
            {
                var parts = setting.Split( new char[] { '=' } );
                if ( parts.Length == 2 )
                {
                    switch( parts[0].Trim().ToLowerInvariant() )
                    {
                        case "name":
                            if ( this.onShardName != null )
                                this.onShardName( parts[1] );
                            break;
                        // Age is read as whole hours, so "age=12" gives 12 hours; a non-number
                        // gives zero.
                        case "age":
                            int hours;
                            if(int.TryParse( parts[1], out hours))
                                result.Uptime = TimeSpan.FromHours( hours );
                            else
                                result.Uptime = TimeSpan.Zero;
                            break;
                        // A parsed count is stored one lower, so "clients=5" gives 4; a non-number
                        // leaves 0 but still marks the shard online.
                        case "clients":
                            if ( int.TryParse( parts[1], out result.Clients ) )
                                result.Clients = result.Clients - 1;
                            result.isOnline = true;
                            break;
                        case "items":
                            // A failed parse sets the field to 0.
                            int.TryParse( parts[1], out result.Items );
                            break;
                        case "chars":
                            int.TryParse( parts[1], out result.Chars);
                            break;
                        // Trailing non-alphanumeric characters are dropped, so "512K)" becomes
                        // "512K". If several memory entries appear, the last one wins.
                        case "memory":
                        case "mem":
                            memstring = parts[1].Trim();
                            while ( memstring.Length > 0 && ! char.IsLetterOrDigit( memstring[ memstring.Length - 1 ] ) )
                                memstring = memstring.Remove(memstring.Length - 1);
                            break;
                        case "ver":
                            int.TryParse(parts[1].Trim(), out result.Ver);
                            break;
                    }
                }
            }

            // Conversion waits until every entry is read; the whitespace check keeps the empty
            // string from reaching ParseMemoryString, which needs at least one character.
            if ( !string.IsNullOrWhiteSpace( memstring ) )
                result.Memory = this.ParseMemoryString( memstring );
            else
                result.Memory = 0;

            return result;
        }
        /// <summary>
        /// A trailing letter is removed and, when it is an upper-case B, K, M or G, scales the
        /// number: "512K" gives 512 * 1024 = 524288. Any other letter, lower case included, is
        /// removed with a factor of 1. Text that still is not a number gives 0.
        /// </summary>
        private long ParseMemoryString( string memstring )
        {
            int size = 1;
            char suffix = memstring[ memstring.Length - 1 ];
            if ( char.IsLetter( suffix ) )
            {
                switch( suffix )
                {
                    case 'B': size = 1; break;
                    case 'K': size = 1024; break;
                    case 'M': size = 1024 * 1024; break;
                    case 'G': size = 1024 * 1024 * 1024; break;
                    case 'L': break; //Exceedingly ambiguous
                }
                memstring = memstring.Remove(memstring.Length - 1);
            }

            long value;
            if ( long.TryParse( memstring, out value ) )
                return value * size;
            else
                return 0;
        }
    }
}
