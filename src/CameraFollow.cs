using UnityEngine;

/// <summary>
/// Drives the main camera through four modes: first person in labyrinth, orbit on GAME_OVER, a
/// pulled-back chase view after the local player dies, and the normal chase view.
/// </summary>
public class CameraFollow : MonoBehaviour
{
    public Transform player;
    public float followDistance = 18f;
    public float followHeight = 8f;

    Vector3 currentVelocity = Vector3.zero;
    public float smoothTime = 0.1f;

    [Tooltip("Camera shake amplitude at full slipstream boost")]
    public float boostShake = 0.25f;

    [Header("Death & round end")]
    [Tooltip("How much further back/up the camera sits after we crash")]
    public float deathPullback = 1.7f;
    [Tooltip("Slow victory/draw orbit around the vehicle, degrees per second")]
    public float orbitSpeed = 40f;
    public float orbitDistance = 13f;
    public float orbitHeight = 6f;

    Vector3 lastPlayerPos;
    bool hasTrackedPlayer = false;

    // Position smoothing, shared by the chase cam and the orbit so the eased
    // angle drives a smooth ground track instead of a per-frame recompute
    Vector3 smoothedPos;
    float orbitAngle;
    bool orbiting;

    [Header("Labyrinth (first person)")]
    public float fpForward = 0.55f;
    public float fpHeight = 0.38f;
    public float fpTurnSpeed = 12f;
    [Tooltip("Near clip while in first person — the default 0.3 slices through walls you turn close to")]
    public float fpNearClip = 0.03f;
    [Tooltip("Max rotational shake in degrees at full slipstream boost")]
    public float fpJitterDegrees = 1.6f;
    [Tooltip("Extra field of view at full slipstream boost — sells the speed up close")]
    public float fpBoostFovKick = 12f;

    Camera cam;
    Renderer playerRenderer;
    float defaultNearClip;
    float defaultFov;
    bool fpActive;

    void Awake()
    {
        // Modern GPUs otherwise park in a low performance state between
        // frames — that downclocking read as "lag" after round transitions
        Application.targetFrameRate = 60;
    }

    void LateUpdate()
    {
        if (player == null) return;

        // First person applies only to a live, non-spectating local player in labyrinth during
        // COUNTDOWN or PLAYING. Any other state drops back to the third-person paths.
        bool fp = NetworkManager.GameMode == "labyrinth"
            && (NetworkManager.CurrentGameState == "COUNTDOWN" || NetworkManager.CurrentGameState == "PLAYING")
            && PlayerMovement.LocalAlive
            && NetworkManager.Instance != null && !NetworkManager.Instance.isSpectator;
        // Switching is edge-triggered, so clip plane, FOV and renderer changes happen once per
        // transition, not every frame.
        if (fp != fpActive) SetFirstPerson(fp);

        if (fp)
        {
            FirstPersonUpdate();
            return;
        }

        if (NetworkManager.CurrentGameState == "GAME_OVER")
        {
            OrbitUpdate();
            return;
        }

        // Clearing this makes the next GAME_OVER re-seed the orbit from wherever the camera is
        // then.
        orbiting = false;

        bool dead = !PlayerMovement.LocalAlive && NetworkManager.CurrentGameState == "PLAYING";
        float distScale = dead ? deathPullback : 1f;
        // The death view eases much more slowly (0.7s) than the live chase.
        float smooth = dead ? 0.7f : smoothTime;

        Vector3 desired = player.position
            - player.forward * (followDistance * distScale)
            + Vector3.up * (followHeight * distScale);

        // First frame after spawning/respawning: hard-set instead of SmoothDamp,
        // otherwise the camera visibly sweeps across the arena in the big place moves
        if (!hasTrackedPlayer || (player.position - lastPlayerPos).sqrMagnitude > 100f)
        {
            hasTrackedPlayer = true;
            smoothedPos = desired;
            currentVelocity = Vector3.zero;
        }
        else
        {
            smoothedPos = Vector3.SmoothDamp(smoothedPos, desired, ref currentVelocity, smooth);
        }
        lastPlayerPos = player.position;

        Vector3 shake = Vector3.zero;
        float boost = PlayerMovement.BoostIntensity;
        if (boost > 0.02f)
        {
            float t = Time.time * 22f;
            shake = new Vector3(Mathf.PerlinNoise(t, 1.3f) - 0.5f, Mathf.PerlinNoise(t, 9.2f) - 0.5f, 0f)
                * (boostShake * boost);
        }

        // Shake is rotated into camera space, so it moves the view sideways and up on screen
        // rather than along world axes.
        transform.position = smoothedPos + transform.rotation * shake;
        transform.LookAt(player);
    }

