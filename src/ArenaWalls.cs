/*
 * Builds four see-through walls that fade with height around a square arena at Start. The fill
 * colour comes from the floor's GridTextureGenerator when one sits on the same object. One
 * material and one quad mesh are built once and shared by all four walls. The material samples a
 * white vertical alpha gradient, tinted by wallColor. CreateWall then places and turns each copy
 * of the quad so its face looks inward.
 */
using UnityEngine;

public class ArenaWalls : MonoBehaviour
{
    public float arenaHalfSize = 150f;
    public float wallHeight = 120f;

    [Tooltip("Fallback only — the floor's GridTextureGenerator colour wins when present")]
    public Color wallColor = new Color(0f, 0f, 0.067f);

    [Tooltip("Fraction of the height that stays fully opaque before the fade begins")]
    [Range(0f, 1f)]
    public float solidFraction = 0.4f;

    [Tooltip("Shape of the fade above the solid section (higher = drops off sooner)")]
    public float fadeExponent = 1.5f;

    void Start()
    {
        GridTextureGenerator floor = GetComponent<GridTextureGenerator>();
        // Both components are read from the same GameObject, so the floor colour is only picked up
        // when the two scripts live together.
        if (floor != null)
        {
            wallColor = floor.backgroundColor;
        }

        Shader urpUnlit = Shader.Find("Universal Render Pipeline/Unlit");
        if (urpUnlit == null)
        {
            Debug.LogError("ArenaWalls: URP Unlit shader missing from build — add it to Always Included Shaders. Falling back to Lit.");
            urpUnlit = Shader.Find("Universal Render Pipeline/Lit");
            if (urpUnlit == null)
            {
                // With neither URP shader found, no walls are created at all.
                return;
            }
        }
        Material wallMaterial = new Material(urpUnlit);
        // The gradient texel is white, so _BaseColor alone sets the hue while the texture supplies
        // only the alpha.
        wallMaterial.SetTexture("_BaseMap", BuildGradientTexture());
        wallMaterial.SetColor("_BaseColor", wallColor);

        // Transparent so vertical alpha actually reads — on an opaque surface
        // the alpha channel is ignored and the bottom slab would stay opaque
        wallMaterial.SetFloat("_Surface", 1);
        wallMaterial.SetOverrideTag("RenderType", "Transparent");
        wallMaterial.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        wallMaterial.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        wallMaterial.SetFloat("_ZWrite", 0);
        wallMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // Queue 2950 sits just below the default transparent queue, so the walls draw before other
        // transparent objects that use the default queue.
        wallMaterial.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent - 50;

        Mesh wallMesh = BuildWallMesh(arenaHalfSize * 2f, wallHeight);
        CreateWall(wallMesh, wallMaterial, new Vector3(0, 0, arenaHalfSize), 180f);
        CreateWall(wallMesh, wallMaterial, new Vector3(0, 0, -arenaHalfSize), 0f);
        CreateWall(wallMesh, wallMaterial, new Vector3(arenaHalfSize, 0, 0), -90f);
        CreateWall(wallMesh, wallMaterial, new Vector3(-arenaHalfSize, 0, 0), 90f);
    }

    Texture2D BuildGradientTexture()
    {
        // A 1×256 strip is all the vertical fade needs. Clamp stops the top and bottom rows from
        // blending into each other when v sits at 0 or 1.
        Texture2D texture = new Texture2D(1, 256, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;

        Color32[] pixels = new Color32[256];
        for (int y = 0; y < 256; y++)
        {
            float heightFraction = y / 255f;
            // 0 up to the solid fraction, ramping to 1 at the top
            float l = Mathf.InverseLerp(solidFraction, 1f, heightFraction);
            // Everything below solidFraction keeps l = 0 and alpha 1. With 0.4 and exponent 1.5,
            // row 204 gives l ≈ 0.667 and alpha ≈ 0.33^1.5 ≈ 0.19. The top row reaches 0.
            float alpha = Mathf.Pow(1f - l, fadeExponent);
            pixels[y] = new Color(1f, 1f, 1f, alpha);
        }

        texture.SetPixels32(pixels);
        texture.Apply();
        return texture;
    }

    Mesh BuildWallMesh(float width, float height)
    {
        Mesh mesh = new Mesh();
        float hw = width / 2f;
        mesh.vertices = new Vector3[]
        {
            new Vector3(-hw, 0, 0),
            new Vector3(hw, 0, 0),
            new Vector3(hw, height, 0),
            new Vector3(-hw, height, 0)
        };
        // The winding puts the front face on the +Z side, which matches the +Z normals below.
        mesh.triangles = new int[] { 0, 1, 2, 0, 2, 3 };
        // Bottom edge is 0 so the fade texture lands on the 3D vertical axis
        mesh.uv = new Vector2[]
        {
            new Vector2(0, 0),
            new Vector2(1, 0),
            new Vector2(1, 1),
            new Vector2(0, 1)
        };
        mesh.normals = new Vector3[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
        return mesh;
    }

    void CreateWall(Mesh mesh, Material material, Vector3 position, float yaw)
    {
        GameObject wall = new GameObject("ArenaWall");
        // Passing true and then setting a world position places the walls around the world origin,
        // not around this object's own position.
        wall.transform.SetParent(transform, true);
        wall.transform.position = position;

        // The quad's normal is +Z; each wall's yaw turns that normal
        // towards the arena interior
        wall.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

        MeshFilter filter = wall.AddComponent<MeshFilter>();
        filter.sharedMesh = mesh;

        MeshRenderer meshRenderer = wall.AddComponent<MeshRenderer>();
        meshRenderer.sharedMaterial = material;
        meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }
}
