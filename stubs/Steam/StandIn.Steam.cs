// Host-facing controls of the Steam stand-in (not part of Steamworks.NET): the local user, other
// users and what they do (as the network would deliver it), and the in-memory state behind the
// Steamworks stand-in: lobbies, chat, calls, queued callbacks, avatars and connections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;

namespace StandIn;

/// <summary>The Steam world: one local user, other users, lobbies and the callback queue.</summary>
public static class Steam
{
    public const ulong DefaultLocalId = 76561198000000001;
    public const uint DefaultAppId = 3164500;
    internal const int MaxLobbySize = 250;
    internal const int MaxChatBytes = 4096;
    internal const int DefaultPing = 50;
    const int AvatarSize = 64;

    internal sealed class User
    {
        public ulong Id;
        public string Name;
        public EPersonaState State = EPersonaState.k_EPersonaStateOnline;
        public uint GameAppId;
        // Image handle of the medium avatar; 0 while not loaded.
        public int Avatar;
        // CallbackRuns value at which a requested avatar arrives; -1 when none is on its way.
        public int AvatarDue = -1;
        public int Ping = DefaultPing;
    }

    internal sealed class Lobby
    {
        public ulong Id;
        public ulong Owner;
        public ELobbyType Type;
        public int Limit;
        public readonly List<ulong> Members = new List<ulong>();
        public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
        // Chat id = index; the body is kept as sent.
        public readonly List<(ulong sender, byte[] body)> Chat = new List<(ulong, byte[])>();
    }

    internal sealed class Call
    {
        public ulong Handle;
        public int CallbackId;
        public object Result;
        public bool Completed;
        // False when the result must not reach CallResult handlers (DropNextCreateCallResult).
        public bool Dispatch = true;
    }

    internal sealed class Image
    {
        public int Width, Height;
        public byte[] Rgba;
    }

    /// <summary>A Callback&lt;T&gt;: takes every queued callback and keeps those of its kind.</summary>
    internal interface ISink { void Deliver(object value); }

    /// <summary>A CallResult&lt;T&gt;: the call it waits for, and where the result goes.</summary>
    internal interface IResultSink
    {
        ulong Handle { get; }
        void Deliver(object result, bool ioFailure);
    }

    static readonly Dictionary<ulong, User> _users = new Dictionary<ulong, User>();
    static readonly Dictionary<ulong, Lobby> _lobbies = new Dictionary<ulong, Lobby>();
    static readonly Dictionary<ulong, Call> _calls = new Dictionary<ulong, Call>();
    static readonly Dictionary<int, Image> _images = new Dictionary<int, Image>();
    // Each queued entry completes a call, delivers a callback, or both, in order.
    static readonly List<(Call call, object callback)> _queue = new List<(Call, object)>();
    static ulong _localId, _nextCall;
    // Lobby ids never repeat, not even across resets: Steam doesn't reuse them, and a mod may remember one.
    static ulong _nextLobby = 109775240000000000;
    static int _nextImage;
    static uint _appId, _nextConnection;

    internal static readonly List<ulong> Friends = new List<ulong>();
    internal static readonly Dictionary<uint, ulong> Connections = new Dictionary<uint, ulong>();
    internal static readonly List<ISink> Sinks = new List<ISink>();
    internal static readonly List<IResultSink> ResultSinks = new List<IResultSink>();
    internal static readonly List<ulong> InviteOverlayList = new List<ulong>();
    /// <summary>How many times RunCallbacks has run (Steam's notion of a frame).</summary>
    internal static int CallbackRuns;

    static Steam() => Reset();

    /// <summary>Steam is running (SteamAPI.IsSteamRunning; CreateLobby/JoinLobby return Invalid when not).</summary>
    public static bool Running = true;

    /// <summary>The local user is logged on (SteamUser.BLoggedOn; creates and joins fail when not).</summary>
    public static bool LoggedOn = true;

    /// <summary>The game's SteamManager came up (SteamManager.Initialized).</summary>
    public static bool Initialized = true;

