using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using DiscordStandIn;
using TuaRua.FreSharp;
using TuaRua.FreSharp.Exceptions;
using Xunit;

namespace DiscordRPCANELib.Tests
{
    /// <summary>
    /// One controller for all tests, as the extension keeps its state in statics, and the Discord
    /// stand-in on a fresh folder set as XDG_RUNTIME_DIR.
    /// </summary>
    public class ExtensionFixture : IDisposable
    {
        public readonly DiscordIpcServer Server;
        public readonly MainController Controller = new MainController();
        public readonly ConcurrentQueue<(string Name, string Value)> Events = new ConcurrentQueue<(string, string)>();
        private readonly string dir = Directory.CreateTempSubdirectory("discord-ipc").FullName;

        public ExtensionFixture()
        {
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", dir);
            Server = new DiscordIpcServer(dir, TextWriter.Null);
            Controller.Context = new FreContext((name, value) => Events.Enqueue((name, value)));
            Controller.GetFunctions();
        }

        /// <summary>
        /// Calls a function as AIR does: a handle for each argument; IntPtr.Zero stays as it is.
        /// Returns the error's message, or null when the call returned IntPtr.Zero.
        /// </summary>
        public string Call(string name, params object[] args)
        {
            IntPtr[] argv = args.Select(arg => arg is IntPtr ptr ? ptr : FreObjects.ToHandle(arg)).ToArray();
            IntPtr result = Controller.FunctionsDict[name](IntPtr.Zero, (uint)argv.Length, argv);
            return result == IntPtr.Zero ? null : ((FreException)FreObjects.ValueOf(result)).Message;
        }

        /// <summary>Runs init unless the stand-in has a client, and waits until it is ready.</summary>
        public void Start()
        {
            if (Server.ClientId == null)
            {
                Events.Clear();
                Assert.Null(Call("init"));
                Assert.True(Until(() => Events.Any(e => e.Name == "DiscordInitEvent")), "no DiscordInitEvent");
            }
        }

        /// <summary>The effects arrive about a frame a second: polls for up to 30 s.</summary>
        public static bool Until(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>Waits until the stand-in's activity fits the condition, and returns it.</summary>
        public JsonNode ActivityWhere(Func<JsonNode, bool> condition)
        {
            JsonNode activity = null;
            Assert.True(Until(() => (activity = Server.Activity) != null && condition(activity)),
                "activity never fit: " + Server.Activity?.ToJsonString());
            return activity;
        }

        public void Dispose()
        {
            Controller.OnFinalize();
            Server.Dispose();
            Directory.Delete(dir, true);
        }
    }

    [CollectionDefinition("extension", DisableParallelization = true)]
    public class ExtensionCollection : ICollectionFixture<ExtensionFixture>
    {
    }
}
