/*
 * Owns one Discord RPC client. The constructor subscribes it, sets a first presence with a UTC
 * start time, connects, and starts a one-second timer whose Invoke call delivers the client's
 * queued events. Join requests that arrive this way are stored in joinRequests under an MD5 key
 * and passed to the caller's callback, as are joins and the ready signal. update copies party,
 * secrets, details, state and assets from DiscordMemory into presence and sends it.
 */
using DiscordRPC;
using DiscordRPC.Events;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using DiscordRPC.Logging;
using DiscordRPC.Message;
using DiscordRPCANELib.Crypto;
using DiscordRPCANELib.Memory;

namespace DiscordRPCANELib
{
    public class Discord : IDisposable
    {
        private OnJoinRequestedEvent onJoinRequested;
        private OnJoinEvent onJoin;
        private event EventHandler onInitDiscord;
        /// <summary>
        /// Ticks every 1000 ms on a thread-pool thread, so the callbacks fed by each tick run on
        /// that thread.
        /// </summary>
        private System.Timers.Timer invokeTimer;

        /// <summary>
        /// Keyed by the hex MD5 of the request's JSON, so an identical message maps to the same key
        /// and only its first copy is kept.
        /// </summary>
        public ConcurrentDictionary<string, JoinRequestMessage> joinRequests = new ConcurrentDictionary<string, JoinRequestMessage>();
        public DiscordRpcClient client;
        public string partyID = Secrets.CreateFriendlySecret(new Random());
        public RichPresence presence = new RichPresence();

        public Discord(OnJoinRequestedEvent onJoinRequested, OnJoinEvent onJoin, EventHandler onInitDiscord = null)
        {
            this.onJoinRequested = onJoinRequested;
            this.onJoin = onJoin;
            this.onInitDiscord = onInitDiscord;

            // The final false turns off automatic event dispatch, which is why invokeTimer must
            // call Invoke before OnJoinRequested, OnJoin or OnReady can fire.
            client = new DiscordRpcClient("YOUR_DISCORD_APP_ID", -1, null, false);
            client.RegisterUriScheme();
            client.Logger = new ConsoleLogger { Level = LogLevel.Info, Coloured = true };

            // Discord only sends the join events that are subscribed here.
            client.Subscribe(EventType.JoinRequest);
            client.Subscribe(EventType.Join);

            client.OnJoinRequested += Client_OnJoinRequested;
            client.OnJoin += Client_OnJoin;
            client.OnReady += Client_OnReady;

            presence.Timestamps = new Timestamps
            {
                Start = DateTime.UtcNow,
            };

            // The presence, with its start time, is handed to the client before Initialize
            // connects.
            client.SetPresence(presence);
            client.Initialize();

            initInvokeTimer();
        }

        private void Client_OnReady(object sender, ReadyMessage args)
        {
            if(this.onInitDiscord != null)
            {
                onInitDiscord.Invoke(null, new EventArgs());
            }
        }

        private void initInvokeTimer()
        {
            invokeTimer = new System.Timers.Timer()
            {
                Interval = 1000
            };

            invokeTimer.Elapsed += invokeTimer_Elapsed;
            invokeTimer.Start();
        }

        private void invokeTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (client != null)
            {
                client.Invoke();
            }
        }

        private void Client_OnJoin(object sender, DiscordRPC.Message.JoinMessage args)
        {
            onJoin(null, args);
        }

        private void Client_OnJoinRequested(object sender, JoinRequestMessage args)
        {
            // The key is the 32-character hex MD5 of the serialized message; the callback runs
            // even when that key was already stored.
            string id = Hash.MD5(JsonConvert.SerializeObject(args));
            if (!joinRequests.ContainsKey(id))
            {
                joinRequests.TryAdd(id, args);
            }
            onJoinRequested(null, args);
        }

        public void update()
        {
            presence.Party = DiscordMemory.party;
            presence.Secrets = DiscordMemory.secrets;

            // With no current presence on the client, presence is replaced by a fresh object that
            // keeps only the start timestamp, party and secrets; details, state and assets are set
            // next in either case.
            if(client.CurrentPresence == null)
            {
                presence = new RichPresence { Timestamps = presence.Timestamps, Party = presence.Party, Secrets = presence.Secrets };
            }

            presence.Details = DiscordMemory.details;
            presence.State = DiscordMemory.state;

            presence.Assets = DiscordMemory.assets;

            client.SetPresence(presence);
        }

        /// <summary>
        /// The timer goes first so no tick calls Invoke on a client that is being torn down.
        /// </summary>
        public void Dispose()
        {
            invokeTimer.Dispose();
            client.ClearPresence();
            client.Dispose();
        }
    }
}