    /// <summary>RunCallbacks runs before a requested avatar arrives (see SteamFriends.RequestUserInformation).</summary>
    public static int AvatarLoadFrames = 3;

    /// <summary>The next CreateLobby's LobbyCreated_t and LobbyEnter_t are never delivered to Callback handlers.</summary>
    public static bool DropNextCreateCallbacks;

    /// <summary>The next CreateLobby's result never reaches CallResult handlers; SteamUtils can still read it.</summary>
    public static bool DropNextCreateCallResult;

    /// <summary>Steam is slow to answer: while true, RunCallbacks delivers nothing and what is queued waits.</summary>
    public static bool Slow;

    /// <summary>The local user's SteamID64; set it before anything else happens.</summary>
    public static ulong LocalId
    {
        get => _localId;
        set
        {
            if (value == _localId) return;
            var me = _users[_localId];
            _users.Remove(_localId);
            Friends.Remove(value);
            me.Id = value;
            _users[value] = me;
            _localId = value;
        }
    }

    /// <summary>The local user's persona name.</summary>
    public static string LocalName
    {
        get => _users[_localId].Name;
        set => _users[_localId].Name = value;
    }

    /// <summary>This game's app id (SteamUtils.GetAppID; the local user plays it).</summary>
    public static uint AppId
    {
        get => _appId;
        set
        {
            _appId = value;
            _users[_localId].GameAppId = value;
        }
    }

    /// <summary>Lobby ids that exist right now.</summary>
    public static IReadOnlyList<ulong> Lobbies => _lobbies.Keys.ToList();

    /// <summary>Every lobby the invite overlay was opened for, oldest first.</summary>
    public static IReadOnlyList<ulong> InviteOverlays => InviteOverlayList;

    /// <summary>A lobby's type: who may find and join it.</summary>
    public static ELobbyType LobbyType(ulong lobby) => (FindLobby(lobby) ?? throw new ArgumentException($"no lobby {lobby}")).Type;

    /// <summary>Adds another Steam user, or updates one; a friend shows in the local user's friends list.</summary>
    public static void AddUser(ulong id, string name, bool friend = true,
        EPersonaState state = EPersonaState.k_EPersonaStateOnline, uint gameAppId = 0)
    {
        if (id == 0 || id == _localId) throw new ArgumentException($"{id} is not another user's id");
        var user = EnsureUser(id);
        user.Name = name ?? "";
        user.State = state;
        user.GameAppId = gameAppId;
        if (friend && !Friends.Contains(id)) Friends.Add(id);
        if (!friend) Friends.Remove(id);
    }

    /// <summary>Loads a user's avatar now, or makes it "not loaded yet" (it then comes only after RequestUserInformation).</summary>
    public static void SetAvatarLoaded(ulong id, bool loaded)
    {
        var user = EnsureUser(id);
        if (loaded)
        {
            if (user.Avatar == 0) LoadAvatar(user);
            return;
        }
        _images.Remove(user.Avatar);
        user.Avatar = 0;
        user.AvatarDue = -1;
    }

    /// <summary>The ping, in ms, of the user's connections (default 50).</summary>
    public static void SetPing(ulong id, int ms) => EnsureUser(id).Ping = ms;

    /// <summary>Another user creates a lobby (they are its owner and only member) the local user can join; returns its id.</summary>
    public static ulong CreateLobbyAs(ulong owner, int maxMembers = 4, ELobbyType type = ELobbyType.k_ELobbyTypeFriendsOnly)
    {
        if (owner == _localId) throw new ArgumentException("use SteamMatchmaking.CreateLobby for the local user");
        EnsureUser(owner);
        return NewLobby(owner, type, maxMembers).Id;
    }

