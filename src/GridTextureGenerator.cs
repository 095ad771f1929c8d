/*
 * Paints a square texture whose outer lineWidth pixels on every edge take lineColor and whose
 * inside takes backgroundColor. It then tiles that texture across arenaMaterial's base map.
 * Neighbouring tiles' borders meet, so each visible grid line is two borders wide, 32 of every 512
 * pixels by default.
 */
using UnityEngine;

public class GridTextureGenerator : MonoBehaviour
{
    [Header("Texture Settings")]
    public int textureSize = 512;
    public int lineWidth = 16;
    public Color backgroundColor = new Color(0f, 0f, 0.067f);
    public Color lineColor = Color.white;
    public Vector2 tiling = new Vector2(50, 50);

    public Material arenaMaterial;

    void Start()
    {
        // Without an assigned material nothing is generated.
        if (arenaMaterial == null) return;
        Texture2D gridTexture = new Texture2D(textureSize, textureSize, TextureFormat.RGBA32, false);
        Color32 linePixel = lineColor;
        Color32 bgPixel = backgroundColor;
        Color32[] pixels = new Color32[textureSize * textureSize];

        for (int y = 0; y < textureSize; y++)
        {
            // Rows inside the top or bottom band are line rows across their whole width.
            bool isHorizontalLine = (y < lineWidth || y >= textureSize - lineWidth);
            int rowOffset = y * textureSize;
            for (int x = 0; x < textureSize; x++)
            {
                bool isLinePixel = isHorizontalLine || x < lineWidth || x >= textureSize - lineWidth;
                pixels[rowOffset + x] = isLinePixel ? linePixel : bgPixel;
            }
        }

        gridTexture.SetPixels32(pixels);
        gridTexture.Apply();

        arenaMaterial.SetTexture("_BaseMap", gridTexture);
        arenaMaterial.SetTextureScale("_BaseMap", tiling);
    }
}
