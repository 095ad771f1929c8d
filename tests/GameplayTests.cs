/*
 * Checks the example scene's bike, trails, opponents, camera and effects in two ways. Online tests
 * play against a running game server through server.Port and wait in real time with Until and
 * Play. Offline tests write NetworkManager's statics (ServerPlayers, CurrentGameState, GameMode)
 * in place of server updates and step the engine at a fixed 1/60 s, with Frames or Ride, so their
 * timings are exact. The local player's report is `me`, and the test rewrites its pos and dir to
 * agree or disagree with the bike. A server position keeps x as x and turns y into the world's z.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class GameplayTests : ServerTest
{
    Example.Scene scene;

    public GameplayTests()
    {
        // PlayerMovement keeps these as statics that outlive a test, so each test starts with no
        // boost and a living local bike; the assembly runs tests one at a time, so no two tests
        // share them at once.
        PlayerMovement.BoostIntensity = 0f;
        PlayerMovement.LocalAlive = true;
    }

    Example.Scene Online()
    {
        scene = Example.BuildScene("localhost:" + server.Port);
        return scene;
    }

    ServerPlayer me;

    /// <summary>The example's scene with no server: the test plays the server's part through the statics.</summary>
    Example.Scene Offline(bool withBike = true)
    {
        // No server is expected on port 1, so only what the test writes to the statics reaches the
        // scene; the id "me" matches the rider built below.
        scene = Example.BuildScene("localhost:1");
        scene.network.myPlayerId = "me";
        scene.bike.enabled = withBike;
        me = Rider("me", 0f, -100f, 0f, 1f);
        NetworkManager.ServerPlayers = new[] { me };
        // One frame of COUNTDOWN before PLAYING lets the scene see a round start as it would
        // online, with the bike placed on the reported spawn at z = -100, heading +z.
        NetworkManager.CurrentGameState = "COUNTDOWN";
        Frames(1);
        NetworkManager.CurrentGameState = "PLAYING";
        return scene;
    }

    static ServerVec2 V(float x, float y) => new ServerVec2 { x = x, y = y };

    /// <summary>
    /// Colour -1 means none chosen, and speed 30 is the server's base speed; corners are earlier
    /// turn points, and the trail's last edge runs from the last corner to pos.
    /// </summary>
    static ServerPlayer Rider(string id, float x, float y, float dx, float dy, params ServerVec2[] corners) =>
        new ServerPlayer { id = id, color = -1, pos = V(x, y), dir = V(dx, dy), alive = true, speed = 30f, corners = corners };

    /// <summary>Frames in which the server's report agrees with the bike, until the bike is hidden.</summary>
    float Ride(float seconds)
    {
        // Stops early once the renderer is off, which is how a crash shows, so the returned engine
        // time is then the moment of the crash.
        for (float t = 0f; t < seconds && BikeRenderer.enabled; t += 1f / 60f)
        {
            // Copies the bike into the report each frame, with forward rounded to an exact axis
            // such as (0, 1), so the report never disagrees with the bike.
            me.pos = V(Bike.position.x, Bike.position.z);
            me.dir = V(Mathf.Round(Bike.forward.x), Mathf.Round(Bike.forward.z));
            EngineLoop.Tick(1f / 60f);
        }
        return Time.time;
    }

    Transform Bike => scene.bike.transform;

    /// <summary>
    /// eulerAngles gives 0 to 360, so this returns a signed roll: 353 becomes -7.
    /// </summary>
    float Roll() => Bike.eulerAngles.z > 180f ? Bike.eulerAngles.z - 360f : Bike.eulerAngles.z;
    Renderer BikeRenderer => scene.bike.GetComponent<Renderer>();

    static Transform[] Trails() =>
        EngineLoop.FindAll<BoxCollider>().Where(c => !c.isTrigger).Select(c => c.transform).ToArray();

    /// <summary>
    /// Side 1 gives the front end and -1 the back, each half the z scale from the centre; a piece
    /// centred at z = -90, facing +z and 20 long, ends at -100 and -80.
    /// </summary>
    static Vector3 End(Transform trail, float side) => trail.position + trail.forward * (side * trail.localScale.z / 2f);

    [Fact]
    public void TheBikeSnapsRidesLaysItsTrailTurnsAndTakesItsColour()
    {
        Online().network.CreateRoom("Ann", false);
        Until(() => scene.network.IsConnected);
        // Green 0x88 is 136 / 255 = 0.533, the value checked on the bike and on the first trail.
        scene.network.SelectColor(0xFF8800);
        scene.network.SendReady();
        Until(() => NetworkManager.CurrentGameState == "COUNTDOWN");
        Frames(1);
        Assert.Equal(-100f, Bike.position.z);
        Assert.Equal(0f, Bike.eulerAngles.y);
        Assert.Equal(0.533f, BikeRenderer.material.color.g, 2);
        Assert.Equal(0.533f, Trails()[0].GetComponent<Renderer>().sharedMaterial.color.g, 2);

        // Waits until the bike is 5 units past spawn so speed is measured underway: about 30 units
        // a second, give or take 4.
        Until(() => NetworkManager.CurrentGameState == "PLAYING" && Bike.position.z > -95f);
        float z = Bike.position.z, time = Time.time;
        Play(0.5f);
        Assert.InRange((Bike.position.z - z) / (Time.time - time), 26f, 34f);
        Transform first = Assert.Single(Trails());
        Assert.Equal(Bike.position.z, End(first, 1f).z, 0);
        Assert.Equal(-100f, End(first, -1f).z, 1);

        // A turns left: from yaw 0, heading +z, to yaw 270, heading -x, and a second piece starts
        // where the first ends.
        scene.keyboard.aKey.Press();
        Frames(1);
        Assert.Equal(270f, Bike.eulerAngles.y, 1);
        Transform second = Trails().Single(t => t != first);
        Assert.True((End(second, -1f) - End(first, 1f)).magnitude < 0.01f);
        Until(() => Player(scene.network).dir.x == -1f);
        Frames(10);
        Assert.True(End(second, 1f).x < End(second, -1f).x - 2f);
    }

    [Fact]
    public void TheExampleScenePlaysARoundIntoTheEdgeAndResetsForTheNext()
    {
        Online().network.CreateRoom("Ann", false);
        Until(() => scene.network.IsConnected);
        scene.network.SendReady();
        Until(() => NetworkManager.CurrentGameState == "PLAYING");
        // From x = 0, heading west, the arena's edge at x = -150 is about 5 s away at 30 units a
        // second, hence the 15 s limit.
        scene.keyboard.aKey.Press();
        Until(() => !BikeRenderer.enabled, 15f);
        Assert.InRange(Bike.position.x, -156f, -149f);
        Assert.False(PlayerMovement.LocalAlive);
        Assert.Equal(0f, PlayerMovement.BoostIntensity);
        Assert.Single(EngineLoop.FindAll<ParticleSystem>(), p => p.gameObject.name == "CrashBurst");

        // After game over the server returns to LOBBY and respawns every player, so one frame
        // later the bike is back at spawn with no trail.
        Until(() => NetworkManager.CurrentGameState == "LOBBY");
        Frames(1);
        Assert.True(BikeRenderer.enabled);
        Assert.True(PlayerMovement.LocalAlive);
        Assert.Equal(-100f, Bike.position.z);
        Assert.Equal(0f, Bike.position.x);
        Assert.Empty(Trails());

        scene.network.SendReady();
        Until(() => NetworkManager.CurrentGameState == "COUNTDOWN");
        Frames(1);
        Assert.Equal(-100f, Assert.Single(Trails()).position.z, 1);
    }

    [Fact]
    public void ALocalCrashIsUndoneUnlessTheServerConfirmsIt()
    {
        Offline();
        UnityEngine.InputSystem.Gamepad pad = UnityEngine.InputSystem.InputSystem.AddDevice<UnityEngine.InputSystem.Gamepad>();
        // After 0.5 s (z about -85) D turns right to +x; the arrow 0.05 s later falls inside the
        // turn cooldown, while the pad's d-pad and stick, 0.2 s apart, turn the bike to -z and
        // then to -x.
        Ride(0.5f);
        scene.keyboard.dKey.Press();
        Ride(0.05f);
        scene.keyboard.rightArrowKey.Press();   // inside the cooldown: no second turn
        Ride(0.2f);
        pad.dpad.right.Press();
        Ride(0.2f);
        pad.leftStick.right.Press();
        Ride(1f);
        // Heading west into the first trail piece at x = 0: the trigger and the ray stop it.
        Assert.False(BikeRenderer.enabled);
        Assert.InRange(Bike.position.x, -0.1f, 1f);
        Assert.Equal(0.05f, End(Trails().Last(), 1f).x, 2);
        Assert.Equal(4, Trails().Length);

        // The server reports the bike alive at (3, -92), heading west: it stays hidden through 15
        // frames, then is shown there within 25, with one more piece.
        me.pos = V(3f, -92f);
        me.dir = V(-1f, 0f);
        Frames(15);
        Assert.False(BikeRenderer.enabled);
        Frames(10);
        Assert.True(BikeRenderer.enabled);
        Assert.Equal(-92f, Bike.position.z);
        Assert.Equal(5, Trails().Length);

        // Riding west from x = 3 meets the x = 0 piece again; once the report says dead, the crash
        // text must appear between 0.75 s and 0.85 s later and be fully opaque by 1.25 s.
        float crashed = Ride(1f);
        Assert.False(BikeRenderer.enabled);
        me.alive = false;
        while (Time.time < crashed + 0.75f) Frames(1);
        Assert.False(scene.gameOverText.activeSelf);
        while (Time.time < crashed + 0.85f) Frames(1);
        Assert.True(scene.gameOverText.activeSelf);
        Assert.Equal("YOU CRASHED!", scene.gameOverText.GetComponent<TMPro.TextMeshProUGUI>().text);
        while (Time.time < crashed + 1.25f) Frames(1);
        Assert.False(BikeRenderer.enabled);
        Assert.Equal(1f, scene.gameOverText.GetComponent<TMPro.TextMeshProUGUI>().color.a);
    }

    [Fact]
    public void OpponentsAppearGlideTintCrashAndLeave()
    {
        Offline(withBike: false);
        ServerPlayer other = Rider("other", 10f, -50f, 0f, 1f, V(10f, -100f));
        other.color = 0x00FF00;
        NetworkManager.ServerPlayers = new[] { me, other };
        Frames(1);
        Renderer bike = Assert.Single(EngineLoop.FindAll<MeshRenderer>(), r => r.gameObject.name == "Opponent(Clone)");
        LineRenderer trail = Assert.Single(EngineLoop.FindAll<LineRenderer>());
        Assert.Equal(-50f, bike.transform.position.z);
        Assert.Equal(2, trail.positionCount);
        Assert.Equal(-100f, trail.GetPosition(0).z);
        Assert.Equal(-50f, trail.GetPosition(1).z);
        Assert.Equal(1f, bike.material.color.g);
        Assert.Equal(0f, bike.material.color.r);
        Assert.Equal(1f, trail.material.color.g);

        // A 5-unit jump in the report moves the opponent only part way in one frame, and the
        // line's last point follows the bike rather than the report.
        other.pos = V(10f, -45f);
        Frames(1);
        Assert.InRange(bike.transform.position.z, -49.5f, -48f);
        Assert.Equal(bike.transform.position.z, trail.GetPosition(1).z);

        // Labyrinth trails become 4 wide, translucent at alpha 0.35 and raised to y = 2, and they
        // keep their colour.
        NetworkManager.GameMode = "labyrinth";
        Frames(1);
        Assert.Equal(4f, trail.startWidth);
        Assert.Equal(0.35f, trail.material.color.a, 3);
        Assert.Equal(1f, trail.material.color.g);
        Assert.Equal(2f, trail.GetPosition(0).y);

        other.alive = false;
        Frames(1);
        Assert.False(bike.enabled);
        Assert.Single(EngineLoop.FindAll<ParticleSystem>(), p => p.gameObject.name == "CrashBurst");

        NetworkManager.ServerPlayers = new[] { me };
        Frames(1);
        Assert.Empty(EngineLoop.FindAll<LineRenderer>());
        Assert.DoesNotContain(EngineLoop.FindAll<MeshRenderer>(), r => r.gameObject.name == "Opponent(Clone)");
    }

    [Fact]
    public void TheCameraChasesPullsBackOrbitsAndRidesInFirstPerson()
    {
        Offline(withBike: false);
        Transform camera = scene.camera.transform;
        Camera lens = camera.GetComponent<Camera>();
        // The chase camera sits 18 behind and 8 above the bike. A 5-unit move is followed only in
        // part, while a 25-unit jump puts the camera straight at z = 30 - 18 = 12, facing the
        // bike.
        Bike.position = Vector3.zero;
        Frames(1);
        Assert.Equal(-18f, camera.position.z, 3);
        Assert.Equal(8f, camera.position.y, 3);
        Bike.position = new Vector3(0f, 0f, 5f);
        Frames(1);
        Assert.InRange(camera.position.z, -17.9f, -13.1f);
        Bike.position = new Vector3(0f, 0f, 30f);
        Frames(1);
        Assert.Equal(12f, camera.position.z, 3);
        Assert.True(Vector3.Dot(camera.forward, (Bike.position - camera.position).normalized) > 0.999f);

        // With the local bike dead, the offset grows 1.7 times over 300 frames: z = 30 - 30.6 and
        // y = 13.6.
        PlayerMovement.LocalAlive = false;
        Frames(300);
        Assert.Equal(30f - 18f * 1.7f, camera.position.z, 1);
        Assert.Equal(8f * 1.7f, camera.position.y, 1);

        NetworkManager.CurrentGameState = "GAME_OVER";
        Frames(120);
        Vector3 offset = camera.position - Bike.position;
        Assert.InRange(new Vector3(offset.x, 0f, offset.z).magnitude, 12f, 14f);
        Assert.InRange(offset.x, -14f, -5f);   // swung round from behind toward -x
        Assert.Equal(6f, offset.y, 0);

        // Labyrinth play is first person: near clip 0.03, bike hidden, camera 0.55 ahead of the
        // bike. LOBBY restores near clip 0.3, field of view 60 and the bike.
        PlayerMovement.LocalAlive = true;
        NetworkManager.GameMode = "labyrinth";
        NetworkManager.CurrentGameState = "PLAYING";
        Frames(1);
        Assert.Equal(0.03f, lens.nearClipPlane);
        Assert.False(BikeRenderer.enabled);
        Assert.Equal(30.55f, camera.position.z, 3);
        NetworkManager.CurrentGameState = "LOBBY";
        Frames(1);
        Assert.Equal(0.3f, lens.nearClipPlane);
        Assert.Equal(60f, lens.fieldOfView);
        Assert.True(BikeRenderer.enabled);
    }

    [Fact]
    public void SlipstreamWobblesAndSparksBesideAParallelTrail()
    {
        Offline();
        // At top speed beside a parallel trail 0.6 to the +x side, running from z = -120 to 0,
        // every frame must keep roll within 7 degrees and emit 160 sparks a second at x = 0.45.
        me.speed = 65f;
        ParticleSystem sparks = EngineLoop.FindAll<ParticleSystem>().Single(p => p.gameObject.name == "SlipstreamSparks");
        NetworkManager.ServerPlayers = new[] { me, Rider("other", 0.6f, 0f, 0f, 1f, V(0.6f, -120f)) };
        float widest = 0f;
        for (int i = 0; i < 30; i++)
        {
            Ride(1f / 60f);
            float roll = Mathf.Abs(Roll());
            Assert.True(roll <= 7.001f);
            widest = Mathf.Max(widest, roll);
            Assert.Equal(160f, sparks.emission.rateOverTime.constant, 1);
            Assert.Equal(0.45f, sparks.transform.localPosition.x, 3);
        }
        Assert.Equal(1f, PlayerMovement.BoostIntensity);
        Assert.True(widest > 0.5f);

        NetworkManager.ServerPlayers = new[] { me };
        Ride(1f / 60f);
        Assert.Equal(0f, sparks.emission.rateOverTime.constant);

        // With the bike disabled and the round back in COUNTDOWN, a leftover boost gives no sparks
        // and the bike sits level.
        scene.bike.enabled = false;
        PlayerMovement.BoostIntensity = 1f;
        NetworkManager.ServerPlayers = new[] { me, Rider("other", 0.6f, 0f, 0f, 1f, V(0.6f, -120f)) };
        NetworkManager.CurrentGameState = "COUNTDOWN";
        Frames(1);
        Assert.Equal(0f, sparks.emission.rateOverTime.constant);
        Assert.Equal(0f, Roll(), 3);
    }

    [Fact]
    public void ASpectatorHasNoBikeAndNoFirstPersonView()
    {
        // The scene's client joins only once the host's labyrinth round is PLAYING, so the server
        // makes it a spectator, which must leave no bike and the normal near clip.
        NetworkManager host = Client();
        Online();
        host.CreateRoom("Ann", false);
        Until(() => host.IsConnected);
        host.SendMode("labyrinth");
        host.SendReady();
        Until(() => NetworkManager.CurrentGameState == "PLAYING");
        scene.network.JoinRoom(host.roomCode, "Bob");
        Until(() => scene.network.isSpectator);
        Frames(2);
        Assert.False(scene.bike.gameObject.activeSelf);
        Assert.Equal(0.3f, scene.camera.GetComponent<Camera>().nearClipPlane);
    }
}

