using UnityEngine;
using System.Collections.Generic;
using TMPro;
using UnityEngine.InputSystem;

/// <summary>
/// Local bike controller. The server is authoritative: its reports snap the spawn, steer
/// reconciliation and can confirm or undo a local crash. All state is reset in place on return to
/// LOBBY.
/// </summary>
public class PlayerMovement : MonoBehaviour
{
    public GameObject trailPrefab;
    public GameObject gameOverText;

    [Tooltip("On death, extend our trail to touch whatever killed us. Off leaves a small gap — a strategic but hard-to-hit exit when boxed in.")]
    public bool extendTrailToImpact = true;

    /// Published every frame during the fight so the slipstream can react to boosting.
    public static float BoostIntensity;
    /// Alive flag of the local bike.
    public static bool LocalAlive = true;

    /// Speed in units/sec at which the boost intensity saturates.
    private const float MaxServerSpeed = 65f;

    public float baseSpeed = 30f;
    /// <summary>
    /// Set per round by ApplyModeVisuals before the first trail spawns; 1 here, 4 in labyrinth
    /// mode.
    /// </summary>
    private float trailHeight = 1.0f;
    private float currentSpeed;
    private GameObject currentTrail;
    private GameObject previousTrail;
    private Vector3 lastTurnPos;
    private bool isAlive = true;
    /// <summary>
    /// True once the server agrees we are dead; until then a local crash may be undone by
    /// ReviveLocally.
    /// </summary>
    private bool crashConfirmed;
    private float localCrashTime;
    /// <summary>
    /// Doubles as "round started" for this bike: no movement or trail until it is set, and LOBBY
    /// only resets once it is set.
    /// </summary>
    private bool hasSnappedToSpawn = false;
    private float lastTurnTime = 0f;
    /// <summary>
    /// Seconds between accepted turns; also keeps one key press from turning twice.
    /// </summary>
    private float turnCooldown = 0.15f;

    /// <summary>
    /// Every trail spawned this round, so ResetForRound can destroy them all.
    /// </summary>
    private readonly List<GameObject> spawnedTrails = new List<GameObject>();

    // Last color index applied from the server; -1 until one arrives.
    private int appliedColor = -1;

    private Renderer cachedRenderer;
    private Material bikeMaterial;
    private Material trailMaterial;
    private Color aliveColor;

    // The wrecked explosion plays alone; YOU CRASHED! waits and fades in.
    private const float CrashTextDelay = 0.8f;
    private const float CrashTextFade = 0.4f;
    private TextMeshProUGUI gameOverLabel;

    // Where this bike hit its obstacle, as found by the ray test in
    // HandleObstacleContact; valid only while hasImpactPoint is set.
    private Vector3 impactPoint;
    private bool hasImpactPoint;

    void Start()
    {
        currentSpeed = baseSpeed;
        cachedRenderer = GetComponent<Renderer>();
        // .material returns a per-renderer instance, so tinting it leaves other bikes alone.
        bikeMaterial = cachedRenderer.material;
        aliveColor = bikeMaterial.color;

        // Trails get their own material copy so they can be tinted separately.
        trailMaterial = new Material(trailPrefab.GetComponent<Renderer>().sharedMaterial);

        if (gameOverText != null)
        {
            gameOverLabel = gameOverText.GetComponent<TextMeshProUGUI>();
            if (gameOverLabel != null)
                gameOverLabel.text = "YOU CRASHED!";
        }
    }

    void OnEnable() { NetworkManager.OnGameStateUpdated += SyncChosenColor; }
    void OnDisable() { NetworkManager.OnGameStateUpdated -= SyncChosenColor; }

    // Apply the color the server reports for us, once per change.
    private void SyncChosenColor()
    {
        var players = NetworkManager.ServerPlayers;
        if (players == null) return;
        foreach (var p in players)
        {
            // Returns after our own entry, so an unchanged or unset color (-1) costs one match and
            // no tint.
            if (p.id != NetworkManager.Instance.myPlayerId) continue;
            if (p.color == -1 || p.color == appliedColor) return;
            appliedColor = p.color;
            aliveColor = BikeColor.FromInt(p.color);
            // Never tint a wrecked bike — it must stay invisible until it is back.
            if (isAlive) BikeColor.Tint(bikeMaterial, aliveColor);
            BikeColor.Tint(trailMaterial, aliveColor);
            return;
        }
    }

