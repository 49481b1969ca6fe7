// Stand-in for the local Discord desktop client, which cannot be had here. It listens on the IPC
// socket that DiscordRpcClient looks for, answers the handshake and the commands the extension
// sends, keeps the presence it is given, and sends join requests and joins when told to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace DiscordStandIn
{
    public class DiscordIpcServer : IDisposable
    {
        const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;

        private readonly object sync = new object();
        private readonly object writeLock = new object();
        private readonly TextWriter log;
        private readonly Socket listener;
        private readonly HashSet<string> subscriptions = new HashSet<string>();
        private readonly List<string> answers = new List<string>();
        private JsonNode activity;
        private Socket connection;
        private string clientId;

        public string SocketPath { get; }

        /// <summary>
        /// Listens on dir/discord-ipc-0, removing a stale socket file first.
        /// </summary>
        public DiscordIpcServer(string dir, TextWriter log)
        {
            this.log = log;
            SocketPath = Path.Combine(dir, "discord-ipc-0");
            File.Delete(SocketPath);
            listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
            // The backlog of one and the single accept thread serve one client at a time, unlike
            // the Discord client, which keeps several apps connected at once. A second connection
            // waits here until the first one closes.
            listener.Listen(1);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The folder the library looks in first: the first of these variables that is set.
        /// </summary>
        public static string DefaultDirectory()
        {
            foreach (string name in new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" })
            {
                string value = Environment.GetEnvironmentVariable(name);
                if (!string.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return "/tmp";
        }

        /// <summary>The client id of the open connection's handshake, or null.</summary>
        public string ClientId { get { lock (sync) return clientId; } }

        /// <summary>A copy of the current activity, or null when there is none.</summary>
        public JsonNode Activity { get { lock (sync) return activity?.DeepClone(); } }

        /// <summary>The answers to join requests so far, as "accepted ID" or "rejected ID".</summary>
        public List<string> Answers { get { lock (sync) return new List<string>(answers); } }

        public bool SendJoinRequest(string userId, string username)
        {
            var user = new JsonObject { ["id"] = userId, ["username"] = username, ["discriminator"] = "0" };
            return Dispatch("ACTIVITY_JOIN_REQUEST", new JsonObject { ["user"] = user });
        }

        public bool SendJoin(string secret)
        {
            return Dispatch("ACTIVITY_JOIN", new JsonObject { ["secret"] = secret });
        }

        /// <summary>
        /// Sends the event only while the connected client is subscribed to it.
        /// </summary>
        private bool Dispatch(string evt, JsonObject data)
        {
            Socket socket;
            lock (sync)
            {
                socket = connection;
                if (socket == null || !subscriptions.Contains(evt))
                {
                    log.WriteLine("not subscribed to " + evt);
                    return false;
                }
            }
            Send(socket, OpFrame, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = evt, ["data"] = data });
            log.WriteLine("sent " + evt);
            return true;
        }

        private void AcceptLoop()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                lock (sync)
                {
                    connection = socket;
                }
                log.WriteLine("connected");
                try
                {
                    Serve(socket);
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                }
                // As the Discord client does, an app's activity goes with its connection.
                lock (sync)
                {
                    connection = null;
                    clientId = null;
                    activity = null;
                    subscriptions.Clear();
                }
                socket.Dispose();
                log.WriteLine("disconnected; presence cleared");
            }
        }

        private void Serve(Socket socket)
        {
            using var stream = new NetworkStream(socket);
            var header = new byte[8];
            while (true)
            {
                stream.ReadExactly(header);
                int opcode = BitConverter.ToInt32(header, 0);
                var payload = new byte[BitConverter.ToInt32(header, 4)];
                stream.ReadExactly(payload);
                string text = Encoding.UTF8.GetString(payload);
                switch (opcode)
                {
                    case OpHandshake:
                        Handshake(socket, JsonNode.Parse(text));
                        break;
                    case OpFrame:
                        Command(socket, JsonNode.Parse(text));
                        break;
                    case OpPing:
                        Send(socket, OpPong, payload);
                        break;
                    case OpClose:
                        log.WriteLine("close " + text);
                        return;
                }
            }
        }

        private void Handshake(Socket socket, JsonNode message)
        {
            lock (sync)
            {
                clientId = (string)message["client_id"];
            }
            log.WriteLine("handshake v" + message["v"] + " client_id " + clientId);
            // Any client id gets a READY with fixed local config values. The Discord client gives
            // its own CDN host, API endpoint and environment, and it closes the connection on a
            // client id it does not know.
            var config = new JsonObject { ["cdn_host"] = "localhost", ["api_endpoint"] = "//localhost/api", ["environment"] = "stand-in" };
            var user = new JsonObject { ["id"] = "1", ["username"] = "stand-in", ["discriminator"] = "0" };
            var data = new JsonObject { ["v"] = 1, ["config"] = config, ["user"] = user };
            Send(socket, OpFrame, new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = data });
        }

        private void Command(Socket socket, JsonNode message)
        {
            string cmd = (string)message["cmd"];
            JsonNode data = null;
            switch (cmd)
            {
                case "SET_ACTIVITY":
                    JsonNode sent = message["args"]?["activity"];
                    lock (sync)
                    {
                        activity = sent?.DeepClone();
                    }
                    log.WriteLine(sent == null ? "presence cleared" : "presence " + sent.ToJsonString());
                    data = sent?.DeepClone();
                    break;
                case "SUBSCRIBE":
                case "UNSUBSCRIBE":
                    string evt = (string)message["evt"];
                    lock (sync)
                    {
                        if (cmd == "SUBSCRIBE") subscriptions.Add(evt); else subscriptions.Remove(evt);
                    }
                    log.WriteLine(cmd.ToLowerInvariant() + "d " + evt);
                    data = new JsonObject { ["evt"] = evt };
                    break;
                case "SEND_ACTIVITY_JOIN_INVITE":
                case "CLOSE_ACTIVITY_JOIN_REQUEST":
                    string answer = (cmd == "SEND_ACTIVITY_JOIN_INVITE" ? "accepted " : "rejected ") + message["args"]?["user_id"];
                    lock (sync)
                    {
                        answers.Add(answer);
                    }
                    log.WriteLine(answer);
                    break;
                default:
                    // An unknown command still gets a normal reply frame with null data, whereas
                    // the Discord client answers with an ERROR event.
                    log.WriteLine("unknown command " + message.ToJsonString());
                    break;
            }
            Send(socket, OpFrame, new JsonObject { ["cmd"] = cmd, ["data"] = data, ["nonce"] = message["nonce"]?.DeepClone() });
        }

        private void Send(Socket socket, int opcode, JsonNode message)
        {
            Send(socket, opcode, Encoding.UTF8.GetBytes(message.ToJsonString()));
        }

        /// <summary>
        /// The library reads one frame per read and drops a second one that comes in the same
        /// read, so each frame goes out in one write, one at a time, with a pause after it.
        /// </summary>
        private void Send(Socket socket, int opcode, byte[] payload)
        {
            var frame = new byte[8 + payload.Length];
            BitConverter.GetBytes(opcode).CopyTo(frame, 0);
            BitConverter.GetBytes(payload.Length).CopyTo(frame, 4);
            payload.CopyTo(frame, 8);
            lock (writeLock)
            {
                socket.Send(frame);
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            listener.Dispose();
            lock (sync)
            {
                connection?.Dispose();
            }
            File.Delete(SocketPath);
        }
    }
}
