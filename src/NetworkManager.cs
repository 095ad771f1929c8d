/*
 * Connects the client to a game server: HTTP calls create rooms, list them and time a room's ping,
 * and one WebSocket per joined room carries JSON actions out and typed messages in. Incoming
 * "init" and "update" messages are parsed with JsonUtility into the serializable classes below and
 * copied into static fields, then static events tell other components to re-read that state.
 * Update drains the socket's message queue on the main thread, and every socket callback first
 * checks that its socket is still the current one, so a replaced or closed socket cannot change
 * state. A one-second repeating SendPing starts when the socket opens, and the echoed timestamps
 * feed a smoothed delay estimate.
 */
using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using NativeWebSocket;

/// <summary>
/// Server coordinates are 2D; OpponentManager maps y onto the world Z axis.
/// </summary>
[Serializable]
public class ServerVec2
{
    public float x;
    public float y;

    public static implicit operator Vector2(ServerVec2 v) => new Vector2(v.x, v.y);
}

/// <summary>
/// Field names must match the server's JSON keys, since JsonUtility fills fields by name and leaves
/// absent keys at their defaults. OpponentManager draws corners as the trail's polyline points.
/// </summary>
[Serializable]
public class ServerPlayer
{
    public string id;
    public string name;
    public int slot;
    public int color;
    public ServerVec2 pos;
    public ServerVec2 dir;
    public bool alive;
    public bool isReady;
    public float speed;
    public int ping;
    public ServerVec2[] corners;
}

[Serializable]
public class InitMessage
{
    public string type;
    public string id;
    public bool isSpectator;
}

/// <summary>
/// HandleMessage replaces a maxPlayers of 0 and an empty mode with defaults.
/// </summary>
[Serializable]
public class UpdateMessage
{
    public string type;
    public string gameState;
    public string mode;
    public string masterId;
    public int maxPlayers;
    public bool spectators;
    public bool isPrivate;
    public int countdown;
    public ServerPlayer[] players;
    public string winner;
    public int winnerColor;
}

[Serializable]
public class RoomInfo
{
    public string code;
    public int maxPlayers;
    public bool spectators;
    public bool isPrivate;
    public int players;
    public string state;
    public string mode;
}

/// <summary>
/// JsonUtility cannot parse a bare top-level array, so FetchRoomsRoutine wraps the list response in
/// an object whose single key matches this field.
/// </summary>
[Serializable]
public class RoomListWrapper
{
    public RoomInfo[] rooms;
}

[Serializable]
public class CreateRoomResponse
{
    public string code;
}

/// <summary>
/// timestamp stays 0 when the key is absent, and HandleMessage treats that as an untimed pong.
/// </summary>
[Serializable]
public class PongMessage
{
    public string type;
    public long timestamp;
}

public class NetworkManager : MonoBehaviour
{
    [Header("Server")]
    public string serverAddress = "localhost:8787";

    public string playerName { get; private set; } = "Player";

    /// <summary>
    /// Static match state outlives any one instance; Awake resets it and every update message
    /// overwrites it.
    /// </summary>
    public static string CurrentGameState = "LOBBY";
    public static string GameMode = "classic";
    public static ServerPlayer[] ServerPlayers;
    public static int Countdown;
    public static string WinnerId;
    public static int WinnerColor;
    public static string MasterId;
    public static int MaxPlayers = 4;
    public static bool SpectatorsAllowed = true;
    public static bool RoomIsPrivate;
    /// <summary>
    /// True only once an init has set myPlayerId and an update has named a matching master.
    /// </summary>
    public static bool IsMaster =>
        Instance != null && !string.IsNullOrEmpty(MasterId) && MasterId == Instance.myPlayerId;

    public static event Action OnGameStateUpdated;
    public static event Action OnConnected;
    public static event Action<string> OnConnectionFailed;
    public static event Action OnDisconnected;
    public static event Action OnKicked;

    private WebSocket websocket;
    private bool wasKicked;

    public bool useSecureProtocols;
    public string myPlayerId;
    public bool isSpectator;

    public static NetworkManager Instance;
    public string roomCode { get; private set; }

    public bool IsConnected => websocket != null && websocket.State == WebSocketState.Open;
    public int PingMs { get; private set; }
    /// <summary>
    /// Starts at 50 ms until the first timed pong, then is smoothed toward half the round trip.
    /// </summary>
    public float EstimatedDelaySeconds { get; private set; } = 0.05f;
    private int lastReportedPing = -1;
    private float lastLobbyTimestampedPing;