    /// <summary>
    /// Another user enters a lobby. False if it is full. The local user, if a member, gets
    /// LobbyChatUpdate_t (Entered) on the next RunCallbacks.
    /// </summary>
    public static bool Enter(ulong user, ulong lobby)
    {
        var l = FindLobby(lobby) ?? throw new ArgumentException($"no lobby {lobby}");
        if (user == _localId) throw new ArgumentException("use SteamMatchmaking.JoinLobby for the local user");
        EnsureUser(user);
        if (l.Members.Contains(user)) return true;
        if (l.Members.Count >= l.Limit) return false;
        l.Members.Add(user);
        if (l.Members.Contains(_localId))
            Post(null, new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = lobby,
                m_ulSteamIDUserChanged = user,
                m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered,
            });
        return true;
    }

    /// <summary>
    /// Another user leaves a lobby (or disconnects, is kicked or banned: <paramref name="change"/>).
    /// False if they were not in it. The owner's leaving hands the lobby to the next member.
    /// </summary>
    public static bool Leave(ulong user, ulong lobby, EChatMemberStateChange change = EChatMemberStateChange.k_EChatMemberStateChangeLeft)
    {
        if (user == _localId) throw new ArgumentException("use SteamMatchmaking.LeaveLobby for the local user");
        return RemoveMember(lobby, user, change);
    }

    /// <summary>Another user sends text to a lobby's chat as the game does: UTF-8 with a NUL at the end.</summary>
    public static bool Chat(ulong user, ulong lobby, string text)
    {
        var t = Encoding.UTF8.GetBytes(text ?? "");
        var body = new byte[t.Length + 1];
        Array.Copy(t, body, t.Length);
        return Chat(user, lobby, body);
    }

    /// <summary>Another user sends these bytes to a lobby's chat. False if they are not a member or it is over 4096 bytes.</summary>
    public static bool Chat(ulong user, ulong lobby, byte[] body)
    {
        if (user == _localId) throw new ArgumentException("use SteamMatchmaking.SendLobbyChatMsg for the local user");
        return PostChat(user, lobby, (byte[])(body ?? throw new ArgumentNullException(nameof(body))).Clone());
    }

    /// <summary>A lobby's chat so far, each entry read as UTF-8 up to its first NUL.</summary>
    public static IReadOnlyList<string> ChatTexts(ulong lobby) =>
        FindLobby(lobby)?.Chat.Select(e =>
        {
            int end = Array.IndexOf(e.body, (byte)0);
            return Encoding.UTF8.GetString(e.body, 0, end < 0 ? e.body.Length : end);
        }).ToList() ?? new List<string>();

    /// <summary>World reset: only the local user (defaults), no lobbies, calls, handlers or connections; settings back to defaults.</summary>
    public static void Reset()
    {
        _users.Clear();
        _lobbies.Clear();
        _calls.Clear();
        _images.Clear();
        _queue.Clear();
        Friends.Clear();
        Connections.Clear();
        Sinks.Clear();
        ResultSinks.Clear();
        InviteOverlayList.Clear();
        CallbackRuns = 0;
        _nextCall = 0;
        _nextImage = 0;
        _nextConnection = 0;
        Running = LoggedOn = Initialized = true;
        AvatarLoadFrames = 3;
        DropNextCreateCallbacks = DropNextCreateCallResult = Slow = false;

        _localId = DefaultLocalId;
        _users[_localId] = new User { Id = _localId, Name = "Host" };
        AppId = DefaultAppId;
        LoadAvatar(_users[_localId]);

        Frames.EachFrame(Frames.Order.SteamCallbacks, SteamAPI.RunCallbacks);
    }

    // ------------------------------------------------------------------ the machinery behind Steamworks

    internal static User FindUser(ulong id) => _users.TryGetValue(id, out var u) ? u : null;

    // Users met without AddUser (lobby members, peers) are strangers named by their id.
    static User EnsureUser(ulong id)
    {
        if (id == 0) throw new ArgumentException("user id 0");
        if (!_users.TryGetValue(id, out var user))
        {
            _users[id] = user = new User { Id = id, Name = id.ToString() };
            LoadAvatar(user);
        }
        return user;
    }

    internal static Lobby FindLobby(ulong id) => _lobbies.TryGetValue(id, out var l) ? l : null;

    /// <summary>The lobby if the local user owns it (Steam lets only the owner change it).</summary>
    internal static Lobby OwnedLobby(ulong id)
    {
        var l = FindLobby(id);
        return l != null && l.Owner == _localId ? l : null;
    }

    internal static Call FindCall(ulong handle) => _calls.TryGetValue(handle, out var c) ? c : null;

    internal static Image FindImage(int handle) => _images.TryGetValue(handle, out var i) ? i : null;

    static Lobby NewLobby(ulong owner, ELobbyType type, int limit)
    {
        var l = new Lobby { Id = ++_nextLobby, Owner = owner, Type = type, Limit = limit };
        l.Members.Add(owner);
        _lobbies[l.Id] = l;
        return l;
    }

    static Call NewCall(int callbackId)
    {
        var c = new Call { Handle = ++_nextCall, CallbackId = callbackId };
        _calls[c.Handle] = c;
        return c;
    }

    static void Post(Call call, object callback) => _queue.Add((call, callback));

    internal static SteamAPICall_t CreateLobby(ELobbyType type, int maxMembers)
    {
        if (!Running) return SteamAPICall_t.Invalid;

        bool dropCallbacks = DropNextCreateCallbacks;
        var call = NewCall(LobbyCreated_t.k_iCallback);
        call.Dispatch = !DropNextCreateCallResult;
        DropNextCreateCallbacks = DropNextCreateCallResult = false;

        var created = new LobbyCreated_t { m_eResult = EResult.k_EResultOK };
        if (!LoggedOn) created.m_eResult = EResult.k_EResultNoConnection;
        else if (maxMembers < 1 || maxMembers > MaxLobbySize) created.m_eResult = EResult.k_EResultFail;
        else created.m_ulSteamIDLobby = NewLobby(_localId, type, maxMembers).Id;

        call.Result = created;
        Post(call, dropCallbacks ? null : (object)created);
        if (created.m_eResult == EResult.k_EResultOK && !dropCallbacks)
            Post(null, new LobbyEnter_t
            {
                m_ulSteamIDLobby = created.m_ulSteamIDLobby,
                m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess,
            });
        return new SteamAPICall_t(call.Handle);
    }

    internal static SteamAPICall_t JoinLobby(ulong lobbyId)
    {
        if (!Running) return SteamAPICall_t.Invalid;

        var lobby = FindLobby(lobbyId);
        var response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
        if (lobby == null) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
        else if (!LoggedOn) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseError;
        else if (lobby.Members.Contains(_localId)) { }
        else if (lobby.Members.Count >= lobby.Limit) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
        else lobby.Members.Add(_localId);

        var entered = new LobbyEnter_t { m_ulSteamIDLobby = lobbyId, m_EChatRoomEnterResponse = (uint)response };
        var call = NewCall(LobbyEnter_t.k_iCallback);
        call.Result = entered;
        Post(call, entered);
        return new SteamAPICall_t(call.Handle);
    }

    internal static bool RemoveMember(ulong lobbyId, ulong user, EChatMemberStateChange change)
    {
        var lobby = FindLobby(lobbyId);
        if (lobby == null || !lobby.Members.Remove(user)) return false;
        if (lobby.Members.Count == 0)
        {
            _lobbies.Remove(lobbyId);
            return true;
        }
        if (lobby.Owner == user) lobby.Owner = lobby.Members[0];
        if (user != _localId && lobby.Members.Contains(_localId))
            Post(null, new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = lobbyId,
                m_ulSteamIDUserChanged = user,
                m_rgfChatMemberStateChange = (uint)change,
            });
        return true;
    }

    internal static bool PostChat(ulong sender, ulong lobbyId, byte[] body)
    {
        var lobby = FindLobby(lobbyId);
        if (lobby == null || !lobby.Members.Contains(sender) || body.Length == 0 || body.Length > MaxChatBytes) return false;
        lobby.Chat.Add((sender, body));
        if (lobby.Members.Contains(_localId))
            Post(null, new LobbyChatMsg_t
            {
                m_ulSteamIDLobby = lobbyId,
                m_ulSteamIDUser = sender,
                m_iChatID = (uint)(lobby.Chat.Count - 1),
            });
        return true;
    }

    internal static HSteamNetConnection OpenConnection(ulong peer)
    {
        var handle = ++_nextConnection;
        Connections[handle] = peer;
        return new HSteamNetConnection(handle);
    }

    internal static void CloseConnection(HSteamNetConnection conn) => Connections.Remove(conn.m_HSteamNetConnection);

    /// <summary>
    /// One run of Steam's callback pump: requested avatars that are due arrive, then everything queued
    /// before this run is delivered in order (a call completes and its CallResult handlers run before
    /// the callbacks that follow it). What handlers queue waits for the next run. A handler's exception
    /// does not stop delivery; it is rethrown at the end.
    /// </summary>
    internal static void RunCallbacks()
    {
        if (Slow) return;
        CallbackRuns++;
        foreach (var user in _users.Values)
            if (user.AvatarDue >= 0 && CallbackRuns >= user.AvatarDue) LoadAvatar(user);

        var errors = new List<Exception>();
        FireCallResults(errors);
        var batch = _queue.ToArray();
        _queue.Clear();
        foreach (var (call, callback) in batch)
        {
            if (call != null)
            {
                call.Completed = true;
                FireCallResults(errors);
            }
            if (callback == null) continue;
            foreach (var sink in Sinks.ToArray())
            {
                if (!Sinks.Contains(sink)) continue;
                try { sink.Deliver(callback); }
                catch (Exception e) { errors.Add(e); }
            }
        }

        if (errors.Count == 1) ExceptionDispatchInfo.Capture(errors[0]).Throw();
        if (errors.Count > 1) throw new AggregateException(errors);
    }

    static void FireCallResults(List<Exception> errors)
    {
        foreach (var sink in ResultSinks.ToArray())
        {
            if (!ResultSinks.Contains(sink)) continue;
            var call = FindCall(sink.Handle);
            if (call == null || !call.Completed || !call.Dispatch) continue;
            ResultSinks.Remove(sink);
            try { sink.Deliver(call.Result, false); }
            catch (Exception e) { errors.Add(e); }
        }
    }

    static void LoadAvatar(User user)
    {
        _images.Remove(user.Avatar);
        user.Avatar = ++_nextImage;
        user.AvatarDue = -1;
        _images[user.Avatar] = DrawAvatar(user.Id);
    }

    // A head-and-shoulders silhouette in two colours picked from the id, so each user's picture differs.
    static Image DrawAvatar(ulong id)
    {
        var rng = new Random(unchecked((int)(id ^ (id >> 32))));
        byte[] bg = { (byte)rng.Next(256), (byte)rng.Next(256), (byte)rng.Next(256) };
        byte[] fg = { (byte)(255 - bg[0]), (byte)(255 - bg[1]), (byte)(255 - bg[2]) };
        var rgba = new byte[AvatarSize * AvatarSize * 4];
        for (int y = 0; y < AvatarSize; y++)
        for (int x = 0; x < AvatarSize; x++)
        {
            int dx = x - 32, hy = y - 24, by = y - 62;
            bool head = dx * dx + hy * hy <= 12 * 12;
            bool body = dx * dx * 18 * 18 + by * by * 22 * 22 <= 22 * 22 * 18 * 18;
            var c = head || body ? fg : bg;
            int i = (y * AvatarSize + x) * 4;
            rgba[i] = c[0];
            rgba[i + 1] = c[1];
            rgba[i + 2] = c[2];
            rgba[i + 3] = 255;
        }
        return new Image { Width = AvatarSize, Height = AvatarSize, Rgba = rgba };
    }
}
