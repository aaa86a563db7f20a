// The host: plays the game and the loader for BriviVan. It points BepInEx at <game>/BepInEx,
// builds the world, loads the plug-in through the Chainloader, fires Jotunn's events, restores
// the saved world, spawns the player, then runs the commands read from standard input with
// frames after each. Usage: dotnet run --project example -- <game folder> [mod profile folder]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps the one spawned player and the current placement ghost across commands. Main must build
/// the world and load the plug-in before Execute runs.
/// </summary>
public static class Program
{
    /// <summary>
    /// Each Step advances 0.05 s. Wait rounds its frame count up, so "wait 0.12" runs ceil(2.4) = 3
    /// steps.
    /// </summary>
    private const float FrameTime = 0.05f;
    /// <summary>
    /// Passed to the snap search in Ghost as its distance limit, so only pairs within half a unit
    /// are reported.
    /// </summary>
    private const float SnapDistance = 0.5f;
    private static Player player;
    /// <summary>
    /// Kept between commands so the next "ghost" command destroys the previous one first, leaving
    /// at most one.
    /// </summary>
    private static GameObject ghost;

    public static int Main(string[] args)
    {
        // The folder is relative to the working directory. CreateDirectory leaves an existing
        // folder alone.
        string game = args.Length > 0 ? args[0] : "game";
        Directory.CreateDirectory(game);
        // The mod profile folder is optional; null is passed when the second argument is absent.
        Paths.SetGameRoot(game, args.Length > 1 ? args[1] : null);
        World.Create(Path.Combine(Paths.GameRootPath, "worlds", "world.zdos"));
        // The plug-in loads before the events below fire, so handlers it registers while loading
        // are in place when they run.
        Chainloader.Start(Path.Combine(AppContext.BaseDirectory, "BriviVan.dll"));
        PrefabManager.InvokeOnVanillaPrefabsAvailable();
        PieceManager.InvokeOnPiecesRegistered();
        ItemManager.InvokeOnItemsRegistered();
        ZNet.instance.LoadWorld();
        player = World.SpawnPlayer(new Vector3(0f, 0f, -10f));
        // Runs frames before reading input so pending Start calls on the spawned world and player
        // have finished.
        Settle();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            // Echoes each command so the transcript pairs it with the output that follows.
            Console.WriteLine("> " + line);
            // Both "quit" and the end of input fall through to the save below.
            if (line == "quit") break;
            // Trim above guarantees a non-empty first token; RemoveEmptyEntries drops the empty
            // tokens that repeated spaces would create.
            try { Execute(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException) { Console.WriteLine("Error: " + e.Message); }
            // Frames also run after a failed command.
            Settle();
        }
        ZNet.instance.SaveWorld();
        Console.WriteLine("World saved.");
        // DestroyImmediate tears every root down within this call, before Main returns.
        foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects()) Object.DestroyImmediate(root);
        return 0;
    }

    /// <summary>Runs frames until no Start is pending and no coroutine waits on a frame.</summary>
    private static void Settle()
    {
        int frames = 0;
        // Always runs at least two frames, then stops once nothing is pending. The 10000-frame cap
        // bounds it at 500 simulated seconds.
        do { Frames.Step(FrameTime); frames++; } while ((frames < 2 || Frames.Busy) && frames < 10000);
    }

    /// <summary>
    /// Invariant culture makes "1.5" parse with a dot whatever the machine's locale.
    /// </summary>
    private static float F(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three consecutive tokens, so V(a, 2) takes a[2], a[3] and a[4] as x, y and z.
    /// </summary>
    private static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

    private static void Execute(string[] a)
    {
        // Commands registered through Jotunn are checked first, so one named like a built-in below
        // takes its place.
        ConsoleCommand command = CommandManager.Instance.CustomCommands.FirstOrDefault(c => c.Name == a[0]);
        if (command != null) { command.Run(a.Skip(1).ToArray()); return; }
        switch (a[0])
        {
            case "complete":
                ConsoleCommand target = CommandManager.Instance.CustomCommands.FirstOrDefault(c => c.Name == a[1]) ?? throw new InvalidOperationException("Unknown command " + a[1]);
                // Without a prefix every option of the command is listed; with one, matching
                // ignores case.
                foreach (string option in target.CommandOptionList().Where(o => a.Length < 3 || o.StartsWith(a[2], StringComparison.OrdinalIgnoreCase))) Console.WriteLine("  " + option);
                break;
            case "place":
                GameObject prefab = ZNetScene.instance.GetPrefab(a[1]) ?? throw new InvalidOperationException("No prefab " + a[1]);
                // Syntax is "place name x y z [yaw] [scale]"; yaw is in degrees about the vertical
                // axis and defaults to 0.
                GameObject placed = Object.Instantiate(prefab, V(a, 2), Quaternion.Euler(0f, a.Length > 5 ? F(a[5]) : 0f, 0f));
                if (a.Length > 6) placed.transform.localScale = Vector3.one * F(a[6]);
                // Pushes the new transform to the ZNetView only when the prefab has one.
                placed.GetComponent<ZNetView>()?.SyncTransform();
                Console.WriteLine("Placed " + placed.name + " at " + placed.transform.position);
                break;
            case "list":
                // Inactive and hidden roots are skipped.
                foreach (GameObject root in SceneManager.GetActiveScene().GetRootGameObjects().Where(r => r.activeInHierarchy && r.hideFlags == HideFlags.None)) List(root.transform, 0);
                break;
            case "equip":
                // "equip" with no name passes null, which unequips.
                GameObject item = a.Length > 1 ? ObjectDB.instance.GetItemPrefab(a[1]) ?? throw new InvalidOperationException("No item " + a[1]) : null;
                player.EquipItem(item?.GetComponent<ItemDrop>().m_itemData);
                // Prints an empty piece list when there is no build tool.
                Console.WriteLine(item == null ? "Unequipped" : "Equipped " + item.name + "; pieces: " + string.Join(", ", player.GetBuildTool()?.m_availablePieces.Select(p => p.m_name) ?? new string[0]));
                break;
            case "select":
                player.SetSelectedPiece(int.Parse(a[1], CultureInfo.InvariantCulture));
                Console.WriteLine("Selected " + (player.GetBuildTool()?.GetSelectedPiece()?.m_name ?? "nothing") + "; ghost: " + (player.GetPlacementGhost() != null ? "yes" : "no"));
                break;
            case "aim":
                Aim(Find(a[1]));
                break;
            case "click":
                // The press is only queued here; the frames run by Settle afterwards act on it.
                ZInput.PressButton("Attack");
                break;
            case "ghost":
                // An optional sixth token picks one snap point of the ghost; otherwise -1 is
                // stored.
                player.m_manualSnapPoint = a.Length > 5 ? int.Parse(a[5], CultureInfo.InvariantCulture) : -1;
                Ghost(a[1], V(a, 2));
                break;
            case "hit":
                GameObject hitTarget = Find(a[1]);
                (hitTarget.GetComponentInChildren<IDestructible>() ?? throw new InvalidOperationException(a[1] + " cannot be damaged")).Damage(new HitData { m_damage = F(a[2]) });
                Console.WriteLine("Hit " + hitTarget.name + ": " + State(hitTarget));
                break;
            case "use":
                GameObject useTarget = Find(a[1]);
                bool used = (useTarget.GetComponentInChildren<Interactable>() ?? throw new InvalidOperationException(a[1] + " cannot be used")).Interact(player, false, false);
                Console.WriteLine("Use " + useTarget.name + ": " + (used ? "done" : "nothing happens") + "; " + State(useTarget));
                break;
            case "wait":
                // Runs a fixed number of frames without Settle's busy check; Settle still runs
                // after the command.
                for (int i = 0, n = Mathf.CeilToInt(F(a[1]) / FrameTime); i < n; i++) Frames.Step(FrameTime);
                break;
            default:
                Console.WriteLine("Unknown command: " + a[0]);
                break;
        }
    }

    /// <summary>Finds a live object by name (with or without "(Clone)"); "name#2" is the third such object.</summary>
    private static GameObject Find(string spec)
    {
        string[] parts = spec.Split('#');
        // "name#2" skips two matches. A missing match throws, and a non-numeric suffix gives a
        // FormatException that Main reports.
        int index = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
        GameObject found = SceneManager.GetActiveScene().GetRootGameObjects().Where(r => r.activeInHierarchy)
            .SelectMany(r => r.GetComponentsInChildren<Transform>()).Select(t => t.gameObject)
            .Where(g => g.name == parts[0] || g.name == parts[0] + "(Clone)").Skip(index).FirstOrDefault();
        return found ?? throw new InvalidOperationException("No object " + spec);
    }

    /// <summary>Walks the player up to the object and points the camera at its centre.</summary>
    private static void Aim(GameObject target)
    {
        Collider[] colliders = target.GetComponentsInChildren<Collider>();
        // Uses the first collider's bounds centre, or the transform position when there is none.
        Vector3 center = colliders.Length > 0 ? colliders[0].bounds.center : target.transform.position;
        Vector3 away = player.transform.position - center;
        away.y = 0f;
        // Within 0.1 units horizontally the direction is undefined, so the player is placed behind
        // along Vector3.back.
        away = away.sqrMagnitude < 0.01f ? Vector3.back : away.normalized;
        // Example: centre (0,1,0) and player at (0,0,-10) give away (0,0,-1), so the player stands
        // at (0, base y, -2.5).
        player.transform.position = new Vector3(center.x, target.transform.position.y, center.z) + away * 2.5f;
        player.transform.rotation = Quaternion.LookRotation(-away);
        Transform eye = GameCamera.instance.transform;
        eye.position = player.transform.position + Vector3.up * 1.6f;
        eye.LookAt(center);
        Console.WriteLine("Aiming at " + target.name + " from " + player.transform.position);
    }

    /// <summary>Holds a placement ghost of the piece there and prints the snap pair the game's search
    /// returns; an optional fifth argument picks the ghost's manual snap point.</summary>
    private static void Ghost(string pieceName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(pieceName);
        if (prefab == null || prefab.GetComponent<Piece>() == null) throw new InvalidOperationException("No piece " + pieceName);
        if (ghost != null) Object.Destroy(ghost);
        ghost = Player.CreateGhost(prefab);
        ghost.transform.position = position;
        // A fresh empty list each call, so pieces added by the search do not carry over.
        bool found = player.FindClosestSnapPoints(ghost.transform, SnapDistance, out Transform a, out Transform b, new List<Piece>());
        if (!found) { Console.WriteLine("Snap: none"); return; }
        Console.WriteLine("Snap: " + a.name + " " + a.position.ToString("F3") + " -> " + b.parent.name + "/" + b.name + " " + b.position.ToString("F3"));
        // Shifts the ghost by the pair's offset so sending point a lands exactly on b.
        ghost.transform.position += b.position - a.position;
        Console.WriteLine("Ghost snapped to " + ghost.transform.position.ToString("F3"));
    }

    /// <summary>
    /// Joins only the parts that apply, in fixed order; an object with none gives an empty string.
    /// </summary>
    private static string State(GameObject go)
    {
        var parts = new List<string>();
        ZNetView view = go.GetComponent<ZNetView>();
        // The ZDO is read only when the view is valid.
        if (view != null && view.IsValid()) parts.Add("zdo{" + view.GetZDO() + "}");
        Rigidbody body = go.GetComponent<Rigidbody>();
        if (body != null) parts.Add("kinematic=" + body.isKinematic);
        StaticPhysics physics = go.GetComponent<StaticPhysics>();
        if (physics != null) parts.Add("staticPhysics=" + (physics.enabled ? "on" : "off"));
        Fireplace fire = go.GetComponent<Fireplace>();
        if (fire != null) parts.Add("burning=" + fire.IsBurning());
        MeshFilter filter = go.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null) parts.Add("mesh=" + filter.sharedMesh.name + " verts=" + filter.sharedMesh.vertexCount);
        foreach (Renderer renderer in go.GetComponents<Renderer>())
        {
            parts.Add("materials=[" + string.Join(", ", renderer.sharedMaterials.Select(m => m != null ? m.name : "null")) + "]");
            foreach (var block in renderer.PropertyBlocks)
                foreach (var color in block.Value.Colors) parts.Add("tint[" + block.Key + "]" + color.Key + "=" + color.Value);
        }
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Prints depth-first, two spaces of indent per level, recursing through every child.
    /// </summary>
    private static void List(Transform t, int depth)
    {
        // Transform is left out because every object has one.
        string components = string.Join(", ", t.GetComponents<Component>().Where(c => !(c is Transform)).Select(c => c.GetType().Name));
        Console.WriteLine(new string(' ', depth * 2) + t.name + " " + t.position + " rot=" + t.eulerAngles + " scale=" + t.lossyScale + " [" + components + "] " + State(t.gameObject));
        foreach (Transform child in t) List(child, depth + 1);
    }
}
