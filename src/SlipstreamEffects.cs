using UnityEngine;

/// Visual-only exhaust effects for the local bike, driven in LateUpdate from
/// PlayerMovement.BoostIntensity (0..1): a roll wobble while boosting and a
/// spark spray on the side facing a nearby trail wall. Everything, including
/// the particle material and its texture, is built from script at Play time.
public class SlipstreamEffects : MonoBehaviour
{
    [Header("Wobble")]
    [Tooltip("Max roll wobble in degrees at full boost")]
    public float wobbleDegrees = 7f;
    public float wobbleFrequency = 18f;

    [Header("Sparks — emission")]
    public float sparksPerSecond = 160f;
    [Tooltip("Cone spread of the spray, degrees")]
    public float sparkConeAngle = 20f;
    [Tooltip("Min/max launch speed")]
    public Vector2 sparkSpeed = new Vector2(4f, 9f);
    [Tooltip("Min/max lifetime, seconds")]
    public Vector2 sparkLifetime = new Vector2(0.15f, 0.4f);
    public float sparkGravity = 1.2f;

    [Header("Sparks — look")]
    [Tooltip("Min/max size at full growth")]
    public Vector2 sparkSize = new Vector2(0.06f, 0.18f);
    [Tooltip("Fraction of the start size a spark is born at")]
    [Range(0.01f, 1f)] public float sparkBirthScale = 0.15f;
    [Tooltip("Fraction of lifetime spent growing; the fade-out begins here")]
    [Range(0.05f, 0.95f)] public float sparkGrowTime = 0.35f;
    [Tooltip("How stretched each streak is along its velocity")]
    public float sparkStretch = 5f;
    public Color sparkColorHot = new Color(1f, 0.95f, 0.70f);
    public Color sparkColorCool = new Color(1f, 0.55f, 0.10f);

    private ParticleSystem sparks;
    private Transform sparksTransform;
    private Material sparkMat;

    void Start()
    {
        BuildSparks();
        ApplySparkSettings();
    }

    void OnValidate()
    {
        // Live-tune the settings in play mode.
        if (Application.isPlaying && sparks != null) ApplySparkSettings();
    }

    void LateUpdate()
    {
        // Gate on game state too, so the sparks stop outside a running match.
        float b = PlayerMovement.BoostIntensity;
        // The 0.02 threshold ignores float noise around base speed.
        bool boosting = b > 0.02f && NetworkManager.CurrentGameState == "PLAYING";

        float bank = 0f;
        if (boosting)
        {
            // Two Perlin noise layers at different rates: a single one reads as mechanical.
            float n1 = Mathf.PerlinNoise(Time.time * wobbleFrequency, 0.37f) * 2f - 1f;
            float n2 = Mathf.PerlinNoise(Time.time * wobbleFrequency * 2.3f, 7.7f) * 2f - 1f;
            // Weights 0.7 + 0.3 keep the combined noise within ±1, so the roll never exceeds
            // wobbleDegrees * b.
            bank = (n1 * 0.7f + n2 * 0.3f) * wobbleDegrees * b;
        }
        // Keep the heading, apply the wobble as roll.
        transform.rotation = Quaternion.Euler(0f, transform.eulerAngles.y, bank);

        // Sparks only while boosting alongside a nearby wall, sprayed from that side.
        float side = boosting ? FindWallSide() : 0f;
        var emission = sparks.emission;
        if (side != 0f)
        {
            // Rate 30% of max at the lowest boost, full at b = 1: 48 to 160 sparks/s with
            // defaults.
            emission.rateOverTime = sparksPerSecond * (0.3f + 0.7f * b);
            // Emit from the rear on the wall side, spraying backward, up and toward the wall.
            sparksTransform.localPosition = new Vector3(side * 0.45f, -0.1f, -0.35f);
            sparksTransform.localRotation = Quaternion.LookRotation(new Vector3(side * 0.3f, 0.5f, -1f).normalized);
        }
        else
        {
            emission.rateOverTime = 0f;
        }
    }

    /// Local side (-1 left, +1 right) of the nearest trail edge running parallel
    /// to the bike within 0.9 units beside it, or 0 when there is none.
    private float FindWallSide()
    {
        var players = NetworkManager.ServerPlayers;
        if (players == null) return 0f;
        bool moveAlongX = Mathf.Abs(transform.forward.x) > 0.5f;
        float along = moveAlongX ? transform.position.x : transform.position.z;
        float lat = moveAlongX ? transform.position.z : transform.position.x;
        float bestDist = float.MaxValue;
        float bestSide = 0f;
        foreach (var p in players)
        {
            if (p.corners == null || p.corners.Length == 0) continue;
            for (int i = 0; i <= p.corners.Length - 1; i++)
            {
                Vector2 from = p.corners[i];
                Vector2 to = i < p.corners.Length - 1 ? p.corners[i + 1] : p.pos;
                // Only edges parallel to our heading.
                if (Mathf.Abs(from.y - to.y) < 0.001f != moveAlongX) continue;
                float eLat = moveAlongX ? from.y : from.x;
                float eStart = moveAlongX ? from.x : from.y;
                float eEnd = moveAlongX ? to.x : to.y;
                // The 0.5 margin still counts walls just before or after the bike's span.
                if (along < Mathf.Min(eStart, eEnd) - 0.5f || along > Mathf.Max(eStart, eEnd) + 0.5f) continue;
                float d = Mathf.Abs(lat - eLat);
                // d above 0.01 drops an edge we sit on, i.e. our own trail behind us.
                if (d > 0.01f && d <= 0.9f && d < bestDist)
                {
                    bestDist = d;
                    bestSide = Mathf.Sign(eLat - lat);
                }
            }
        }
        if (bestSide == 0f) return 0f;
        // Convert the world-axis side into the bike's local left/right.
        Vector3 outward = moveAlongX ? Vector3.forward : Vector3.right;
        // Flips the sign when the bike faces the negative axis, so +1 always means the bike's
        // right.
        return bestSide * Mathf.Sign(Vector3.Dot(transform.right, outward));
    }

