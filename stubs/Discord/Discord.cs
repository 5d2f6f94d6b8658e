// Stand-in for the Discord desktop client's local RPC endpoint (the discord-ipc socket), not Discord:
// it answers the handshake and keeps the activity an app sets, so a test can read the presence back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIn;

/// <summary>
/// A local Discord client for DiscordRichPresence to talk to. <see cref="Start"/> listens on the
/// Unix socket <c>&lt;folder&gt;/discord-ipc-0</c> and points <c>XDG_RUNTIME_DIR</c> at the folder,
/// the first place the library looks. Everything here happens on background threads, at the
/// library's pace: poll <see cref="Activity"/> between frames.
/// </summary>
public static class Discord
{
    // Frame opcodes of the IPC protocol: every frame is opcode and payload length (both uint32,
    // little-endian) followed by that many bytes of UTF-8 JSON.
    const int OpHandshake = 0, OpFrame = 1, OpClose = 2, OpPing = 3, OpPong = 4;
    const string EnvVar = "XDG_RUNTIME_DIR";
    // Generous for an activity, small enough that a broken header can't make us allocate much.
    const int MaxPayload = 64 * 1024;

    static readonly object Gate = new object();
    static Socket _listener;
    static string _path;
    static string _savedEnv;
    static readonly List<Conn> _conns = new List<Conn>();
    static DiscordActivity _activity;

    /// <summary>
    /// The activity shown now, or null when none was set or it was taken away: by a SET_ACTIVITY
    /// without one, or by its app disconnecting (Discord drops a presence with its connection).
    /// </summary>
    public static DiscordActivity Activity { get { lock (Gate) return _activity; } }

