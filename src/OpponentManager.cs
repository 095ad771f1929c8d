/*
 * Mirrors every other player in NetworkManager's static state as a bike and a trail, creating both
 * when an id first appears and destroying them, with their material copies, once the id leaves the
 * player list. Pruning runs whenever a list exists, but views update only in PLAYING, COUNTDOWN
 * and GAME_OVER. Bikes are smoothed toward server positions, and each trail is the server's corner
 * list plus a tip that follows the bike.
 */
using System.Collections.Generic;
using UnityEngine;

public class OpponentManager : MonoBehaviour
{
    /// <summary>
    /// appliedColor and cornerCount start at -1, meaning nothing applied yet, which forces the
    /// first tint and the first trail rebuild.
    /// </summary>
    private class OpponentView
    {
        public GameObject bike;
        public Renderer renderer;
        public LineRenderer trail;
        public Material bikeMaterial;
        public Material trailMaterial;
        public float trailHeight;
        public bool isDead;
        public int appliedColor = -1;
        public int cornerCount = -1;
    }

    private Dictionary<string, OpponentView> opponents = new Dictionary<string, OpponentView>();
    /// <summary>
    /// Both collections are reused every frame by PruneDisconnected.
    /// </summary>
    private HashSet<string> activeIds = new HashSet<string>();
    private List<string> removedIds = new List<string>();
    public GameObject opponentPrefab;
    public Material opponentTrailMaterial;

    void Update()
    {
        if (NetworkManager.Instance == null) return;

        ServerPlayer[] players = NetworkManager.ServerPlayers;
        if (players == null) return;

        PruneDisconnected(players);

        string gameState = NetworkManager.CurrentGameState;
        if (gameState != "PLAYING" && gameState != "COUNTDOWN" && gameState != "GAME_OVER") return;

        foreach (ServerPlayer p in players)
        {
            if (p.id == NetworkManager.Instance.myPlayerId) continue;

            if (!opponents.TryGetValue(p.id, out var view))
            {
                view = SpawnOpponent(p);
            }

            // Labyrinth uses translucent trails 4 units wide instead of 1. On a change, any known
            // colour is tinted again and cornerCount is set to -1 so the corners are rewritten at
            // the new half-height.
            float wantHeight = NetworkManager.GameMode == "labyrinth" ? 4f : 1f;
            if (view.trailHeight != wantHeight)
            {
                view.trailHeight = wantHeight;
                view.trail.startWidth = wantHeight;
                view.trail.endWidth = wantHeight;
                if (wantHeight > 1f) BikeColor.SetTranslucent(view.trailMaterial, 0.35f);
                else BikeColor.SetOpaque(view.trailMaterial);
                if (view.appliedColor != -1)
                    BikeColor.Tint(view.trailMaterial, BikeColor.FromInt(view.appliedColor));
                view.cornerCount = -1;
            }

            // A colour of -1 is ignored. While the bike is dead only the trail takes a new colour;
            // the bike is tinted again on revival.
            if (p.color != -1 && p.color != view.appliedColor)
            {
                view.appliedColor = p.color;
                Color c = BikeColor.FromInt(p.color);
                if (!view.isDead) BikeColor.Tint(view.bikeMaterial, c);
                BikeColor.Tint(view.trailMaterial, c);
            }

            // Death hides the bike and spawns one burst at its last position, in its colour or
            // gray if none was set.
            if (!p.alive && !view.isDead)
            {
                view.isDead = true;
                Color deadColor = view.appliedColor != -1 ? BikeColor.FromInt(view.appliedColor) : Color.gray;
                CrashBurst.Spawn(view.bike.transform.position, deadColor);
                view.renderer.enabled = false;
            }
            else if (p.alive && view.isDead)
            {
                view.isDead = false;
                view.renderer.enabled = true;
                if (view.appliedColor != -1)
                    BikeColor.Tint(view.bikeMaterial, BikeColor.FromInt(view.appliedColor));
            }

            // Dead bikes stay where they died, but their trail is still refreshed from the
            // server's corners.
            if (!p.alive)
            {
                UpdateTrail(view, p);
                continue;
            }

            Vector3 targetPos = new Vector3(p.pos.x, 0.5f, p.pos.y);
            // A gap over 20 units (400 squared) snaps; otherwise the bike closes 15 × deltaTime of
            // the gap each frame, about a quarter at 60 fps.
            if ((view.bike.transform.position - targetPos).sqrMagnitude > 400f)
            {
                view.bike.transform.position = targetPos;
            }
            else
            {
                view.bike.transform.position = Vector3.Lerp(view.bike.transform.position, targetPos, 15f * Time.deltaTime);
            }

            // Atan2(x, y) measures yaw from +Z: dir (0,1) gives 0° and (1,0) gives 90°.
            float yaw = Mathf.Atan2(p.dir.x, p.dir.y) * Mathf.Rad2Deg;
            view.bike.transform.rotation = Quaternion.Lerp(view.bike.transform.rotation, Quaternion.Euler(0, yaw, 0), 15f * Time.deltaTime);

            UpdateTrail(view, p);
        }
    }

