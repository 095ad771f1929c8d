// Stand-in for the game's server, so the client scripts have rooms, lobbies and rounds to talk to.
// It speaks what NetworkManager sends and reads, and runs rounds with simple rules.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

public class GameServer : IDisposable
{
    private const string Lobby = "LOBBY", Countdown = "COUNTDOWN", Playing = "PLAYING", GameOver = "GAME_OVER";
    private const double Arena = 150, Reach = 3, BaseSpeed = 30, TopSpeed = 65, Boost = 20;

    // Each side's heading; its spawn point is 100 units back from the centre.
    private static readonly Vec[] Headings = { new(0, 1), new(0, -1), new(1, 0), new(-1, 0) };

    // Anonymous objects keep their declared key order, so "type" comes first; unindented JSON has
    // no spaces, as the client's prefix match needs.
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly object gate = new object();
    private readonly Dictionary<string, Room> rooms = new Dictionary<string, Room>();
    // Every open socket, so Dispose also ends those of kicked or refused clients that never answer the close.
    private readonly HashSet<WebSocket> sockets = new HashSet<WebSocket>();
    private readonly HttpListener listener = new HttpListener();
    private readonly PeriodicTimer ticker = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
    private readonly double stepSeconds, overSeconds;
    private int lastId;

    private record struct Vec(double X, double Y)
    {
        public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y);
        // Adding 0.0 turns -0 into 0, so the JSON never reads "-0".
        public static Vec operator *(Vec a, double k) => new Vec(a.X * k + 0.0, a.Y * k + 0.0);
    }

    private class Room
    {
        public string Code, State = Lobby, Mode = "classic", MasterId = "", Winner = "";
        public int MaxPlayers = 4, Count, StartCount, WinnerColor = -1;
        public bool Spectators = true, IsPrivate;
        public double Timer;
        public List<Client> Members = new List<Client>();
    }

    private class Client
    {
        public string Id, Name = "Player";
        public WebSocket Socket;
        // One reader drains this queue, so sends to a socket never overlap; null means close.
        public Channel<byte[]> Outbox = Channel.CreateUnbounded<byte[]>();
        public Room Room;
        public bool Spectator, Alive, Ready;
        public int Slot, Color = -1, Ping;
        public double Speed;
        public Vec Pos, Dir;
        public List<Vec> Corners;
    }

    public GameServer(int port = 0, double countdownStepSeconds = 1.0, double gameOverSeconds = 5.0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Port = port;
        stepSeconds = countdownStepSeconds;
        overSeconds = gameOverSeconds;
    }

    public int Port { get; }

    public void Start()
    {
        listener.Prefixes.Add("http://localhost:" + Port + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx = await listener.GetContextAsync();
                _ = Task.Run(() => Serve(ctx));
            }
        });
        _ = Task.Run(GameLoop);
    }

    public void Dispose()
    {
        ticker.Dispose();
        listener.Close();
        lock (gate)
        {
            sockets.ToList().ForEach(s => s.Abort());
        }
    }

    private async Task Serve(HttpListenerContext ctx)
    {
        string route = ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath;
        string code = route.Substring(route.LastIndexOf('/') + 1);
        object reply = null;
        Room room;
        lock (gate)
        {
            rooms.TryGetValue(code, out room);
            if (route == "GET /api/rooms")
            {
                reply = rooms.Values.Where(r => !r.IsPrivate).Select(r => new
                {
                    r.Code, r.MaxPlayers, r.Spectators, r.IsPrivate, Players = Players(r).Count, r.State, r.Mode,
                }).ToList();
            }
        }
        if (route == "POST /api/rooms")
        {
            reply = new { Code = CreateRoom(ctx.Request.InputStream) };
        }
        else if (route == "GET /ws/" + code && room != null && ctx.Request.IsWebSocketRequest)
        {
            await Play((await ctx.AcceptWebSocketAsync(null)).WebSocket, room);
            return;
        }
        ctx.Response.StatusCode = reply != null || route == "GET /ping/" + code && room != null ? 200 : 404;
        if (reply != null)
        {
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(JsonSerializer.SerializeToUtf8Bytes(reply, Options));
        }
        ctx.Response.Close();
    }

    private string CreateRoom(Stream body)
    {
        var room = new Room();
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            room.MaxPlayers = doc.RootElement.GetProperty("maxPlayers").GetInt32();
            room.Spectators = doc.RootElement.GetProperty("spectators").GetBoolean();
            room.IsPrivate = doc.RootElement.GetProperty("isPrivate").GetBoolean();
        }
        catch (Exception)
        {
            // what a malformed body lacks keeps its default
        }
        lock (gate)
        {
            while (room.Code == null || rooms.ContainsKey(room.Code))
            {
                room.Code = string.Concat(Enumerable.Range(0, 4).Select(_ => (char)Random.Shared.Next('A', 'Z' + 1)));
            }
            rooms[room.Code] = room;
        }
        return room.Code;
    }

    // Runs one socket from join to close: the receive loop is here, the sends in SendLoop.
    private async Task Play(WebSocket socket, Room room)
    {
        var c = new Client { Socket = socket };
        Task sending = SendLoop(c);
        lock (gate)
        {
            sockets.Add(socket);
            Join(c, room);
        }
        var buffer = new byte[4096];
        var message = new MemoryStream();
        try
        {
            WebSocketReceiveResult r;
            while ((r = await socket.ReceiveAsync(buffer, CancellationToken.None)).MessageType != WebSocketMessageType.Close)
            {
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    lock (gate)
                    {
                        Handle(c, message.ToArray());
                    }
                    message.SetLength(0);
                }
            }
        }
        catch (Exception)
        {
            // an aborted or broken socket ends like a closed one
        }
        lock (gate)
        {
            sockets.Remove(socket);
            Remove(c);
        }
        await sending;
        socket.Dispose();
    }

    private static async Task SendLoop(Client c)
    {
        await foreach (byte[] data in c.Outbox.Reader.ReadAllAsync())
        {
            try
            {
                await (data == null
                    ? c.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None)
                    : c.Socket.SendAsync(data, WebSocketMessageType.Text, true, CancellationToken.None));
            }
            catch (Exception)
            {
                // the socket is gone; its receive loop removes the client
            }
        }
    }

    private static void Send(Client c, object message)
    {
        c.Outbox.Writer.TryWrite(JsonSerializer.SerializeToUtf8Bytes(message, Options));
    }

    private static void Close(Client c)
    {
        c.Outbox.Writer.TryWrite(null);
        c.Outbox.Writer.TryComplete();
    }

    private void Join(Client c, Room room)
    {
        List<Client> players = Players(room);
        c.Spectator = room.State != Lobby || players.Count >= room.MaxPlayers;
        // The room may have emptied and gone since the request looked it up.
        if (c.Spectator && !room.Spectators || !rooms.ContainsKey(room.Code))
        {
            Close(c);
            return;
        }
        c.Id = "p" + ++lastId;
        c.Room = room;
        if (!c.Spectator)
        {
            c.Slot = Enumerable.Range(0, players.Count + 1).First(s => players.All(p => p.Slot != s));
            Spawn(c);
            room.MasterId = room.MasterId == "" ? c.Id : room.MasterId;
        }
        room.Members.Add(c);
        Send(c, new { Type = "init", c.Id, IsSpectator = c.Spectator });
        Broadcast(room);
    }

    private void Remove(Client c)
    {
        Room room = c.Room;
        if (room == null)
        {
            return;
        }
        c.Room = null;
        room.Members.Remove(c);
        Close(c);
        if (room.Members.Count == 0)
        {
            rooms.Remove(room.Code);
            return;
        }
        room.MasterId = room.MasterId == c.Id ? Players(room).FirstOrDefault()?.Id ?? "" : room.MasterId;
        CheckStart(room);
        Broadcast(room);
    }

    private void Handle(Client c, byte[] data)
    {
        Room room = c.Room;
        if (room == null)
        {
            return;
        }
        try
        {
            using JsonDocument doc = JsonDocument.Parse(data);
            JsonElement m = doc.RootElement;
            string action = m.GetProperty("action").GetString();
            bool master = room.MasterId == c.Id, lobby = room.State == Lobby;
            if (action == "ping")
            {
                long stamp = m.TryGetProperty("timestamp", out JsonElement t) && t.TryGetInt64(out long v) ? v : 0;
                Send(c, new { Type = "pong", Timestamp = stamp });
                return;
            }
            switch (c.Spectator ? "" : action)
            {
                case "setName":
                    c.Name = m.GetProperty("name").GetString() ?? c.Name;
                    break;
                case "reportPing":
                    c.Ping = m.GetProperty("ms").GetInt32();
                    break;
                case "selectColour" when lobby && !Players(room).Any(p => p.Color == m.GetProperty("color").GetInt32()):
                    c.Color = m.GetProperty("color").GetInt32();
                    break;
                case "ready":
                    c.Ready = !c.Ready;
                    CheckStart(room);
                    break;
                case "setMode" when master && lobby:
                    room.Mode = m.GetProperty("mode").GetString() ?? room.Mode;
                    break;
                case "setSettings" when master && lobby:
                    room.MaxPlayers = m.GetProperty("maxPlayers").GetInt32();
                    room.Spectators = m.GetProperty("spectators").GetBoolean();
                    break;
                case "kick" when master && Players(room).Find(p => p != c && p.Id == m.GetProperty("id").GetString()) is Client target:
                    Send(target, new { Type = "kicked" });
                    Remove(target);
                    return;
                case "turnLeft" or "turnRight" when room.State == Playing && c.Alive:
                    Turn(c, action == "turnLeft", m.GetProperty("pos"));
                    break;
                default:
                    return;
            }
            Broadcast(room);
        }
        catch (Exception)
        {
            // malformed messages are ignored
        }
    }

    // The reported point is trusted along the axis of travel only, and only near the server's.
    private static void Turn(Client c, bool left, JsonElement at)
    {
        double x = at.GetProperty("x").GetDouble(), y = at.GetProperty("y").GetDouble();
        if (c.Dir.X != 0 && Math.Abs(x - c.Pos.X) <= Reach)
        {
            c.Pos.X = x;
        }
        else if (c.Dir.Y != 0 && Math.Abs(y - c.Pos.Y) <= Reach)
        {
            c.Pos.Y = y;
        }
        c.Dir = new Vec(c.Dir.Y, -c.Dir.X) * (left ? 1 : -1);
        c.Corners.Add(c.Pos);
    }

    private static void Spawn(Client c)
    {
        // Slots past 3 repeat the sides, 40 units further to one side each time round.
        c.Dir = Headings[c.Slot % 4];
        c.Pos = c.Dir * -100 + new Vec(c.Dir.Y, -c.Dir.X) * (40 * (c.Slot / 4));
        c.Corners = new List<Vec> { c.Pos };
        c.Speed = BaseSpeed;
        c.Alive = true;
    }

    private static void CheckStart(Room room)
    {
        List<Client> players = Players(room);
        if (room.State == Lobby && players.Count > 0 && players.All(p => p.Ready))
        {
            players.ForEach(Spawn);
            room.State = Countdown;
            room.Count = 3;
            room.Timer = 0;
        }
    }

    // Steps use the real time elapsed, however late a tick comes.
    private async Task GameLoop()
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        while (await ticker.WaitForNextTickAsync())
        {
            double now = clock.Elapsed.TotalSeconds;
            lock (gate)
            {
                rooms.Values.ToList().ForEach(r => Step(r, now - last));
            }
            last = now;
        }
    }

    private void Step(Room room, double dt)
    {
        List<Client> players = Players(room);
        room.Timer += dt;
        if (room.State == Countdown && room.Timer >= stepSeconds)
        {
            room.Timer = 0;
            room.State = --room.Count == 0 ? Playing : Countdown;
            room.StartCount = players.Count;
        }
        else if (room.State == Playing)
        {
            Tick(players, dt);
            // A round begun alone runs until that bike dies.
            if (players.Count(p => p.Alive) <= (room.StartCount == 1 ? 0 : 1))
            {
                Client winner = players.Find(p => p.Alive);
                room.State = GameOver;
                room.Timer = 0;
                room.Winner = winner?.Id ?? "";
                room.WinnerColor = winner?.Color ?? -1;
            }
        }
        else if (room.State == GameOver && room.Timer >= overSeconds)
        {
            room.State = Lobby;
            room.Winner = "";
            room.WinnerColor = -1;
            players.ForEach(p => p.Ready = false);
            players.ForEach(Spawn);
        }
        else
        {
            return;
        }
        Broadcast(room);
    }

    // Every bike moves first and is then checked against the trails as they now stand, so that
    // neither bike of a head-on meeting gets through for having moved first.
    private static void Tick(List<Client> players, double dt)
    {
        var moves = new List<(Client C, Vec From, bool Out)>();
        foreach (Client c in players.Where(p => p.Alive))
        {
            // Slipstream: a parallel edge that meets the short crosswise line through the bike.
            var side = new Vec(c.Dir.Y, c.Dir.X) * Reach;
            bool slip = Edges(players, c).Any(e => (e.B.X - e.A.X) * c.Dir.Y == (e.B.Y - e.A.Y) * c.Dir.X
                && HitDistance(c.Pos + side * -1, c.Pos + side, e.A, e.B) >= 0);
            c.Speed = slip ? Math.Min(TopSpeed, c.Speed + Boost * dt) : Math.Max(BaseSpeed, c.Speed - Boost * dt);

            Vec free = c.Pos + c.Dir * (c.Speed * dt);
            var to = new Vec(Math.Clamp(free.X, -Arena, Arena), Math.Clamp(free.Y, -Arena, Arena));
            moves.Add((c, c.Pos, to != free));
            c.Pos = to;
        }
        foreach ((Client c, Vec from, bool outside) in moves)
        {
            double hit = Edges(players, c).Select(e => HitDistance(from, c.Pos, e.A, e.B)).Where(d => d >= 0).DefaultIfEmpty(-1).Min();
            c.Alive = !outside && hit < 0;
            c.Pos = hit < 0 ? c.Pos : from + c.Dir * hit;
        }
    }

    // Every trail edge, each last corner to pos included, but not self's two newest edges.
    private static IEnumerable<(Vec A, Vec B)> Edges(List<Client> players, Client self)
    {
        foreach (Client p in players)
        {
            for (int i = 0; i < p.Corners.Count - (p == self ? 2 : 0); i++)
            {
                yield return (p.Corners[i], i + 1 < p.Corners.Count ? p.Corners[i + 1] : p.Pos);
            }
        }
    }

    // Moves and edges are axis-aligned, so where they meet is where their boxes overlap; the hit is
    // the overlap's point nearest the start. -1 when they do not meet.
    private static double HitDistance(Vec from, Vec to, Vec a, Vec b)
    {
        double x0 = Math.Max(Math.Min(from.X, to.X), Math.Min(a.X, b.X)), x1 = Math.Min(Math.Max(from.X, to.X), Math.Max(a.X, b.X));
        double y0 = Math.Max(Math.Min(from.Y, to.Y), Math.Min(a.Y, b.Y)), y1 = Math.Min(Math.Max(from.Y, to.Y), Math.Max(a.Y, b.Y));
        return x0 > x1 || y0 > y1 ? -1 : Math.Abs(Math.Clamp(from.X, x0, x1) - from.X) + Math.Abs(Math.Clamp(from.Y, y0, y1) - from.Y);
    }

    private static List<Client> Players(Room room)
    {
        return room.Members.Where(m => !m.Spectator).OrderBy(m => m.Slot).ToList();
    }

    private static void Broadcast(Room room)
    {
        byte[] update = JsonSerializer.SerializeToUtf8Bytes(new
        {
            Type = "update", GameState = room.State, room.Mode, room.MasterId, room.MaxPlayers, room.Spectators,
            room.IsPrivate, Countdown = room.Count, Players = Players(room).Select(p => new
            {
                p.Id, p.Name, p.Slot, p.Color, p.Pos, p.Dir, p.Alive, IsReady = p.Ready, p.Speed, p.Ping, p.Corners,
            }),
            room.Winner, room.WinnerColor,
        }, Options);
        room.Members.ForEach(m => m.Outbox.Writer.TryWrite(update));
    }
}