    private string HttpBase => (useSecureProtocols ? "https://" : "http://") + serverAddress;
    private string WsBase => (useSecureProtocols ? "wss://" : "ws://") + serverAddress;

    /// <summary>
    /// The last instance to wake becomes Instance, and the statics are reset because an earlier
    /// instance may have left them set.
    /// </summary>
    void Awake()
    {
        Instance = this;
        CurrentGameState = "LOBBY";
        GameMode = "classic";
        ServerPlayers = null;
        Countdown = 0;
        WinnerId = null;
        MasterId = null;
        MaxPlayers = 4;
        SpectatorsAllowed = true;
        RoomIsPrivate = false;
    }

    /// <summary>
    /// NativeWebSocket queues received messages; dispatching them here runs the OnMessage handler,
    /// and so HandleMessage, on the main thread once per frame.
    /// </summary>
    void Update()
    {
        if (websocket != null)
        {
            websocket.DispatchMessageQueue();
        }
    }

    public void CreateRoom(string name, bool isPrivate) => StartCoroutine(CreateRoomRoutine(name, isPrivate));

    /// <summary>
    /// The room is always created with four seats and spectators on; only privacy comes from the
    /// caller. On success the returned code goes to JoinRoom, so the creator joins like anyone
    /// else; a failed request raises OnConnectionFailed instead.
    /// </summary>
    private System.Collections.IEnumerator CreateRoomRoutine(string name, bool isPrivate)
    {
        using (UnityWebRequest request = new UnityWebRequest(HttpBase + "/api/rooms", "POST"))
        {
            string privStr = isPrivate ? "true" : "false";
            byte[] body = Encoding.UTF8.GetBytes("{\"maxPlayers\":4,\"spectators\":true,\"isPrivate\":" + privStr + "}");
            request.uploadHandler = new UploadHandlerRaw(body);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                OnConnectionFailed?.Invoke("COULD NOT REACH SERVER");
                yield break;
            }

            CreateRoomResponse response = JsonUtility.FromJson<CreateRoomResponse>(request.downloadHandler.text);
            JoinRoom(response.code, name);
        }
    }

    public void FetchRooms(Action<RoomInfo[]> onDone) => StartCoroutine(FetchRoomsRoutine(onDone));

    /// <summary>
    /// Passes null to onDone on a failed request, so callers can tell a network error from an empty
    /// list.
    /// </summary>
    private System.Collections.IEnumerator FetchRoomsRoutine(Action<RoomInfo[]> onDone)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(HttpBase + "/api/rooms"))
        {
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                onDone(null);
                yield break;
            }

            // Example: a body of [] becomes {"rooms":[]}.
            RoomListWrapper wrapper = JsonUtility.FromJson<RoomListWrapper>("{\"rooms\":" + request.downloadHandler.text + "}");
            onDone(wrapper?.rooms ?? new RoomInfo[0]);
        }
    }

    public void PingRoom(string code, Action<string, int> onDone) => StartCoroutine(PingRoomRoutine(code, onDone));

    /// <summary>
    /// Reports round-trip milliseconds, or -1 on failure. The timer spans the yield, so it includes
    /// the wait until the coroutine resumes on a frame; a start of 10.000 and a resume at 10.083
    /// give 83.
    /// </summary>
    private System.Collections.IEnumerator PingRoomRoutine(string code, Action<string, int> onDone)
    {
        using (UnityWebRequest request = UnityWebRequest.Get(HttpBase + "/ping/" + code))
        {
            float start = Time.realtimeSinceStartup;
            yield return request.SendWebRequest();

            if (request.result != UnityWebRequest.Result.Success)
            {
                onDone(code, -1);
                yield break;
            }

            onDone(code, Mathf.RoundToInt((Time.realtimeSinceStartup - start) * 1000f));
        }
    }

    /// <summary>
    /// The field is cleared before the old socket is awaited closed, so the old socket's handlers
    /// see websocket != socket and return, its OnClose included; switching rooms therefore raises
    /// no OnDisconnected. Connect is awaited only after every handler is attached.
    /// </summary>
    public async void JoinRoom(string code, string name)
    {
        playerName = SanitizeName(name);
        roomCode = code;
        wasKicked = false;
        // Reset so the next ping sample more than 5 ms away from -1 counts as a change and is
        // reported.
        lastReportedPing = -1;

        WebSocket old = websocket;
        websocket = null;
        if (old != null)
        {
            CancelInvoke(nameof(SendPing));
            try { await old.Close(); } catch {}
        }

        WebSocket socket = new WebSocket(WsBase + "/ws/" + code);
        websocket = socket;

        socket.OnOpen += () =>
        {
            // this == null is Unity's test for a destroyed component; with the identity check it
            // drops events after destruction or replacement.
            if (this == null || websocket != socket) return;
            Debug.Log("Connected to room " + code);
            SendWebSocketMessage("{\"action\":\"setName\",\"name\":\"" + playerName + "\"}");
            // Pings start at once and repeat every second until a close, rejoin or Disconnect
            // cancels them.
            InvokeRepeating(nameof(SendPing), 0f, 1f);
        };

        socket.OnError += (e) =>
        {
            if (this == null || websocket != socket) return;
            Debug.LogError("WebSocket error: " + e);
            OnConnectionFailed?.Invoke("CONNECTION FAILED");
        };

        // Clears player and master state and notifies listeners, then raises one of OnKicked or
        // OnDisconnected, depending on whether a kicked message arrived earlier.
        socket.OnClose += (e) =>
        {
            if (this == null || websocket != socket) return;
            Debug.Log("Connection closed");
            CancelInvoke(nameof(SendPing));
            CurrentGameState = "LOBBY";
            ServerPlayers = null;
            MasterId = null;
            OnGameStateUpdated?.Invoke();
            if (wasKicked)
            {
                wasKicked = false;
                OnKicked?.Invoke();
            }
            else
            {
                OnDisconnected?.Invoke();
            }
        };

        socket.OnMessage += (bytes) =>
        {
            if (this == null || websocket != socket) return;
            string message = Encoding.UTF8.GetString(bytes);
            HandleMessage(message);
        };

        await socket.Connect();
    }

    /// <summary>
    /// Because websocket is nulled first, the old socket's OnClose returns early, so this method
    /// resets state and raises OnGameStateUpdated itself; OnDisconnected is not raised on this
    /// path.
    /// </summary>
    public async void Disconnect()
    {
        WebSocket old = websocket;
        websocket = null;
        if (old != null)
        {
            CancelInvoke(nameof(SendPing));
            try { await old.Close(); } catch {}
        }
        CurrentGameState = "LOBBY";
        ServerPlayers = null;
        MasterId = null;
        OnGameStateUpdated?.Invoke();
    }

    /// <summary>
    /// Messages are routed by string prefix, so a message is recognised only when "type" is its
    /// first key with no whitespace; anything else is ignored.
    /// </summary>
    private void HandleMessage(string message)
    {
        if (message.StartsWith("{\"type\":\"pong\""))
        {
            PongMessage pong = JsonUtility.FromJson<PongMessage>(message);
            if (pong.timestamp > 0)
            {
                // Elapsed time since the timestamp that SendPing echoed back, so this is a full
                // round trip, in seconds. Samples below 0 or at 2 s and above are
                // discarded as clock or queue anomalies.
                float roundTripSeconds = (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - pong.timestamp) / 1000f;
                if (roundTripSeconds >= 0f && roundTripSeconds < 2f)
                {
                    // Example: a 100 ms round trip gives 0.05 + 0.017 = 0.067 s, and from the
                    // initial 0.05 the estimate moves 30% of the way, to about 0.0551 s.
                    float serverToClient = roundTripSeconds / 2f + 0.017f;
                    EstimatedDelaySeconds = Mathf.Lerp(EstimatedDelaySeconds, serverToClient, 0.3f);
                    PingMs = Mathf.RoundToInt(roundTripSeconds * 1000f);
                    // Only changes of more than 5 ms go back to the server: after 43, a sample of
                    // 40 is not sent and 49 is.
                    if (Mathf.Abs(PingMs - lastReportedPing) > 5)
                    {
                        lastReportedPing = PingMs;
                        SendWebSocketMessage(string.Format("{{\"action\":\"reportPing\",\"ms\":{0}}}", PingMs));
                    }
                }
            }
            return;
        }

        if (message.StartsWith("{\"type\":\"kicked\""))
        {
            // Only a flag is set here; the events are raised when the socket then closes.
            wasKicked = true;
            return;
        }

        if (message.StartsWith("{\"type\":\"init\""))
        {
            // IsMaster and OpponentManager compare against this id.
            InitMessage init = JsonUtility.FromJson<InitMessage>(message);
            myPlayerId = init.id;
            isSpectator = init.isSpectator;
            OnConnected?.Invoke();
            return;
        }

        if (message.StartsWith("{\"type\":\"update\""))
        {
            // Every field is copied, replacing the whole player array, so listeners re-read the
            // statics after OnGameStateUpdated.
            UpdateMessage update = JsonUtility.FromJson<UpdateMessage>(message);
            CurrentGameState = update.gameState;
            GameMode = string.IsNullOrEmpty(update.mode) ? "classic" : update.mode;
            MasterId = update.masterId;
            MaxPlayers = update.maxPlayers > 0 ? update.maxPlayers : 4;
            SpectatorsAllowed = update.spectators;
            RoomIsPrivate = update.isPrivate;
            ServerPlayers = update.players;
            Countdown = update.countdown;
            WinnerId = update.winner;
            WinnerColor = update.winnerColor;
            OnGameStateUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Messages are dropped without notice while no socket is open.
    /// </summary>
    public async void SendWebSocketMessage(string jsonMessage)
    {
        if (websocket != null && websocket.State == WebSocketState.Open)
        {
            await websocket.SendText(jsonMessage);
        }
    }

    /// <summary>
    /// Only pings that carry a timestamp produce a round-trip sample. During PLAYING or COUNTDOWN
    /// every ping carries one; otherwise a ping carries one only after more than 4 s since the
    /// last, e.g. with a timed ping at 10 s, those at 11–14 s are bare and the one at 15 s is
    /// timed.
    /// </summary>
    private void SendPing()
    {
        if (websocket == null || websocket.State != WebSocketState.Open)
            return;

        bool midMatch = CurrentGameState == "PLAYING" || CurrentGameState == "COUNTDOWN";
        bool lobbyResync = !midMatch && Time.realtimeSinceStartup - lastLobbyTimestampedPing > 4f;

        if (midMatch || lobbyResync)
        {
            if (lobbyResync) lastLobbyTimestampedPing = Time.realtimeSinceStartup;
            long sentAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            SendWebSocketMessage(string.Format("{{\"action\":\"ping\",\"timestamp\":{0}}}", sentAt));
        }
        else
        {
            SendWebSocketMessage("{\"action\":\"ping\"}");
        }
    }

    /// <summary>
    /// Null or blank names become "Player"; backslashes and double quotes are removed because the
    /// name is spliced into a JSON string by hand, so ` Al"ex ` becomes Alex.
    /// </summary>
    private static string SanitizeName(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "Player";
        return name.Trim().Replace("\\", "").Replace("\"", "");
    }

    public void SelectColor(int targetColorHex)
    {
        SendWebSocketMessage(string.Format("{{\"action\":\"selectColour\",\"color\":{0}}}", targetColorHex));
    }

    public void SendReady()
    {
        SendWebSocketMessage("{\"action\":\"ready\"}");
    }

    public void SendMode(string mode)
    {
        SendWebSocketMessage("{\"action\":\"setMode\",\"mode\":\"" + mode + "\"}");
    }

    /// <summary>
    /// Written as lowercase literals because bool.ToString gives "True" and "False", which are not
    /// JSON.
    /// </summary>
    public void SendSettings(int maxPlayers, bool spectators)
    {
        string specStr = spectators ? "true" : "false";
        SendWebSocketMessage(string.Format("{{\"action\":\"setSettings\",\"maxPlayers\":{0},\"spectators\":{1}}}", maxPlayers, specStr));
    }

    public void SendKick(string playerId)
    {
        SendWebSocketMessage("{\"action\":\"kick\",\"id\":\"" + playerId + "\"}");
    }

    /// <summary>
    /// Sends world X and Z as the server's x and y. InvariantCulture keeps a period as the decimal
    /// mark in every locale, and 0.### keeps at most three decimals, e.g. 12.34567 gives 12.346 and
    /// 5.0 gives 5.
    /// </summary>
    public void SendTurn(bool isLeft, Vector3 currentPos)
    {
        string action = isLeft ? "turnRight" : "turnLeft";
        string turnJson = string.Format(CultureInfo.InvariantCulture,
                                        "{{\"action\":\"{0}\"," +
                                        "\"pos\":{{" +
                                        "\"x\":{1:0.###}," +
                                        "\"y\":{2:0.###}}}}}",
                                        action,
                                        currentPos.x,
                                        currentPos.z);

        SendWebSocketMessage(turnJson);
    }

    private async void OnApplicationQuit()
    {
        if (websocket != null)
        {
            await websocket.Close();
        }
    }

    /// <summary>
    /// Nulls the field first so the socket's handlers ignore the close that follows; errors from
    /// Close are swallowed.
    /// </summary>
    private async void OnDestroy()
    {
        WebSocket old = websocket;
        websocket = null;
        if (old != null)
        {
            try { await old.Close(); } catch {}
        }
    }
}