    private void BuildSparks()
    {
        GameObject fx = new GameObject("SlipstreamSparks");
        // worldPositionStays false keeps the emitter at the bike's local origin until LateUpdate
        // places it.
        fx.transform.SetParent(transform, worldPositionStays: false);
        sparksTransform = fx.transform;
        sparks = fx.AddComponent<ParticleSystem>();

        var main = sparks.main;
        // World simulation: the spray fans out and lags behind the bike
        // instead of moving with it.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 300;

        var emission = sparks.emission;
        emission.rateOverTime = 0f;

        var shape = sparks.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.radius = 0.03f;

        var pr = fx.GetComponent<ParticleSystemRenderer>();
        pr.renderMode = ParticleSystemRenderMode.Stretch;
        pr.velocityScale = 0.08f;
        pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        // Shader.Find only finds shaders that are included in the build.
        Shader unlit = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        // Returning here leaves the sparks with no material set, while the bike and wobble are
        // unaffected.
        if (unlit == null)
        {
            Debug.LogError("SlipstreamEffects: URP Particles/Unlit shader missing from build — add it to Always Included Shaders.");
            return;
        }

        sparkMat = new Material(unlit);
        sparkMat.SetTexture("_BaseMap", BuildSoftSparkTexture());
        // HDR overshoot keeps the core white-hot.
        sparkMat.SetColor("_BaseColor", Color.white * 2f);
        sparkMat.SetFloat("_Surface", 1f);          // Transparent
        sparkMat.SetOverrideTag("RenderType", "Transparent");
        sparkMat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        // Additive blending: overlapping sparks brighten instead of covering one another.
        sparkMat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One); // additive — glow
        sparkMat.SetFloat("_ZWrite", 0f);
        sparkMat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        sparkMat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        pr.material = sparkMat;
    }

    // The runtime material and its texture are assets: destroying the bike does not free them.
    void OnDestroy()
    {
        if (sparkMat == null) return;
        Destroy(sparkMat.GetTexture("_BaseMap"));
        Destroy(sparkMat);
    }

    private void ApplySparkSettings()
    {
        var main = sparks.main;
        // Each pair is a random-between-two-constants range, x as minimum.
        main.startLifetime = new ParticleSystem.MinMaxCurve(sparkLifetime.x, sparkLifetime.y);
        main.startSpeed = new ParticleSystem.MinMaxCurve(sparkSpeed.x, sparkSpeed.y);
        main.startSize = new ParticleSystem.MinMaxCurve(sparkSize.x, sparkSize.y);
        main.startColor = new ParticleSystem.MinMaxGradient(sparkColorHot, sparkColorCool);
        main.gravityModifier = sparkGravity;

        var shape = sparks.shape;
        shape.angle = sparkConeAngle;

        // Grow-then-fade: a streak eases in from sparkBirthScale to full size
        // by sparkGrowTime and keeps that size to the end.
        var sol = sparks.sizeOverLifetime;
        sol.enabled = true;
        var sizeCurve = new AnimationCurve(
            new Keyframe(0f, sparkBirthScale),
            new Keyframe(sparkGrowTime, 1f),
            new Keyframe(1f, 1f));
        // The curve multiplies start size, so 1 means full startSize.
        sol.size = new ParticleSystem.MinMaxCurve(1f, sizeCurve);

        var col = sparks.colorOverLifetime;
        col.enabled = true;
        // Opaque at birth, fade starting exactly when the size easing tops
        // out (sparkGrowTime): full size AND alpha between them.
        Gradient g = new Gradient();
        g.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, sparkGrowTime), new GradientAlphaKey(0f, 1f) });
        col.color = g;

        sparks.GetComponent<ParticleSystemRenderer>().lengthScale = sparkStretch;
    }

    /// Soft round dot, white with a radial alpha falloff.
    private Texture2D BuildSoftSparkTexture()
    {
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        tex.wrapMode = TextureWrapMode.Clamp;
        var pixels = new Color32[size * size];
        // 31.5 for 64, so d reaches 0 at the edge midpoints and corners stay fully transparent.
        float center = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Normalized to -1..1 from the center.
                float dx = (x - center) / center, dy = (y - center) / center;
                float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                d *= d; // squared falloff: a hot core with a long soft tail
                pixels[y * size + x] = new Color(1f, 1f, 1f, d);
            }
        }
        tex.SetPixels32(pixels);
        tex.Apply();
        return tex;
    }
}