    void Update()
    {
        if (NetworkManager.Instance == null) return;
        // Spectators have no local bike; disabling also stops Update until re-enabled.
        if (NetworkManager.Instance.isSpectator) { gameObject.SetActive(false); return; }

        // Network-driven restart check
        if (NetworkManager.CurrentGameState == "LOBBY" && hasSnappedToSpawn)
        {
            ResetForRound();
            return;
        }

        if (!isAlive)
        {
            // A local crash the server confirms stays; one it still reports us alive
            // for after a short grace period is undone.
            if (!crashConfirmed && NetworkManager.CurrentGameState == "PLAYING")
            {
                var self = FindSelf();
                if (self != null)
                {
                    if (!self.alive) crashConfirmed = true;
                    else if (Time.time - localCrashTime > 0.35f)
                    {
                        ReviveLocally(self);
                        return;
                    }
                }
            }
            UpdateCrashText();
            return;
        }

        if (NetworkManager.CurrentGameState == "COUNTDOWN" && !hasSnappedToSpawn)
        {
            var players = NetworkManager.ServerPlayers;
            if (players != null)
            {
                foreach (var player in players)
                {
                    if (player.id != NetworkManager.Instance.myPlayerId) continue;
                    // Server positions are 2D (x, y) on the ground plane; y maps to world z,
                    // height fixed at 0.5.
                    transform.position = new Vector3(player.pos.x, 0.5f, player.pos.y);
                    // Atan2(x, y) gives the yaw from +z, e.g. dir (1, 0) yields 90 degrees.
                    transform.rotation = Quaternion.Euler(0, Mathf.Atan2(player.dir.x, player.dir.y) * Mathf.Rad2Deg, 0);
                    hasSnappedToSpawn = true;
                    ApplyModeVisuals();
                    SpawnTrail(); // Spawn initial trail
                    break;
                }
            }
        }

        // A crash right before GAME_OVER still escalates immediately.
        if (NetworkManager.CurrentGameState == "GAME_OVER" && isAlive)
        {
            var self = FindSelf();
            if (self != null && !self.alive) CrashLocally(serverConfirmed: true);
        }

        if (NetworkManager.CurrentGameState != "PLAYING")
        {
            BoostIntensity = 0f;
            return;
        }

        // Authoritative server reconciliation & latency timer
        if (NetworkManager.ServerPlayers != null)
        {
            foreach (var player in NetworkManager.ServerPlayers)
            {
                if (player.id == NetworkManager.Instance.myPlayerId)
                {
                    // The server may report our crash before our own collision check does.
                    if (!player.alive && isAlive)
                    {
                        CrashLocally(serverConfirmed: true);
                        return;
                    }
                    currentSpeed = player.speed;
                    float sAngle = Mathf.Atan2(player.dir.x, player.dir.y) * Mathf.Rad2Deg;
                    Quaternion targetRot = Quaternion.Euler(0, sAngle, 0);

                    // Fallback when COUNTDOWN was missed and PLAYING arrives first.
                    if (!hasSnappedToSpawn)
                    {
                        transform.position = new Vector3(player.pos.x, 0.5f, player.pos.y);
                        transform.rotation = targetRot;
                        hasSnappedToSpawn = true;
                        ApplyModeVisuals();
                        SpawnTrail();
                    }
                    else if (Vector3.Dot(new Vector3(player.dir.x, 0, player.dir.y), transform.forward) > 0.9f)
                    {
                        // Only follow the report while it heads the same way as the bike;
                        // its position is extrapolated by the estimated network delay.
                        Vector3 serverFwd = new Vector3(player.dir.x, 0, player.dir.y);
                        Vector3 serverPos = new Vector3(player.pos.x, 0.5f, player.pos.y)
                            + serverFwd * (player.speed * NetworkManager.Instance.EstimatedDelaySeconds);
                        Vector3 delta = serverPos - transform.position;
                        Vector3 along = Vector3.Project(delta, serverFwd);
                        Vector3 across = delta - along;
                        // Lateral always closes; forward only above a 1 m dead zone, so the
                        // CLIENT's own turn prediction isn't fought back toward the old line.
                        transform.position += across * Mathf.Min(1f, 25f * Time.deltaTime);
                        float lead = along.magnitude;
                        // Example: 3 m ahead, only 2 m is corrected, at up to 10 * deltaTime of it
                        // per frame.
                        if (lead > 1f) transform.position += along.normalized * ((lead - 1f) * Mathf.Min(1f, 10f * Time.deltaTime));
                        // Leave the heading alone right after a turn, when the report may
                        // still carry the old direction.
                        if (Time.time - lastTurnTime > 0.3f) transform.rotation = targetRot;
                    }
                    break;
                }
            }
        }

        if (!hasSnappedToSpawn)
        {
            return;
        }

        transform.Translate(Vector3.forward * currentSpeed * Time.deltaTime);
        // Boost 0..1 drives every visual exhaust effect; saturates at 65 u/s.
        BoostIntensity = Mathf.Clamp01((currentSpeed - baseSpeed) / (MaxServerSpeed - baseSpeed));
        UpdateTrail();

        // Movement and trail growth run every frame; only input is gated by the cooldown.
        if (Time.time - lastTurnTime < turnCooldown) return;

        // Read keyboard & gamepad
        var keyboard = Keyboard.current;
        var gamepad = Gamepad.current;

        bool turnLeft = (keyboard != null && (keyboard.aKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame)) ||
                        (gamepad != null && (gamepad.dpad.left.wasPressedThisFrame || gamepad.leftStick.left.wasPressedThisFrame));

        bool turnRight = (keyboard != null && (keyboard.dKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame)) ||
                         (gamepad != null && (gamepad.dpad.right.wasPressedThisFrame || gamepad.leftStick.right.wasPressedThisFrame));

        if (turnLeft)
        {
            lastTurnTime = Time.time;
            transform.Rotate(0, -90, 0);
            // Snaps yaw back onto exact multiples of 90 so float drift never bends the grid.
            transform.eulerAngles = new Vector3(0, Mathf.Round(transform.eulerAngles.y / 90f) * 90f, 0);
            SpawnTrail(); // Spawn new corner piece
            // Sent after the corner trail so the reported position matches where the new trail
            // starts.
            NetworkManager.Instance.SendTurn(true, transform.position);
        }
        else if (turnRight)
        {
            lastTurnTime = Time.time;
            transform.Rotate(0, 90, 0);
            transform.eulerAngles = new Vector3(0, Mathf.Round(transform.eulerAngles.y / 90f) * 90f, 0);
            SpawnTrail(); // Spawn new corner piece
            NetworkManager.Instance.SendTurn(false, transform.position);
        }
    }

