/*
 * Drives real NetworkManager client components against an in-process GameServer that is created
 * and started for each test instance. Each test checks the outcome by polling with Until, either
 * on static NetworkManager state or on the server's player list found through Player. ServerTest
 * subscribes to the static connection events in its constructor and records them in order in
 * events. Dispose removes those same handlers before tearing down the scene and then the server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>A scene test against the stand-in server started in-process, with quick rounds.</summary>
public abstract class ServerTest : SceneTest
{
    /// <summary>
    /// Client builds its address from this server's Port, so no port is fixed in the tests.
    /// </summary>
    protected readonly GameServer server = new GameServer(0, 0.2, 0.5);
    /// <summary>
    /// Entries are appended in firing order; a connection failure is recorded as "failed " followed
    /// by the reported text.
    /// </summary>
    protected readonly List<string> events = new List<string>();
    /// <summary>
    /// The delegates are kept because the NetworkManager events are static, and -= only removes the
    /// exact instance that was added; without them, handlers from earlier tests would keep writing
    /// into old lists.
    /// </summary>
    readonly Action connected, kicked, disconnected;
    readonly Action<string> failed;

    protected ServerTest()
    {
        server.Start();
        // Assigning inside += stores the lambda that was subscribed, which Dispose later removes.
        NetworkManager.OnConnected += connected = () => events.Add("connected");
        NetworkManager.OnKicked += kicked = () => events.Add("kicked");
        NetworkManager.OnDisconnected += disconnected = () => events.Add("disconnected");
        NetworkManager.OnConnectionFailed += failed = text => events.Add("failed " + text);
    }

    /// <summary>
    /// Unsubscribing comes first so nothing raised during teardown reaches this instance; the
    /// server is disposed after base.Dispose.
    /// </summary>
    public override void Dispose()
    {
        NetworkManager.OnConnected -= connected;
        NetworkManager.OnKicked -= kicked;
        NetworkManager.OnDisconnected -= disconnected;
        NetworkManager.OnConnectionFailed -= failed;
        base.Dispose();
        server.Dispose();
    }

    /// <summary>
    /// Each call adds a separate client object to the same scene, for example "localhost:" plus the
    /// server's port.
    /// </summary>
    protected NetworkManager Client()
    {
        NetworkManager client = new GameObject("Client").AddComponent<NetworkManager>();
        client.serverAddress = "localhost:" + server.Port;
        return client;
    }

    /// <summary>
    /// Returns null while ServerPlayers is null or holds no entry with the client's id, so Until
    /// conditions built on it keep polling instead of throwing.
    /// </summary>
    protected static ServerPlayer Player(NetworkManager client) =>
        NetworkManager.ServerPlayers?.FirstOrDefault(p => p.id == client.myPlayerId);
}

public class NetworkTests : ServerTest
{
    [Fact]
    public void CreatingARoomJoinsItAsMasterWithASanitizedName()
    {
        NetworkManager ann = Client();
        ann.CreateRoom("  Ann \"x\" ", false);
        // Trimming the outer spaces and dropping both quote characters turns "  Ann \"x\" " into
        // "Ann x".
        Until(() => Player(ann)?.name == "Ann x");
        Assert.Equal(new[] { "connected" }, events);
        Assert.Equal("LOBBY", NetworkManager.CurrentGameState);
        Assert.True(NetworkManager.IsMaster);
        Assert.Equal(4, ann.roomCode.Length);

        NetworkManager other = Client();
        // A name made only of spaces falls back to "Player".
        other.JoinRoom(ann.roomCode, "   ");
        Until(() => Player(other)?.name == "Player");
        // IsMaster is static, so this reads its latest value, which the test expects to be false
        // after a non-master joins.
        Assert.False(NetworkManager.IsMaster);
    }

    [Fact]
    public void RoomsListLeavesPrivateOutAndPingsAnswer()
    {
        NetworkManager open = Client(), hidden = Client();
        open.CreateRoom("Ann", false);
        hidden.CreateRoom("Bob", true);
        Until(() => open.IsConnected && hidden.IsConnected);

        RoomInfo[] rooms = null;
        open.FetchRooms(r => rooms = r);
        Until(() => rooms != null);
        // The private room made by hidden must be absent, leaving one entry.
        RoomInfo listed = Assert.Single(rooms);
        Assert.Equal(open.roomCode, listed.code);
        Assert.Equal(1, listed.players);

        var pings = new Dictionary<string, int>();
        open.PingRoom(open.roomCode, (code, ms) => pings[code] = ms);
        open.PingRoom("ZZZZ", (code, ms) => pings[code] = ms);
        Until(() => pings.Count == 2);
        Assert.True(pings[open.roomCode] >= 0);
        // A code with no room is reported as -1 rather than as a time.
        Assert.Equal(-1, pings["ZZZZ"]);

        server.Dispose();
        // Starting from a non-null array lets the wait tell a null callback apart from no callback
        // at all.
        RoomInfo[] none = new RoomInfo[0];
        open.FetchRooms(r => none = r);
        Until(() => none == null);
    }

    [Fact]
    public void MasterSetsTheLobbyAndKicks()
    {
        NetworkManager master = Client(), guest = Client();
        master.CreateRoom("Ann", false);
        Until(() => master.IsConnected);
        guest.JoinRoom(master.roomCode, "Bob");
        Until(() => Player(guest) != null);

        // The guest's mode and a colour already taken are refused; the master's go through.
        guest.SendMode("guest");
        // Waiting for the master's colour to land makes sure the guest's request for the same
        // colour arrives second and is refused.
        master.SelectColor(0xFF8800);
        Until(() => Player(master).color == 0xFF8800);
        guest.SelectColor(0xFF8800);
        master.SendMode("labyrinth");
        master.SendSettings(6, false);
        Until(() => NetworkManager.GameMode == "labyrinth" && NetworkManager.MaxPlayers == 6);
        Assert.False(NetworkManager.SpectatorsAllowed);
        // The guest's colour stays at -1 because its request was refused.
        Assert.Equal(-1, Player(guest).color);

        // A kick raises OnKicked without OnDisconnected and removes the guest from the player
        // list.
        master.SendKick(guest.myPlayerId);
        Until(() => events.Contains("kicked"));
        Assert.DoesNotContain("disconnected", events);
        Assert.Null(Player(guest));
    }

    [Fact]
    public void ARoundCountsDownPlaysEndsAndReturnsToLobby()
    {
        NetworkManager ann = Client();
        ann.CreateRoom("Ann", false);
        Until(() => ann.IsConnected);
        List<string> seen = new List<string>();
        // Each state update records the state and countdown joined together, for example
        // "COUNTDOWN3".
        Action record = () => seen.Add(NetworkManager.CurrentGameState + NetworkManager.Countdown);
        NetworkManager.OnGameStateUpdated += record;
        // try/finally removes the static handler even when an assertion fails, so later tests are
        // not recorded into seen.
        try
        {
            ann.SendReady();
            Until(() => NetworkManager.CurrentGameState == "GAME_OVER", 15f);
            Assert.False(Player(ann).alive);
            Assert.Equal(150f, Player(ann).pos.y, 1);
            Assert.Equal("", NetworkManager.WinnerId);
            Until(() => NetworkManager.CurrentGameState == "LOBBY");
            Assert.True(Player(ann).alive);
            Assert.False(Player(ann).isReady);
            Assert.Equal(-100f, Player(ann).pos.y);
        }
        finally
        {
            NetworkManager.OnGameStateUpdated -= record;
        }
        // LOBBY entries are dropped and any "PLAYING…" entry becomes "PLAYING", so Distinct turns
        // a run like COUNTDOWN3, COUNTDOWN3, COUNTDOWN2, … into one entry per phase.
        Assert.Equal(new[] { "COUNTDOWN3", "COUNTDOWN2", "COUNTDOWN1", "PLAYING" },
            seen.Where(s => !s.StartsWith("LOBBY")).Select(s => s.StartsWith("PLAYING") ? "PLAYING" : s).Distinct().Take(4));
    }

    [Fact]
    public void PingsEstimateTheDelayAndReportIt()
    {
        NetworkManager ann = Client();
        ann.CreateRoom("Ann", false);
        Until(() => ann.IsConnected);
        // Frames are 15 ms apart here, so each pong is handled a round trip of at least that later.
        Until(() => ann.PingMs > 5 && Player(ann)?.ping == ann.PingMs, 12f);
        Assert.True(ann.EstimatedDelaySeconds < 0.05f);
    }
}