    void OrbitUpdate()
    {
        if (!orbiting)
        {
            orbiting = true;
            // Start exactly where the camera stopped, at whatever distance it ended up
            smoothedPos = transform.position;
            currentVelocity = Vector3.zero;
            Vector3 toCam = transform.position - player.position;
            toCam.y = 0f;
            // Atan2(x, z) matches Quaternion.Euler yaw about Vector3.forward, so the orbit begins
            // at the camera's current bearing. A camera directly above the player falls back to 0.
            orbitAngle = toCam.sqrMagnitude > 0.01f
                ? Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg
                : 0f;
            // Forces a snap when the chase view resumes after the orbit.
            hasTrackedPlayer = false;
        }

        orbitAngle += orbitSpeed * Time.deltaTime;
        Vector3 offset = Quaternion.Euler(0f, orbitAngle, 0f) * Vector3.forward * orbitDistance;
        Vector3 target = player.position + offset + Vector3.up * orbitHeight;
        // Eased angle -> eased position: the swing settles instead of jumping
        // to a new arc point
        smoothedPos = Vector3.SmoothDamp(smoothedPos, target, ref currentVelocity, 0.35f);
        transform.position = smoothedPos;
        transform.LookAt(player);

        lastPlayerPos = player.position;
    }

    void FirstPersonUpdate()
    {
        // Eyes ride the visual ship forward (Z-facing glow), flattened so
        // banking and pitch stay on the mesh instead of tilting the view
        Vector3 forward = player.forward;
        forward.y = 0f;
        forward.Normalize();

        Vector3 pos = player.position + forward * fpForward + Vector3.up * fpHeight;

        // Boost positional jitter, scaled down from the chase-cam shake
        float boost = PlayerMovement.BoostIntensity;
        if (boost > 0.02f)
        {
            float t = Time.time * 22f;
            Vector3 shake = new Vector3(Mathf.PerlinNoise(t, 1.3f) - 0.5f, Mathf.PerlinNoise(t, 9.2f) - 0.5f, 0f);
            pos += transform.rotation * (shake * (boostShake * 0.6f * boost));
        }
        transform.position = pos;

        Quaternion target = Quaternion.LookRotation(forward);
        // 1 - exp(-k*dt) gives frame-rate independent smoothing. At 60 fps with speed 12 it closes
        // about 18% of the gap per frame.
        transform.rotation = Quaternion.Slerp(transform.rotation, target,
            1f - Mathf.Exp(-fpTurnSpeed * Time.deltaTime));

        // Engine/turbulence jitter composed on top of the smoothed aim instead
        // of fed into it — layered slow + fast noise on pitch and yaw, with a
        // single roll term
        if (boost > 0.02f)
        {
            float t = Time.time;
            float pitch = (Mathf.PerlinNoise(t * 19f, 3.1f) - 0.5f) + (Mathf.PerlinNoise(t * 43f, 6.4f) - 0.5f) * 0.5f;
            float yaw = (Mathf.PerlinNoise(t * 17f, 11.8f) - 0.5f) + (Mathf.PerlinNoise(t * 39f, 14.2f) - 0.5f) * 0.5f;
            float roll = (Mathf.PerlinNoise(t * 23f, 21.5f) - 0.5f) * 1.6f;
            transform.rotation *= Quaternion.Euler(
                pitch * fpJitterDegrees * boost,
                yaw * fpJitterDegrees * boost,
                roll * fpJitterDegrees * boost);
        }

        if (cam != null)
        {
            float targetFov = defaultFov + fpBoostFovKick * boost;
            cam.fieldOfView = Mathf.Lerp(cam.fieldOfView, targetFov, 1f - Mathf.Exp(-8f * Time.deltaTime));
        }

        // Forces the chase view to snap instead of sweeping from the cockpit position when first
        // person ends.
        hasTrackedPlayer = false;
    }

    void SetFirstPerson(bool on)
    {
        fpActive = on;

        if (cam == null)
        {
            cam = GetComponent<Camera>();
            // Fallback defaults apply only when no Camera component is on this object.
            defaultNearClip = cam != null ? cam.nearClipPlane : 0.3f;
            defaultFov = cam != null ? cam.fieldOfView : 70f;
        }
        if (playerRenderer == null && player != null) playerRenderer = player.GetComponent<Renderer>();

        if (cam != null)
        {
            cam.nearClipPlane = on ? fpNearClip : defaultNearClip;
            if (!on) cam.fieldOfView = defaultFov;
        }

        if (playerRenderer != null)
        {
            // Camera sits inside your own ship — hide it while alive, and
            // bring it back the moment you crash (spectate shows others)
            playerRenderer.enabled = !on && PlayerMovement.LocalAlive;
        }
    }
}