    private OpponentView SpawnOpponent(ServerPlayer player)
    {
        GameObject newBike = Instantiate(opponentPrefab);

        GameObject trailObj = new GameObject("Trail_" + player.id);
        // TransformZ alignment makes the ribbon face along the object's Z axis, which this 90° X
        // rotation points vertically, so the trail lies flat instead of turning toward the camera.
        trailObj.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        LineRenderer trail = trailObj.AddComponent<LineRenderer>();
        trail.startWidth = 1f;
        trail.endWidth = 1f;
        trail.numCapVertices = 4;
        trail.numCornerVertices = 4;
        trail.alignment = LineAlignment.TransformZ;

        Renderer renderer = newBike.GetComponent<Renderer>();
        Material bikeMaterial = renderer.material; // implicit copy to allow for distinguishing bikes

        // A copy per opponent, so tinting one trail leaves the shared opponentTrailMaterial
        // unchanged.
        Material trailMaterial = new Material(opponentTrailMaterial);
        trail.material = trailMaterial;

        var view = new OpponentView
        {
            bike = newBike,
            renderer = renderer,
            trail = trail,
            bikeMaterial = bikeMaterial,
            trailMaterial = trailMaterial
        };

        opponents.Add(player.id, view);
        return view;
    }

    /// <summary>
    /// Example: corners (0,0) and (10,0) with dir (1,0) and the bike at x 13 give a tip at (13, y,
    /// 0); a bike behind the last corner gets progress 0 and the tip sits on that corner. The tip
    /// is clamped to the arena square.
    /// </summary>
    private void UpdateTrail(OpponentView view, ServerPlayer player)
    {
        int serverPoints = player.corners != null ? player.corners.Length : 0;
        // With no corners the line is emptied once, and cornerCount 0 keeps it from being cleared
        // every frame.
        if (serverPoints == 0)
        {
            if (view.cornerCount != 0)
            {
                view.cornerCount = 0;
                view.trail.positionCount = 0;
            }
            return;
        }

        float y = view.trailHeight * 0.5f;
        Vector3 lastCorner = new Vector3(player.corners[serverPoints - 1].x, y, player.corners[serverPoints - 1].y);

        // Corner positions are rewritten only when the count or the last corner changes (a new
        // round can bring a list of the same length); only the tip is moved every frame.
        if (view.cornerCount != serverPoints || view.trail.GetPosition(serverPoints - 1) != lastCorner)
        {
            view.cornerCount = serverPoints;
            // The extra slot holds the moving tip.
            view.trail.positionCount = serverPoints + 1;
            for (int i = 0; i < serverPoints; i++)
            {
                view.trail.SetPosition(i, new Vector3(player.corners[i].x, y, player.corners[i].y));
            }
        }

        Vector3 dir = new Vector3(player.dir.x, 0f, player.dir.y);
        float progress = Mathf.Max(0f, Vector3.Dot(view.bike.transform.position - lastCorner, dir));
        Vector3 tip = lastCorner + dir * progress;
        tip.x = Mathf.Clamp(tip.x, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);
        tip.z = Mathf.Clamp(tip.z, -CrashBurst.ArenaHalfSize, CrashBurst.ArenaHalfSize);

        view.trail.SetPosition(serverPoints, tip);
    }

    private void PruneDisconnected(ServerPlayer[] players)
    {
        if (opponents.Count == 0) return;

        activeIds.Clear();
        foreach (ServerPlayer p in players)
            activeIds.Add(p.id);

        removedIds.Clear();
        foreach (var kv in opponents)
        {
            if (!activeIds.Contains(kv.Key))
                removedIds.Add(kv.Key);
        }

        // Ids are collected first because a Dictionary cannot be changed while it is enumerated.
        // The material copies are destroyed with the objects because this view is their only
        // owner.
        foreach (string id in removedIds)
        {
            var view = opponents[id];
            Destroy(view.trail.gameObject);
            Destroy(view.bike);
            Destroy(view.bikeMaterial);
            Destroy(view.trailMaterial);
            opponents.Remove(id);
        }
    }
}
