using UnityEngine;

// Single source of truth for bike tinting and ghost translucency, shared by
// the local player, remote players and the round-end ghost overlay so the
// look is identical everywhere. Works off URP surface properties.
public static class BikeColor
{
    public const float GlowIntensity = 4f;
    static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");

    /// <summary>
    /// Example: 0x00FF8800 gives orange with alpha 255. Bits above the low 24 are ignored.
    /// </summary>
    public static Color FromInt(int value)
    {
        // Alpha is forced opaque — the value carries only RRGGBB, where a
        // naive Color32 unpack treats the leading 0x00 as alpha and renders
        // the player as invisible
        return new Color32(
            (byte)((value >> 16) & 0xFF),
            (byte)((value >> 8) & 0xFF),
            (byte)(value & 0xFF),
            255);
    }

    public static void Tint(Material material, Color color, float glow = GlowIntensity)
    {
        // Preserve any current opacity while changing hue, so ghost mode
        // survives colour assignment (glow writes _EmissionColor, untouched)
        color.a = material.color.a;
        material.color = color;
        // Emission is scaled by glow, so the default of 4 pushes it into HDR range, which a bloom
        // pass can pick up.
        material.SetColor(EmissionColorId, color * glow);
    }

    /// <summary>
    /// alpha is written into material.color only. Tint later keeps it, so ghost mode and colour
    /// changes can be applied in either order.
    /// </summary>
    public static void SetTranslucent(Material material, float alpha)
    {
        material.SetFloat("_Surface", 1);                 // URP lit: Transparent
        material.SetOverrideTag("RenderType", "Transparent");
        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetFloat("_ZWrite", 0);
        material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
        Color c = material.color;
        c.a = alpha;
        material.color = c;
    }

    public static void SetOpaque(Material material)
    {
        material.SetFloat("_Surface", 0);                 // Opaque
        material.SetOverrideTag("RenderType", "Opaque");
        material.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
        material.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.Zero);
        material.SetFloat("_ZWrite", 1);
        material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
        // -1 makes the material fall back to its shader's own render queue.
        material.renderQueue = -1;
        Color c = material.color;
        c.a = 1f;
        material.color = c;
    }
}
