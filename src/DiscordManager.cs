/*
 * Holds a single static Discord instance: Start creates it once and ignores later calls until Stop
 * disposes and nulls it. The lookup, removal and update helpers all go through that instance, so
 * they need Start to have run.
 */
using DiscordRPC;
using DiscordRPC.Message;
using System;
using System.Collections.Generic;
using DiscordRPC.Events;
using Newtonsoft.Json;
using DiscordRPCANELib.Crypto;

namespace DiscordRPCANELib
{
    class DiscordManager
    {
        public static Discord discord;

        public static void Start(OnJoinRequestedEvent onJoinRequested, OnJoinEvent onJoin, EventHandler onInitDiscord)
        {
            // A second Start keeps the existing instance and its callbacks.
            if (discord != null)
                return;
            discord = new Discord(onJoinRequested, onJoin, onInitDiscord);
        }

        public static void Stop()
        {
            if (discord != null)
            {
                discord.Dispose();
                discord = null;
            }
        }

        public static JoinRequestMessage getJoinRequestByID(string id)
        {
            JoinRequestMessage returnedMessage = null;
            // A missing id leaves returnedMessage null, which is what callers test for.
            discord.joinRequests.TryGetValue(id, out returnedMessage);
            return returnedMessage;
        }

        public static void removeJoinRequestByID(string id)
        {
            discord.joinRequests.TryRemove(id, out _);
        }

        public static void update()
        {
            discord.update();
        }
    }
}