    // Labyrinth mode uses tall trails, drawn translucent; other modes use low opaque ones.
    private void ApplyModeVisuals()
    {
        bool labyrinth = NetworkManager.GameMode == "labyrinth";
        trailHeight = labyrinth ? 4f : 1f;
        if (labyrinth) BikeColor.SetTranslucent(trailMaterial, 0.35f);
        else BikeColor.SetOpaque(trailMaterial);
    }

    /// <summary>
    /// Closes the current trail at the corner and opens a zero-length one heading the bike's way;
    /// previousTrail keeps the just-closed piece so the corner contact isn't a crash.
    /// </summary>
    private void SpawnTrail()
    {
        // Make the new trail start exactly where the last turn happened on the corner
        Vector3 spawnPos = transform.position;
        // Start at the end of the previous trail, projected along its direction,
        // so corners stay flush.
        if (currentTrail != null)
        {
            Vector3 prevDir = currentTrail.transform.forward;
            // Clamped at 0 so a bike pulled backward never starts the corner behind the last turn.
            float prevTravel = Mathf.Max(0f, Vector3.Dot(transform.position - lastTurnPos, prevDir));
            spawnPos = lastTurnPos + prevDir * prevTravel;
        }
        spawnPos.y = trailHeight * 0.5f;
        // A recorded impact belonged to the closed trail and would give a wrong length for the new
        // one.
        hasImpactPoint = false;

        lastTurnPos = spawnPos;

        previousTrail = currentTrail;

        Quaternion spawnRot = Quaternion.Euler(0, Mathf.Round(transform.eulerAngles.y / 90f) * 90f, 0);
        currentTrail = Instantiate(trailPrefab, spawnPos, spawnRot);
        // Length lives in scale z; UpdateTrail grows it while the pivot sits at the midpoint.
        currentTrail.transform.localScale = new Vector3(0.1f, trailHeight, 0f); // Start with 0 length
        currentTrail.GetComponent<Renderer>().sharedMaterial = trailMaterial;
        spawnedTrails.Add(currentTrail);
    }

