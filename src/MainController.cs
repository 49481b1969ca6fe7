/*
 * Exposes Discord presence controls to an AIR native extension through FreSharp. GetFunctions maps
 * the names AIR calls to handler methods; init starts the shared client through DiscordManager,
 * and the setters hand their string arguments to DiscordMemory, whose changes resend the presence.
 * Join requests and joins come back to AIR as events carrying the message as JSON, and
 * acceptJoinRequest or rejectJoinRequest answer a stored request by its key. Handlers return
 * IntPtr.Zero, and those with a try block turn a thrown exception into a FreException object
 * returned to AIR.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TuaRua.FreSharp;
using DiscordRPC;
using DiscordRPCANELib.Memory;
using System;
using DiscordRPC.Events;
using Newtonsoft.Json;
using TuaRua.FreSharp.Exceptions;

namespace DiscordRPCANELib
{
    public class MainController : FreSharpMainController
    {
        IntPtr _airWindow;

        /// <summary>
        /// Fills FunctionsDict, which routes calls by name, and returns its keys as the callable
        /// names; the setters rely on the client that init creates.
        /// </summary>
        public string[] GetFunctions()
        {
            FunctionsDict =
                new Dictionary<string, Func<IntPtr, uint, IntPtr[], IntPtr>>
                {
                    {"init", InitController},
                    {"setParty", setParty},
                    {"clearParty", clearParty},
                    {"setDetails", setDetails},
                    {"setState", setState},
                    {"setSecrets", setSecrets },
                    {"clearSecrets", clearSecrets },
                    {"acceptJoinRequest", acceptJoinRequest },
                    {"rejectJoinRequest", rejectJoinRequest },
                    {"setLargeImage", setLargeImage },
                    {"clearLargeImage", clearLargeImage },
                    {"setSmallImage", setSmallImage },
                    {"clearSmallImage", clearSmallImage },
                };

            return FunctionsDict.Select(kvp => kvp.Key).ToArray();
        }

        /// <summary>
        /// Takes party id, current size and maximum size as strings; a null pointer in any of the
        /// three slots returns without change.
        /// </summary>
        public IntPtr setParty(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            if (argv[0] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            if (argv[1] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            if (argv[2] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            try
            {
                string id = argv[0].AsString();
                string size = argv[1].AsString();
                string max = argv[2].AsString();
                // When all three read as null the party is cleared instead; otherwise
                // DiscordMemory parses size and max, and non-numeric text throws and comes back as
                // a FreException.
                if(id == null && size == null && max == null)
                {
                    DiscordMemory.clearParty();
                    return IntPtr.Zero;
                }
                DiscordMemory.setParty(id, size, max); 

                return IntPtr.Zero;
            }
            catch (Exception e)
            {

                return new FreException(e).RawValue;
            }
        }

        public IntPtr clearParty(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            DiscordMemory.clearParty();
            return IntPtr.Zero;
        }

        /// <summary>
        /// A null pointer in the first slot returns without change; a secret that reads as null is
        /// left unset on the new Secrets object.
        /// </summary>
        public IntPtr setSecrets(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            if (argv[0] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            try
            {
                string joinSecret = argv[0].AsString();
                string spectateSecret = argv[1].AsString();
                DiscordMemory.setSecrets(joinSecret, spectateSecret);

                return IntPtr.Zero;
            }
            catch (Exception e)
            {

                return new FreException(e).RawValue;
            }
        }

        public IntPtr clearSecrets(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            DiscordMemory.clearSecrets();
            return IntPtr.Zero;
        }

        /// <summary>
        /// DiscordMemory's setter resends the whole presence at once.
        /// </summary>
        public IntPtr setDetails(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            if (argv[0] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            try
            {
                DiscordMemory.details = argv[0].AsString();

                return IntPtr.Zero;
            }
            catch (Exception e)
            {

                return new FreException(e).RawValue;
            }
        }

        public IntPtr setState(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            if (argv[0] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            try
            {
                DiscordMemory.state = argv[0].AsString();

                return IntPtr.Zero;
            }
            catch (Exception e)
            {

                return new FreException(e).RawValue;
            }
        }

        /// <summary>
        /// Key and text go to DiscordMemory, which creates the shared Assets object on first use
        /// and overwrites both large-image fields.
        /// </summary>
        public IntPtr setLargeImage(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            try
            {
                string key = argv[0].AsString();
                string text = argv[1].AsString();
                DiscordMemory.setLargeImage(key, text);

                return IntPtr.Zero;
            }
            catch(Exception e)
            {
                return new FreException(e).RawValue;
            }
        }

        /// <summary>
        /// Only the large-image fields are cleared; the small image stays.
        /// </summary>
        public IntPtr clearLargeImage(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            try
            {
                DiscordMemory.clearLargeImage();

                return IntPtr.Zero;
            }
            catch(Exception e)
            {
                return new FreException(e).RawValue;
            }
        }

        public IntPtr setSmallImage(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            try
            {
                string key = argv[0].AsString();
                string text = argv[1].AsString();
                DiscordMemory.setSmallImage(key, text);

                return IntPtr.Zero;
            }
            catch (Exception e)
            {
                return new FreException(e).RawValue;
            }
        }

        public IntPtr clearSmallImage(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            try
            {
                DiscordMemory.clearSmallImage();

                return IntPtr.Zero;
            }
            catch (Exception e)
            {
                return new FreException(e).RawValue;
            }
        }

        /// <summary>
        /// The id is the joinRequests key; an unknown or already answered id returns without doing
        /// anything, since each answered request is removed.
        /// </summary>
        public IntPtr acceptJoinRequest(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            if (argv[0] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            try
            {
                var id = argv[0].AsString();

                var req = DiscordManager.getJoinRequestByID(id);

                if (req == null)
                {
                    return IntPtr.Zero;
                }

                // The response goes out before removal, so a throwing Respond leaves the request
                // stored.
                DiscordManager.discord.client.Respond(req, true);
                DiscordManager.removeJoinRequestByID(id);

                return IntPtr.Zero;
            }
            catch (Exception e)
            {
                return new FreException(e).RawValue;
            }
        }

        /// <summary>
        /// Same steps as acceptJoinRequest, answering with false.
        /// </summary>
        public IntPtr rejectJoinRequest(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            if (argv[0] == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }
            try
            {
                var id = argv[0].AsString();

                var req = DiscordManager.getJoinRequestByID(id);

                if (req == null)
                {
                    return IntPtr.Zero;
                }

                DiscordManager.discord.client.Respond(req, false);
                DiscordManager.removeJoinRequestByID(id);

                return IntPtr.Zero;
            }
            catch (Exception e)
            {
                return new FreException(e).RawValue;
            }
        }

        /// <summary>
        /// Records the main window handle, routes FreSharp logging through this context, and starts
        /// the client with this controller's callbacks; repeated calls keep the first client.
        /// </summary>
        public IntPtr InitController(IntPtr ctx, uint argc, IntPtr[] argv)
        {
            _airWindow = Process.GetCurrentProcess().MainWindowHandle;
            FreSharpLogger.GetInstance().Context = Context;
            DiscordManager.Start(Client_OnJoinRequested, Client_OnJoin, onInitDiscord);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs on the client's ready message, which arrives from the timer thread through Invoke.
        /// </summary>
        private void onInitDiscord(object sender, EventArgs e)
        {
            DispatchEvent("DiscordInitEvent", null);
        }


        /// <summary>
        /// Sends the request to AIR as JSON; the same serialization, hashed with MD5, is the key
        /// under which Discord stored it.
        /// </summary>
        public void Client_OnJoinRequested(object sender, DiscordRPC.Message.JoinRequestMessage args)
        {
            Trace("OnJoinRequested");
            DispatchEvent("DiscordOnJoinRequestedEvent", JsonConvert.SerializeObject(args));
        }

        private void Client_OnJoin(object sender, DiscordRPC.Message.JoinMessage args)
        {
            Trace("OnJoin");
            DispatchEvent("DiscordOnJoinEvent", JsonConvert.SerializeObject(args));
        }

        /// <summary>
        /// Disposes the client when the context is finalized, which also clears the shown presence.
        /// </summary>
        public override void OnFinalize()
        {
            DiscordManager.Stop();
        }

        public override string TAG => "MainController";
    }
}