    /// <summary>
    /// Starts listening on <c>&lt;folder&gt;/discord-ipc-0</c> (the folder is created) and sets
    /// <c>XDG_RUNTIME_DIR</c> to it for this process until <see cref="Stop"/>. A socket path is
    /// limited to about 100 bytes, so use a short folder. Starting again restarts.
    /// </summary>
    public static void Start(string folder)
    {
        Stop();
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "discord-ipc-0");
        // A socket file left by a crashed run would make Bind fail.
        if (File.Exists(path)) File.Delete(path);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(8);
        lock (Gate)
        {
            _listener = listener;
            _path = path;
            _savedEnv = Environment.GetEnvironmentVariable(EnvVar);
            // The library reads this on every connection attempt, so a client already retrying
            // finds the socket on its next try.
            Environment.SetEnvironmentVariable(EnvVar, folder);
        }
        new Thread(() => AcceptLoop(listener)) { IsBackground = true, Name = "StandIn.Discord accept" }.Start();
    }

    /// <summary>
    /// Stops listening, drops every connection (as quitting Discord would, so the activity is
    /// cleared), removes the socket file and restores <c>XDG_RUNTIME_DIR</c>.
    /// </summary>
    public static void Stop()
    {
        Socket listener;
        Conn[] conns;
        lock (Gate)
        {
            listener = _listener;
            if (listener == null) return;
            _listener = null;
            conns = _conns.ToArray();
            Environment.SetEnvironmentVariable(EnvVar, _savedEnv);
            try { File.Delete(_path); } catch (IOException) { }
        }
        // Closing the sockets ends the blocked Accept and Receive calls on their threads.
        listener.Close();
        foreach (var c in conns) Drop(c);
    }

    /// <summary>Stops the server and forgets the activity, for a fresh test.</summary>
    public static void Reset()
    {
        Stop();
        lock (Gate) _activity = null;
    }

    /// <summary>One connected app.</summary>
    sealed class Conn
    {
        public Socket Socket;
        public bool Ready;
        /// <summary>Whether the activity shown now came from this connection.</summary>
        public bool Owns;
    }

    static void AcceptLoop(Socket listener)
    {
        while (true)
        {
            Socket s;
            try { s = listener.Accept(); }
            catch (Exception) { return; } // closed by Stop
            var c = new Conn { Socket = s };
            lock (Gate)
            {
                if (_listener != listener) { s.Close(); return; }
                _conns.Add(c);
            }
            new Thread(() => Serve(c)) { IsBackground = true, Name = "StandIn.Discord connection" }.Start();
        }
    }

    static void Serve(Conn c)
    {
        try
        {
            while (true)
            {
                var header = Read(c.Socket, 8);
                if (header == null) break;
                int op = BitConverter.ToInt32(header, 0);
                int len = BitConverter.ToInt32(header, 4);
                if (len < 0 || len > MaxPayload) break;
                var body = len == 0 ? new byte[0] : Read(c.Socket, len);
                if (body == null) break;
                string json = Encoding.UTF8.GetString(body);
                if (op == OpHandshake) Handshake(c, json);
                else if (op == OpFrame) Command(c, json);
                else if (op == OpPing) Send(c, OpPong, json);
                else if (op == OpClose) break; // the app says goodbye
                else break;                    // unknown opcode: Discord hangs up too
            }
        }
        catch (Exception) { } // a broken payload or a closed socket ends the connection
        Drop(c);
    }

    static void Handshake(Conn c, string json)
    {
        var hello = Json.Members(json);
        // Version 1 is the only IPC version; anything else is refused as Discord does, with a Close frame.
        if (Json.Num(Json.Get(hello, "v")) != 1 || string.IsNullOrEmpty(Json.Str(Json.Get(hello, "client_id"))))
        {
            Send(c, OpClose, Obj(("code", "4000"), ("message", Json.Quote("Invalid version or client id"))));
            throw new IOException("bad handshake");
        }
        var user = Obj(("id", Json.Quote("100000000000000001")), ("username", Json.Quote("standin")),
            ("discriminator", Json.Quote("0")), ("global_name", Json.Quote("Stand-in user")), ("avatar", "null"));
        var config = Obj(("cdn_host", Json.Quote("cdn.discordapp.com")), ("api_endpoint", Json.Quote("//discord.com/api")),
            ("environment", Json.Quote("production")));
        Send(c, OpFrame, Obj(("cmd", Json.Quote("DISPATCH")), ("evt", Json.Quote("READY")), ("nonce", "null"),
            ("data", Obj(("v", "1"), ("config", config), ("user", user)))));
        lock (Gate) c.Ready = true;
    }

    static void Command(Conn c, string json)
    {
        var msg = Json.Members(json);
        var cmd = Json.Str(Json.Get(msg, "cmd"));
        // The app matches each answer to its command by the nonce it sent.
        var nonce = Json.Get(msg, "nonce") ?? "null";
        string evt = "null", data;
        if (!c.Ready)
        {
            evt = Json.Quote("ERROR");
            data = Obj(("code", "4006"), ("message", Json.Quote("Not authenticated: no handshake yet")));
        }
        else if (cmd == "SET_ACTIVITY")
        {
            var activity = Json.Get(Json.Members(Json.Get(msg, "args")), "activity");
            if (activity == "null") activity = null;
            lock (Gate)
            {
                foreach (var other in _conns) other.Owns = false;
                if (activity != null)
                {
                    _activity = new DiscordActivity(activity);
                    c.Owns = true;
                }
                else _activity = null;
            }
            // Discord answers with the activity as it will show it.
            data = activity ?? "null";
        }
        else
        {
            // Subscriptions, join replies and the rest are not part of this stand-in.
            evt = Json.Quote("ERROR");
            data = Obj(("code", "4000"), ("message", Json.Quote("Unsupported by the stand-in: " + cmd)));
        }
        Send(c, OpFrame, Obj(("cmd", cmd == null ? "null" : Json.Quote(cmd)), ("nonce", nonce), ("evt", evt), ("data", data)));
    }

    // A JSON object from (name, raw JSON value) pairs.
    static string Obj(params (string name, string raw)[] members) =>
        Json.Object(members.Select(m => new KeyValuePair<string, string>(m.name, m.raw)));

    static void Send(Conn c, int op, string json)
    {
        var body = Encoding.UTF8.GetBytes(json);
        var frame = new byte[8 + body.Length];
        BitConverter.GetBytes(op).CopyTo(frame, 0);
        BitConverter.GetBytes(body.Length).CopyTo(frame, 4);
        body.CopyTo(frame, 8);
        lock (c) c.Socket.Send(frame);
    }

    static byte[] Read(Socket s, int n)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = s.Receive(buf, got, n - got, SocketFlags.None);
            if (r == 0) return null; // the other side closed
            got += r;
        }
        return buf;
    }

    static void Drop(Conn c)
    {
        lock (Gate)
        {
            if (!_conns.Remove(c)) return;
            if (c.Owns) _activity = null;
        }
        try { c.Socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        c.Socket.Close();
    }
}

/// <summary>An activity as the Discord stand-in received it: the fields a profile shows, and the raw JSON.</summary>
public sealed class DiscordActivity
{
    internal DiscordActivity(string json)
    {
        Json = json;
        var a = StandIn.Json.Members(json);
        Details = StandIn.Json.Str(StandIn.Json.Get(a, "details"));
        State = StandIn.Json.Str(StandIn.Json.Get(a, "state"));
    }

    /// <summary>The first line under the game's name, or null.</summary>
    public string Details { get; }
    /// <summary>The second line, or null.</summary>
    public string State { get; }
    /// <summary>The activity object exactly as sent.</summary>
    public string Json { get; }

    public override string ToString() => Json;
}