    private void UpdateTrail()
    {
        if (currentTrail == null) return;

        Vector3 dir = currentTrail.transform.forward;
        float travel = Mathf.Max(0f, Vector3.Dot(transform.position - lastTurnPos, dir));

        Vector3 tipPos = lastTurnPos + dir * travel;
        // Keeps the tip inside the ±150 arena even if the bike overshoots.
        tipPos.x = Mathf.Clamp(tipPos.x, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);
        tipPos.z = Mathf.Clamp(tipPos.z, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);

        // Length is recomputed from the clamped tip so the trail stops at the boundary.
        travel = Mathf.Max(0f, Vector3.Dot(tipPos - lastTurnPos, dir));
        // The prefab is centered, so its center sits half the length past the corner.
        currentTrail.transform.position = lastTurnPos + dir * (travel / 2f);
        currentTrail.transform.localScale = new Vector3(0.1f, trailHeight, travel);
    }

    // serverConfirmed marks an own-death the server already reported,
    // so the revive check doesn't undo that wreck.
    private void CrashLocally(bool serverConfirmed)
    {
        // A second crash call only upgrades confirmation; effects and trail extension run once.
        if (!isAlive) { if (serverConfirmed) crashConfirmed = true; return; }
        isAlive = false;
        LocalAlive = false;
        crashConfirmed = serverConfirmed;
        localCrashTime = Time.time;
        BoostIntensity = 0f;
        CrashBurst.Spawn(transform.position, aliveColor);
        // Hides the bike instead of destroying it, so ReviveLocally and ResetForRound can show it
        // again.
        cachedRenderer.enabled = false;
        ExtendTrailToImpact();
    }

    // YOU CRASHED! waits out the explosion, then fades in — the explosion
    // is the crash feedback on its own; the text is just confirmation.
    private void UpdateCrashText()
    {
        if (gameOverText == null || gameOverLabel == null) return;
        if (NetworkManager.CurrentGameState != "PLAYING")
        {
            if (gameOverText.activeSelf) gameOverText.SetActive(false);
            return;
        }
        float sinceCrash = Time.time - localCrashTime;
        if (sinceCrash < CrashTextDelay) return;
        if (!gameOverText.activeSelf) gameOverText.SetActive(true);
        Color c = gameOverLabel.color;
        // Alpha ramps 0 to 1 from 0.8 s to 1.2 s after the crash.
        c.a = Mathf.Clamp01((sinceCrash - CrashTextDelay) / CrashTextFade);
        gameOverLabel.color = c;
    }

    // Lengthen the cut trail up to what we hit: the recorded impact point if the
    // ray test found one, otherwise the nearest crossing edge from the server's trails.
    private void ExtendTrailToImpact()
    {
        if (!extendTrailToImpact || currentTrail == null) return;
        Vector3 dir = currentTrail.transform.forward;
        float len = hasImpactPoint
            ? Vector3.Dot(impactPoint - lastTurnPos, dir)
            : FindServerImpactLength(dir);
        // No hit found or an impact behind the corner: leave the trail as cut.
        if (len <= 0f) return;

        Vector3 tipPos = lastTurnPos + dir * len;
        tipPos.x = Mathf.Clamp(tipPos.x, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);
        tipPos.z = Mathf.Clamp(tipPos.z, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);
        len = Mathf.Max(0f, Vector3.Dot(tipPos - lastTurnPos, dir));
        currentTrail.transform.position = lastTurnPos + dir * (len / 2f);
        currentTrail.transform.localScale = new Vector3(0.1f, trailHeight, len);
    }

