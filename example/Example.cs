// Does the engine's part for the scripts: builds the scene they expect (what the engine would load
// from the game's scene) on the engine stand-in, runs the frame loop in real time, and turns lines
// typed on standard input into the menu's calls.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

public static class Example
{
    public class Scene
    {
        public NetworkManager network;
        public PlayerMovement bike;
        public CameraFollow camera;
        public OpponentManager opponents;
        public GameObject gameOverText;
        public Keyboard keyboard;
    }

    const string Commands = "commands: create NAME [private] | rooms | ping CODE | join CODE NAME | colour RRGGBB | ready | " +
        "mode NAME | settings N true|false | kick ID | left | right | leave | quit";

    static Material Plain() => new Material(Shader.Find("Universal Render Pipeline/Lit"));

    /// <summary>Creates the scene's objects; the blank materials stand in for the game's art.</summary>
    public static Scene BuildScene(string serverAddress)
    {
        Scene scene = new Scene();
        scene.network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        scene.network.serverAddress = serverAddress;

        GameObject arena = new GameObject("Arena");
        arena.AddComponent<GridTextureGenerator>().arenaMaterial = Plain();
        arena.AddComponent<ArenaWalls>();

        GameObject trail = new GameObject("Trail");
        trail.AddComponent<MeshRenderer>().sharedMaterial = Plain();
        trail.AddComponent<BoxCollider>();
        trail.tag = "Obstacle";
        EngineLoop.MakePrefab(trail);
        GameObject opponent = new GameObject("Opponent");
        opponent.AddComponent<MeshRenderer>().sharedMaterial = Plain();
        EngineLoop.MakePrefab(opponent);

        scene.gameOverText = new GameObject("GameOverText");
        scene.gameOverText.AddComponent<TextMeshProUGUI>();
        scene.gameOverText.SetActive(false);

        GameObject bike = new GameObject("Bike");
        bike.AddComponent<MeshRenderer>().sharedMaterial = Plain();
        bike.AddComponent<BoxCollider>().isTrigger = true;
        scene.bike = bike.AddComponent<PlayerMovement>();
        scene.bike.trailPrefab = trail;
        scene.bike.gameOverText = scene.gameOverText;
        bike.AddComponent<SlipstreamEffects>();

        GameObject camera = new GameObject("Camera");
        camera.AddComponent<Camera>();
        scene.camera = camera.AddComponent<CameraFollow>();
        scene.camera.player = bike.transform;

        scene.opponents = new GameObject("Opponents").AddComponent<OpponentManager>();
        scene.opponents.opponentPrefab = opponent;
        scene.opponents.opponentTrailMaterial = Plain();

        scene.keyboard = InputSystem.AddDevice<Keyboard>();
        return scene;
    }

    static void Main(string[] args)
    {
        Scene scene = BuildScene(args.Length > 0 ? args[0] : "localhost:8787");
        NetworkManager network = scene.network;
        NetworkManager.OnConnected += () => Console.WriteLine("connected as " + network.myPlayerId + " to room " + network.roomCode);
        NetworkManager.OnConnectionFailed += text => Console.WriteLine("connection failed: " + text);
        NetworkManager.OnDisconnected += () => Console.WriteLine("disconnected");
        NetworkManager.OnKicked += () => Console.WriteLine("kicked");
        string summary = "";
        int countdown = 0;
        NetworkManager.OnGameStateUpdated += () =>
        {
            string players = string.Join(", ", (NetworkManager.ServerPlayers ?? new ServerPlayer[0]).Select(p =>
                $"{p.name} ({p.id}, colour {(p.color < 0 ? "none" : p.color.ToString("X6"))}, {(p.isReady ? "ready" : "not ready")}, {(p.alive ? "alive" : "dead")})"));
            string now = $"{NetworkManager.CurrentGameState} mode {NetworkManager.GameMode} master {NetworkManager.MasterId}: {players}";
            if (now != summary)
            {
                Console.WriteLine(summary = now);
                if (NetworkManager.CurrentGameState == "GAME_OVER")
                    Console.WriteLine(string.IsNullOrEmpty(NetworkManager.WinnerId) ? "no winner" : "winner " + NetworkManager.WinnerId);
            }
            if (NetworkManager.CurrentGameState == "COUNTDOWN" && NetworkManager.Countdown != countdown)
                Console.WriteLine(countdown = NetworkManager.Countdown);
            if (NetworkManager.CurrentGameState != "COUNTDOWN") countdown = 0;
        };

        ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
            lines.Enqueue("quit");
        }) { IsBackground = true }.Start();
        Console.WriteLine(Commands);

        Stopwatch clock = Stopwatch.StartNew();
        double last = 0, nextReport = 0;
        bool crashShown = false;
        while (true)
        {
            while (lines.TryDequeue(out string line))
            {
                if (!Handle(scene, line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries))) return;
            }
            double now = clock.Elapsed.TotalSeconds;
            EngineLoop.Tick((float)(now - last));
            last = now;

            if (scene.gameOverText.activeSelf && !crashShown) Console.WriteLine("YOU CRASHED!");
            crashShown = scene.gameOverText.activeSelf;
            if (NetworkManager.CurrentGameState == "PLAYING" && now >= nextReport)
            {
                nextReport = now + 1;
                Transform bike = scene.bike.transform;
                ServerPlayer self = NetworkManager.ServerPlayers?.FirstOrDefault(p => p.id == network.myPlayerId);
                int opponents = EngineLoop.FindAll<MeshRenderer>().Count(r => r.gameObject.name == "Opponent(Clone)");
                Console.WriteLine($"bike {bike.position} heading {bike.eulerAngles.y:0} speed {self?.speed:0.0} " +
                    $"boost {PlayerMovement.BoostIntensity:0.00} opponents {opponents} camera {scene.camera.transform.position}");
            }
            Thread.Sleep(Math.Max(0, (int)((last + 1.0 / 60 - clock.Elapsed.TotalSeconds) * 1000)));
        }
    }

    /// <summary>One menu call; false on quit.</summary>
    static bool Handle(Scene scene, string[] words)
    {
        NetworkManager network = scene.network;
        string command = words.Length > 0 ? words[0] : "";
        string Arg(int i) => words.Length > i ? words[i] : "";
        switch (command)
        {
            case "create": network.CreateRoom(Arg(1), Arg(2) == "private"); break;
            case "rooms":
                network.FetchRooms(rooms => Console.WriteLine(rooms == null ? "rooms: server not reached" : "rooms: " +
                    string.Join(", ", rooms.Select(r => $"{r.code} {r.players}/{r.maxPlayers} {r.state} {r.mode}"))));
                break;
            case "ping": network.PingRoom(Arg(1), (code, ms) => Console.WriteLine($"ping {code}: {ms} ms")); break;
            case "join": network.JoinRoom(Arg(1), string.Join(" ", words.Skip(2))); break;
            case "colour":
                if (int.TryParse(Arg(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int colour)) network.SelectColor(colour);
                else goto default;
                break;
            case "ready": network.SendReady(); break;
            case "mode": network.SendMode(Arg(1)); break;
            case "settings":
                if (int.TryParse(Arg(1), out int max) && bool.TryParse(Arg(2), out bool spectators)) network.SendSettings(max, spectators);
                else goto default;
                break;
            case "kick": network.SendKick(Arg(1)); break;
            case "left": scene.keyboard.aKey.Press(); break;
            case "right": scene.keyboard.dKey.Press(); break;
            case "leave": network.Disconnect(); break;
            case "quit":
                EngineLoop.Quit();
                return false;
            default: Console.WriteLine(Commands); break;
        }
        return true;
    }
}
