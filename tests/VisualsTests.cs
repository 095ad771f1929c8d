/*
 * Checks the scene's visual components once the engine loop has run: the floor grid texture, the
 * four arena walls built from the floor's material, the BikeColor material helpers, crash particle
 * bursts, and menu rows. Arena builds the shared floor setup with a 64-pixel texture, and Frames
 * advances the loop so each component's start-up work runs before its results are read. Children
 * and Row are small helpers: one lists the built walls, the other assembles a minimal MenuRow.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class VisualsTests : SceneTest
{
    /// <summary>
    /// Without a material, the test exercises the generator's path that leaves arenaMaterial unset.
    /// </summary>
    static GameObject Arena(bool withMaterial)
    {
        GameObject arena = new GameObject("Arena");
        GridTextureGenerator floor = arena.AddComponent<GridTextureGenerator>();
        floor.textureSize = 64;
        floor.lineWidth = 4;
        // A blue of 0.5 reads back as 128 in Color32 (0.5 × 255 = 127.5, rounded up).
        floor.backgroundColor = new Color(0f, 0f, 0.5f);
        if (withMaterial) floor.arenaMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        return arena;
    }

    [Fact]
    public void GridTextureHasLinesAtTheTileEdgesAndTiling()
    {
        GridTextureGenerator floor = Arena(true).GetComponent<GridTextureGenerator>();
        Frames(1);
        Texture2D texture = floor.arenaMaterial.GetTexture("_BaseMap");
        Color32[] pixels = texture.GetPixels32();
        // Pixels are indexed as row × 64 + column; row 3 lies inside a 4-pixel band along the
        // bottom edge (rows 0 to 3).
        Assert.Equal(255, pixels[3 * 64 + 30].r);       // bottom band
        // Column 60 falls in the last four columns (60 to 63), the band along the right edge.
        Assert.Equal(255, pixels[30 * 64 + 60].r);      // right band
        Assert.Equal(0, pixels[30 * 64 + 30].r);        // background inside
        Assert.Equal(128, pixels[30 * 64 + 30].b);
        Assert.Equal(50f, floor.arenaMaterial.GetTextureScale("_BaseMap").x);

        GridTextureGenerator bare = Arena(false).GetComponent<GridTextureGenerator>();
        Frames(1);
        Assert.Null(bare.arenaMaterial);
    }

    [Fact]
    public void WallsFaceTheCentreInTheFloorColourAndFadeUpward()
    {
        GameObject arena = Arena(true);
        ArenaWalls walls = arena.AddComponent<ArenaWalls>();
        // One frame lets both the grid generator and the walls build before the children are read.
        Frames(1);
        Transform[] built = Children(arena);
        Assert.Equal(4, built.Length);
        Material shared = built[0].GetComponent<MeshRenderer>().sharedMaterial;
        foreach (Transform wall in built)
        {
            Vector3 p = wall.position;
            // Each wall sits 150 out on one axis, so for a wall at (0, y, -150) the larger of |x|
            // and |z| is 150.
            Assert.Equal(150f, Mathf.Max(Mathf.Abs(p.x), Mathf.Abs(p.z)), 3);
            // The quad's normal points back toward the centre.
            Assert.True(Vector3.Dot(wall.forward, -p.normalized) > 0.99f);
            // All four walls must share one material and one mesh instead of each getting a copy.
            Assert.Same(shared, wall.GetComponent<MeshRenderer>().sharedMaterial);
            Assert.Same(built[0].GetComponent<MeshFilter>().sharedMesh, wall.GetComponent<MeshFilter>().sharedMesh);
        }
        Assert.Equal("Universal Render Pipeline/Unlit", shared.shader.name);
        // The wall colour matches the floor background's 0.5 blue.
        Assert.Equal(0.5f, shared.GetColor("_BaseColor").b);
        Color32[] fade = shared.GetTexture("_BaseMap").GetPixels32();
        Assert.Equal(255, fade[0].a);
        // The index is truncated by the int cast, so this is the last pixel counted as fully
        // solid.
        Assert.Equal(255, fade[(int)(255 * walls.solidFraction)].a);
        // Pixel 180 has to lie in the fade between solid and clear, which the test assumes is
        // above 255 × solidFraction.
        Assert.True(fade[180].a < 255 && fade[180].a > 0);
        Assert.Equal(0, fade[255].a);
    }

    [Fact]
    public void WallsFallBackToLitAndAreSkippedWithoutEither()
    {
        // Removing the Unlit shader from includedInBuild makes it unavailable, so the walls must
        // fall back to Lit.
        Shader.includedInBuild.Remove("Universal Render Pipeline/Unlit");
        GameObject lit = Arena(true);
        lit.AddComponent<ArenaWalls>();
        Frames(1);
        Transform[] built = Children(lit);
        Assert.Equal("Universal Render Pipeline/Lit", built[0].GetComponent<MeshRenderer>().sharedMaterial.shader.name);

        Shader.includedInBuild.Remove("Universal Render Pipeline/Lit");
        GameObject none = Arena(true);
        none.AddComponent<ArenaWalls>();
        Frames(1);
        // With neither shader available, no walls are built.
        Assert.Empty(Children(none));
    }

    [Fact]
    public void BikeColorUnpacksTintsAndSwitchesTranslucency()
    {
        // The top byte 0x7F does not carry into alpha, which comes out 1; the lower bytes give
        // 255, 136 and 0.
        Color orange = BikeColor.FromInt(0x7FFF8800);
        Assert.Equal(new Color32(255, 136, 0, 255).g, ((Color32)orange).g);
        Assert.Equal(1f, orange.a);
        Assert.Equal(0f, orange.b);

        Material m = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        BikeColor.SetTranslucent(m, 0.35f);
        // Tinting keeps the 0.35 alpha set just before, and the emission is the colour times 2, so
        // red is 2.
        BikeColor.Tint(m, orange, 2f);
        Assert.Equal(0.35f, m.color.a, 3);
        Assert.Equal(1f, m.color.r);
        Assert.Equal(2f, m.GetColor("_EmissionColor").r);
        Assert.Equal("Transparent", m.GetTag("RenderType"));
        Assert.True(m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));

        // Switching to opaque restores alpha 1, keeps the red channel, and sets renderQueue back
        // to -1.
        BikeColor.SetOpaque(m);
        Assert.Equal(1f, m.color.a);
        Assert.Equal(1f, m.color.r);
        Assert.Equal(-1, m.renderQueue);
        Assert.False(m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"));
        // Without an intensity argument, Tint scales emission by GlowIntensity, so white's green
        // equals it.
        BikeColor.Tint(m, Color.white);
        Assert.Equal(1f, m.color.a);
        Assert.Equal(BikeColor.GlowIntensity, m.GetColor("_EmissionColor").g);
    }

    [Fact]
    public void CrashBurstClampsBurstsOnceAndCleansUp()
    {
        // The first burst is placed at (400, 0.5, -400) and is expected at x 149.5 and z -149.5.
        CrashBurst.Spawn(new Vector3(400f, 0.5f, -400f), Color.white);
        CrashBurst.Spawn(Vector3.zero, Color.white);
        ParticleSystem[] bursts = EngineLoop.FindAll<ParticleSystem>();
        Assert.Equal(2, bursts.Length);
        Assert.Equal(149.5f, bursts[0].transform.position.x);
        Assert.Equal(-149.5f, bursts[0].transform.position.z);
        Assert.Equal(90, bursts[0].emission.bursts[0].count);
        Assert.Single(bursts[0].emission.bursts);
        Assert.True(bursts[0].isPlaying);
        // Both bursts hold the same object in collision plane 4.
        Assert.Same(bursts[0].collision.planes[4], bursts[1].collision.planes[4]);
        Assert.NotNull(bursts[0].collision.planes[4]);

        // After 230 frames both bursts still exist; by 250 they have been destroyed.
        Frames(230);
        Assert.Equal(2, EngineLoop.FindAll<ParticleSystem>().Length);
        Frames(20);
        Assert.Empty(EngineLoop.FindAll<ParticleSystem>());
    }

    [Fact]
    public void MenuRowsFollowSelectionAndForwardNavigation()
    {
        EventSystem events = new GameObject("EventSystem").AddComponent<EventSystem>();
        MenuRow first = Row("First"), second = Row("Second");
        string called = "";
        first.onLeft = () => called += "L";
        first.onRight = () => called += "R";
        first.onCancel = () => called += "C";

        events.SetSelectedGameObject(first.gameObject);
        Assert.Equal(">", first.pointer.text);
        Assert.Equal(MenuRow.SelectedColor.r, first.texts[0].color.r);
        events.SetSelectedGameObject(second.gameObject);
        Assert.Equal("", first.pointer.text);
        Assert.Equal(MenuRow.UnselectedColor.r, first.texts[0].color.r);
        first.OnPointerEnter(new PointerEventData(events));
        Assert.True(first.IsSelected);
        Assert.False(second.IsSelected);

        // Only Left and Right reach handlers; Up calls nothing, so the string stays "LRC".
        first.OnMove(new AxisEventData(events) { moveDir = MoveDirection.Left });
        first.OnMove(new AxisEventData(events) { moveDir = MoveDirection.Right });
        first.OnMove(new AxisEventData(events) { moveDir = MoveDirection.Up });
        first.OnCancel(new BaseEventData(events));
        Assert.Equal("LRC", called);

        // Disabling the row clears its selection and its pointer.
        first.enabled = false;
        Assert.False(first.IsSelected);
        Assert.Equal("", first.pointer.text);
    }

    /// <summary>
    /// Returns only direct children, in sibling order, which is the order the wall checks compare
    /// against built[0].
    /// </summary>
    static Transform[] Children(GameObject parent)
    {
        Transform[] children = new Transform[parent.transform.childCount];
        for (int i = 0; i < children.Length; i++) children[i] = parent.transform.GetChild(i);
        return children;
    }

    /// <summary>
    /// The row gets a pointer and a single label, so the colour checks read texts[0].
    /// </summary>
    static MenuRow Row(string name)
    {
        GameObject go = new GameObject(name);
        MenuRow row = go.AddComponent<MenuRow>();
        row.pointer = new GameObject("Pointer").AddComponent<TextMeshProUGUI>();
        row.texts = new[] { new GameObject("Label").AddComponent<TextMeshProUGUI>() };
        return row;
    }
}