    // Distance from the last turn to the nearest trail edge crossing our line just
    // ahead of our trail's tip, stopping 0.05 short of it; -1 when there is none.
    private float FindServerImpactLength(Vector3 dir)
    {
        var players = NetworkManager.ServerPlayers;
        if (players == null) return -1f;
        float bodyLen = currentTrail.transform.localScale.z;

        // Trails are axis-aligned; this picks the world axis we travel along.
        bool moveAlongX = Mathf.Abs(dir.x) > 0.5f;
        float along0 = moveAlongX ? lastTurnPos.x : lastTurnPos.z;
        float perp0 = moveAlongX ? lastTurnPos.z : lastTurnPos.x;
        float sign = moveAlongX ? Mathf.Sign(dir.x) : Mathf.Sign(dir.z);

        float best = float.MaxValue;
        foreach (var p in players)
        {
            if (p.corners == null || p.corners.Length == 0) continue;
            for (int i = 0; i <= p.corners.Length - 1; i++)
            {
                Vector2 from = p.corners[i];
                // The last edge runs from the final corner to the player's current position, i.e.
                // their growing trail.
                Vector2 to = i < p.corners.Length - 1 ? p.corners[i + 1] : p.pos;
                // Only edges that cross our heading can stop us.
                if (Mathf.Abs(from.y - to.y) < 0.001f != moveAlongX)
                {
                    float e = ((moveAlongX ? from.x : from.y) - along0) * sign - 0.05f;
                    // Only edges from just behind the tip to 3 units ahead count, so distant walls
                    // don't stretch the trail.
                    if (e > bodyLen - 0.1f && e <= bodyLen + 3f)
                    {
                        float pMin = Mathf.Min(moveAlongX ? from.y : from.x, moveAlongX ? to.y : to.x) - 0.05f;
                        float pMax = Mathf.Max(moveAlongX ? from.y : from.x, moveAlongX ? to.y : to.x) + 0.05f;
                        if (perp0 >= pMin && perp0 <= pMax && e < best)
                        {
                            best = e;
                        }
                    }
                }
            }
        }
        // float.MaxValue left means no edge qualified.
        if (best == float.MaxValue) return -1f;
        return best;
    }

    // Undo a local crash the server never confirmed: restore the bike at the
    // server's position, heading and speed, and start a fresh trail.
    private void ReviveLocally(ServerPlayer self)
    {
        isAlive = true;
        LocalAlive = true;
        cachedRenderer.enabled = true;
        BikeColor.Tint(bikeMaterial, aliveColor);
        if (gameOverText != null) gameOverText.SetActive(false);
        transform.position = new Vector3(self.pos.x, 0.5f, self.pos.y);
        transform.rotation = Quaternion.Euler(0, Mathf.Atan2(self.dir.x, self.dir.y) * Mathf.Rad2Deg, 0);
        currentSpeed = self.speed;
        // currentTrail still points at the cut trail, so the new one starts projected along it
        // from the last turn.
        SpawnTrail();
    }

    private ServerPlayer FindSelf()
    {
        var players = NetworkManager.ServerPlayers;
        if (players != null)
            foreach (var p in players)
                if (p.id == NetworkManager.Instance.myPlayerId) return p;
        return null;
    }

    // Non-blocking reset on return to lobby (no scene reload, no main thread block)
    private void ResetForRound()
    {
        isAlive = true;
        LocalAlive = true;
        crashConfirmed = false;
        hasSnappedToSpawn = false;

        // Pull the server's fresh spawn position at once instead of waiting for COUNTDOWN.
        var self = FindSelf();
        if (self != null)
        {
            transform.position = new Vector3(self.pos.x, 0.5f, self.pos.y);
            transform.rotation = Quaternion.Euler(0, Mathf.Atan2(self.dir.x, self.dir.y) * Mathf.Rad2Deg, 0);
        }

        currentSpeed = baseSpeed;
        // Cleared before destroying so SpawnTrail starts fresh at the next spawn rather than
        // projecting from a destroyed trail.
        currentTrail = null;
        previousTrail = null;

        foreach (var t in spawnedTrails)
            if (t != null) Destroy(t);
        spawnedTrails.Clear();

        cachedRenderer.enabled = true;
        BikeColor.Tint(bikeMaterial, aliveColor);
        if (gameOverText != null) gameOverText.SetActive(false);
    }

    // Deterministic collision handling (on entry to catch immediate head-on trail collisions)
    void OnTriggerEnter(Collider other)
    {
        HandleObstacleContact(other);
    }

    void OnTriggerStay(Collider other)
    {
        HandleObstacleContact(other);
    }

    private void HandleObstacleContact(Collider other)
    {
        if (!isAlive) return;
        if (NetworkManager.CurrentGameState != "PLAYING") return;
        if (!other.CompareTag("Obstacle")) return;

        // Ignore contact with our own active trails
        if (other.gameObject == currentTrail || other.gameObject == previousTrail)
        {
            return;
        }

        // Only contact ahead of the nose counts: cast a short ray along our heading
        // against the collider and record where it hits.
        Ray ray = new Ray(transform.position - transform.forward * 0.1f, transform.forward);
        // Side swipes along a wall miss this ray and are not crashes.
        if (!other.Raycast(ray, out RaycastHit rayHit, 1.5f)) return;
        impactPoint = rayHit.point;
        hasImpactPoint = true;
        CrashLocally(serverConfirmed: false);
    }
}
