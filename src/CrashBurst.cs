using UnityEngine;

// One burst of shards for every crash that happens,
// whether it's your own or a remote player's
public static class CrashBurst
{
    static Transform[] planes;

    public const float ArenaHalfSize = 150f;

    static Transform[] GetPlanes()
    {
        // Checks element 0 as well as the array so the planes are rebuilt if their root was
        // destroyed.
        if (planes != null && planes[0] != null) return planes;

        GameObject root = new GameObject("CrashBurstPlanes");
        // Kept across scene loads because the static array would otherwise hold destroyed
        // transforms.
        Object.DontDestroyOnLoad(root);
        planes = new Transform[5];
        // Floor plane, then four wall planes rotated so their up axis faces the arena centre. The
        // five fill the particle collision plane slots.
        planes[0] = MakePlane(root, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f));
        planes[1] = MakePlane(root, new Vector3(0f, 0f, -ArenaHalfSize), new Vector3(90f, 0f, 0f));
        planes[2] = MakePlane(root, new Vector3(0f, 0f, ArenaHalfSize), new Vector3(-90f, 0f, 0f));
        planes[3] = MakePlane(root, new Vector3(-ArenaHalfSize, 0f, 0f), new Vector3(0f, 0f, -90f));
        planes[4] = MakePlane(root, new Vector3(ArenaHalfSize, 0f, 0f), new Vector3(0f, 0f, 90f));
        return planes;
    }

    static Transform MakePlane(GameObject root, Vector3 position, Vector3 euler)
    {
        GameObject plane = new GameObject("Plane");
        plane.transform.SetParent(root.transform, false);
        plane.transform.position = position;
        plane.transform.rotation = Quaternion.Euler(euler);
        return plane.transform;
    }

    // Spawns a self-contained, self-destructing shard burst at the given position
    public static void Spawn(Vector3 position, Color color)
    {
        // Never spawn outside the wall planes' play area
        position.x = Mathf.Clamp(position.x, -ArenaHalfSize + 0.5f, ArenaHalfSize - 0.5f);
        position.z = Mathf.Clamp(position.z, -ArenaHalfSize + 0.5f, ArenaHalfSize - 0.5f);

        GameObject go = new GameObject("CrashBurst");
        go.transform.position = position;

        ParticleSystem ps = go.AddComponent<ParticleSystem>();
        // A freshly added ParticleSystem may start playing on defaults. Stopping first lets
        // main.duration and other settings be changed before Play.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.duration = 0.1f;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(1.8f, 3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(6f, 16f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        // Heavier than feathers — a thrown-up shard, not a floating paper airplane
        main.gravityModifier = new ParticleSystem.MinMaxCurve(2.5f);
        main.maxParticles = 120;
        // Random between the player's colour and a darker shade of it
        main.startColor = new ParticleSystem.MinMaxGradient(color, Color.Lerp(color, Color.black, 0.45f));

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
        // Everything comes from one burst of 90 at time zero. maxParticles of 120 leaves headroom
        // so the burst is never cut short.
        emission.SetBursts(new ParticleSystem.Burst[] { new ParticleSystem.Burst(0f, 90) });

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.4f;

        ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-12f, 12f);

        Transform[] planesForCollision = GetPlanes();
        ParticleSystem.CollisionModule col = ps.collision;
        col.enabled = true;
        col.type = ParticleSystemCollisionType.Planes;
        for (int i = 0; i < planesForCollision.Length; i++)
        {
            col.SetPlane(i, planesForCollision[i]);
        }
        col.bounce = new ParticleSystem.MinMaxCurve(0.25f);
        col.dampen = new ParticleSystem.MinMaxCurve(0.6f);
        // Keeps lifetime at full on every bounce — shards linger and glide along
        // the wall/floor rather than vanishing the instant they touch down
        col.lifetimeLoss = new ParticleSystem.MinMaxCurve(0f);

        // Fades the shards out over the latter half of their (1.8-3s) lifetime,
        // holding steady until then
        ParticleSystem.ColorOverLifetimeModule colorOverLifetime = ps.colorOverLifetime;
        colorOverLifetime.enabled = true;
        Gradient fade = new Gradient();
        fade.SetKeys(
            new GradientColorKey[] {
                new GradientColorKey(Color.white, 0f),
                new GradientColorKey(Color.white, 1f)
            },
            new GradientAlphaKey[] {
                // Pops in fast — shards don't gradually appear, they just show up
                // and hold full until the fade has barely started
                new GradientAlphaKey(1f, 0f),
                new GradientAlphaKey(1f, 0.55f),
                new GradientAlphaKey(0f, 1f)
            }
        );
        colorOverLifetime.color = fade;

        ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
        Shader urpParticleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit");
        if (urpParticleShader != null)
        {
            // Must be transparent for the fade to actually render - opaque materials
            // ignore per-particle alpha entirely
            Material shardMaterial = new Material(urpParticleShader);
            shardMaterial.SetColor("_BaseColor", Color.white);
            shardMaterial.SetFloat("_Surface", 1);
            shardMaterial.SetOverrideTag("RenderType", "Transparent");
            shardMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
            shardMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            shardMaterial.SetFloat("_ZWrite", 0);
            shardMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            shardMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
            renderer.material = shardMaterial;
            Object.Destroy(shardMaterial, 4f);
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        ps.Play();
        // 4 seconds outlasts the longest 3s lifetime plus the 0.1s duration, so no live shards are
        // removed.
        Object.Destroy(go, 4f);
    }
}
