/*
 * Lets building pieces snap onto merged geometry and holds the settings that decide how each
 * prefab is merged. SnapIndex buckets a prefab's snap points into one-unit local cells.
 * SnapReceiver components register themselves in a static set and share indexes through a static
 * id map. After the game's own snap search, the Harmony postfix asks every active receiver's index
 * for a point near the ghost's snap points. If one is closer, it moves a hidden proxy transform
 * there and returns that pair. BelbevanBakeRules binds the config and rewrites the file into one
 * General section, caches the override name sets, then maps each prefab to a category and a Mode.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using UnityEngine;

namespace BriviVan;

/// <summary>
/// Holds snap points in the owner's local space; queries are made in world space by transforming
/// each candidate through the owner's matrix, so rotation and scale are honoured. Nothing changes
/// after construction.
/// </summary>
internal sealed class SnapIndex
{
    /// <summary>
    /// FloorToInt rounds toward negative infinity, so a point at (2.5, -0.2, 0) lands in cell (2,
    /// -1, 0).
    /// </summary>
    private const float CellSize = 1f;
    /// <summary>
    /// Above this many cells in the search box, scanning every point directly is used instead of
    /// the grid.
    /// </summary>
    private const int MaxCellVisits = 4096;
    private readonly Vector3[] points;
    private readonly Dictionary<Vector3Int, int[]> cells;
    /// <summary>
    /// Stays at its default when there are no points; TryNearest returns before reading it in that
    /// case.
    /// </summary>
    private readonly Bounds bounds;

    internal int Count { get { return points.Length; } }

    internal SnapIndex(List<Vector3> source)
    {
        points = source.ToArray();
        cells = new Dictionary<Vector3Int, int[]>();
        // An empty source leaves cells empty and bounds at default; Count is then 0, and SetIndex
        // treats that as no index.
        if (points.Length == 0)
        {
            return;
        }

        Vector3 minimum = points[0];
        Vector3 maximum = points[0];
        // Lists are grown here and frozen into arrays below, so lookups during queries do not
        // allocate.
        Dictionary<Vector3Int, List<int>> builder = new Dictionary<Vector3Int, List<int>>();
        for (int index = 0; index < points.Length; index++)
        {
            Vector3 point = points[index];
            minimum = Vector3.Min(minimum, point);
            maximum = Vector3.Max(maximum, point);
            Vector3Int cell = Cell(point);
            List<int> values;
            if (!builder.TryGetValue(cell, out values))
            {
                values = new List<int>();
                builder.Add(cell, values);
            }

            values.Add(index);
        }

        // Bounds takes a centre and a size: min (0,0,0) and max (4,2,2) give centre (2,1,1) and
        // size (4,2,2).
        bounds = new Bounds((minimum + maximum) * 0.5f, maximum - minimum);
        foreach (KeyValuePair<Vector3Int, List<int>> entry in builder)
        {
            cells.Add(entry.Key, entry.Value.ToArray());
        }
    }

    private static Vector3Int Cell(Vector3 point)
    {
        return new Vector3Int(Mathf.FloorToInt(point.x / CellSize), Mathf.FloorToInt(point.y / CellSize), Mathf.FloorToInt(point.z / CellSize));
    }

    /// <summary>
    /// Finds the indexed point nearest to worldPoint within maximumDistance and returns it in world
    /// space with its squared distance. nearestSquare starts at the squared limit, so on false it
    /// still holds that limit. The limit is inclusive.
    /// </summary>
    internal bool TryNearest(Transform owner, Vector3 worldPoint, float maximumDistance, out Vector3 nearestWorld, out float nearestSquare)
    {
        nearestWorld = Vector3.zero;
        nearestSquare = maximumDistance * maximumDistance;
        if (points.Length == 0 || owner == null || maximumDistance <= 0f)
        {
            return false;
        }

        Matrix4x4 localToWorld = owner.localToWorldMatrix;
        Vector3 scale = owner.lossyScale;
        // The smallest absolute axis scale turns the world radius into a local radius that is
        // never too small on any axis.
        float minimumScale = Mathf.Min(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        // A near-zero scale makes the local-space conversion unreliable, so every point is checked
        // in world space instead.
        if (minimumScale <= 0.00001f)
        {
            bool found = false;
            for (int index = 0; index < points.Length; index++)
            {
                Check(index, localToWorld, worldPoint, ref nearestWorld, ref nearestSquare, ref found);
            }

            return found;
        }

        // Example: a limit of 2 with scale (0.5, 1, 2) gives 2 / 0.5 + 0.0001 = 4.0001 local
        // units. The small addition keeps points lying exactly on the edge inside the box.
        float localDistance = maximumDistance / minimumScale + 0.0001f;
        Vector3 localPoint = owner.InverseTransformPoint(worldPoint);
        // Returns early when the query point is farther from the whole point cloud than the
        // radius, before any cell is visited.
        if (bounds.SqrDistance(localPoint) > localDistance * localDistance)
        {
            return false;
        }

        // Gives the cell range covering a cube of side 2r around the query point. For local x 0.3
        // and r 4.0001, from.x = floor(-3.7001) = -4 and to.x = floor(4.3001) = 4, a span of 9.
        Vector3Int from = Cell(localPoint - Vector3.one * localDistance);
        Vector3Int to = Cell(localPoint + Vector3.one * localDistance);
        // The spans are computed in long so that widely separated cell coordinates do not wrap.
        long spanX = (long)to.x - from.x + 1;
        long spanY = (long)to.y - from.y + 1;
        long spanZ = (long)to.z - from.z + 1;
        bool anyFound = false;
        // The x-y product is tested first, so a box that is already too wide ends the test early.
        // The radius above gives 9×9×9 = 729 cells, which is under the cap.
        if (spanX * spanY > MaxCellVisits || spanX * spanY * spanZ > MaxCellVisits)
        {
            for (int index = 0; index < points.Length; index++)
            {
                Check(index, localToWorld, worldPoint, ref nearestWorld, ref nearestSquare, ref anyFound);
            }

            return anyFound;
        }
        // The box is a cube, not a sphere, so corner points beyond the radius also reach Check,
        // which rejects them against nearestSquare.
        for (int x = from.x; x <= to.x; x++)
        {
            for (int y = from.y; y <= to.y; y++)
            {
                for (int z = from.z; z <= to.z; z++)
                {
                    int[] values;
                    if (!cells.TryGetValue(new Vector3Int(x, y, z), out values))
                    {
                        continue;
                    }

                    for (int value = 0; value < values.Length; value++)
                    {
                        Check(values[value], localToWorld, worldPoint, ref nearestWorld, ref nearestSquare, ref anyFound);
                    }
                }
            }
        }

        return anyFound;
    }

    /// <summary>
    /// Keeps a candidate only if it is strictly closer than the best so far. Before any find, a
    /// point exactly at the limit is accepted because equality passes while found is false. Once
    /// found is set, the earlier of two equal candidates wins.
    /// </summary>
    private void Check(int index, Matrix4x4 localToWorld, Vector3 worldPoint, ref Vector3 nearestWorld, ref float nearestSquare, ref bool found)
    {
        Vector3 candidate = localToWorld.MultiplyPoint3x4(points[index]);
        float distance = (candidate - worldPoint).sqrMagnitude;
        if (distance > nearestSquare || found && distance >= nearestSquare)
        {
            return;
        }

        nearestSquare = distance;
        nearestWorld = candidate;
        found = true;
    }
}

/// <summary>
/// Marks a placed object whose merged geometry has indexed snap points. Many instances can share
/// one index through the same prefabId.
/// </summary>
internal sealed class SnapReceiver : MonoBehaviour
{
    /// <summary>
    /// Holds enabled receivers only, through OnEnable, OnDisable and OnDestroy; the snap postfix
    /// iterates this set.
    /// </summary>
    private static readonly HashSet<SnapReceiver> active = new HashSet<SnapReceiver>();
    /// <summary>
    /// Maps each id to its index, compared ordinally, so ids differing only in case are separate.
    /// </summary>
    private static readonly Dictionary<string, SnapIndex> indexes = new Dictionary<string, SnapIndex>(StringComparer.Ordinal);

    /// <summary>
    /// Serialized so that Unity's Instantiate copies the id onto clones.
    /// </summary>
    [SerializeField] private string prefabId;
    private ZNetView view;
    private Piece piece;

    internal static IEnumerable<SnapReceiver> Active { get { return active; } }

    internal void SetId(string id)
    {
        prefabId = id;
    }

    private void OnEnable()
    {
        active.Add(this);
    }

    private void OnDisable()
    {
        active.Remove(this);
    }

    private void OnDestroy()
    {
        active.Remove(this);
    }

    /// <summary>
    /// Succeeds only when the id has a registered index and the object's ZNetView exists and is
    /// valid. Components are looked up once and cached. owner can still be null when there is no
    /// Piece, and the method then returns true.
    /// </summary>
    internal bool TryGet(out SnapIndex index, out Piece owner)
    {
        index = null;
        owner = null;
        if (string.IsNullOrEmpty(prefabId) || !indexes.TryGetValue(prefabId, out index))
        {
            return false;
        }

        if (view == null)
        {
            view = GetComponent<ZNetView>();
        }

        if (view == null || !view.IsValid())
        {
            return false;
        }

        if (piece == null)
        {
            piece = GetComponent<Piece>();
        }

        owner = piece;
        return true;
    }

    /// <summary>
    /// Reuses an existing component, so calling it again only replaces the id.
    /// </summary>
    internal static void Attach(GameObject root, string id)
    {
        if (root == null)
        {
            return;
        }

        SnapReceiver receiver = root.GetComponent<SnapReceiver>();
        if (receiver == null)
        {
            receiver = root.AddComponent<SnapReceiver>();
        }

        receiver.SetId(id);
    }

    /// <summary>
    /// A null or empty index removes the id, so TryGet then fails for every receiver carrying it. A
    /// non-empty index replaces any earlier one.
    /// </summary>
    internal static void SetIndex(string id, SnapIndex index)
    {
        if (index != null && index.Count > 0)
        {
            indexes[id] = index;
            return;
        }

        indexes.Remove(id);
    }

    /// <summary>
    /// Empties the active set as well. Receivers that are still enabled stay out of it until their
    /// OnEnable runs again.
    /// </summary>
    internal static void Clear()
    {
        indexes.Clear();
        active.Clear();
    }
}

[HarmonyPatch(typeof(Player), "FindClosestSnapPoints")]
internal static class SnapSearch
{
    /// <summary>
    /// Read by reflection; if the field is not found this is null and the postfix does nothing.
    /// </summary>
    private static readonly FieldInfo ManualIndex = AccessTools.Field(typeof(Player), "m_manualSnapPoint");
    /// <summary>
    /// Reused on every call to avoid allocation; being static, it is shared across all calls.
    /// </summary>
    private static readonly List<Transform> Senders = new List<Transform>(32);
    /// <summary>
    /// One hidden transform stands in as the receiving snap point and is reparented onto whichever
    /// receiver wins.
    /// </summary>
    private static Transform proxy;
    private static bool reported;
    internal static bool Enabled { get { return BelbevanBakeRules.EnableVirtualSnapping; } }

    /// <summary>
    /// Runs after the game's own search: a is the ghost's sending transform, b is the receiving
    /// transform, and __result says whether a pair was found.
    /// </summary>
    [HarmonyPostfix]
    private static void After(Player __instance, Transform ghost, float maxSnapDistance, ref Transform a, ref Transform b, List<Piece> pieces, ref bool __result)
    {
        if (!Enabled || ghost == null || ManualIndex == null || pieces == null || maxSnapDistance <= 0f)
        {
            return;
        }

        Piece currentPiece = ghost.GetComponent<Piece>();
        if (currentPiece == null)
        {
            return;
        }

        Senders.Clear();
        currentPiece.GetSnapPoints(Senders);
        if (Senders.Count == 0)
        {
            return;
        }

        // A negative value means every sender is searched; a value at or past the sender count
        // ends the search.
        int manual = (int)ManualIndex.GetValue(__instance);
        if (manual >= Senders.Count)
        {
            return;
        }

        // Starts from the game's pair distance when it found one, clamped to the limit. Example: a
        // pair 1.5 apart with a limit of 2 gives best 2.25, so a receiver point must come strictly
        // closer than that.
        float best = __result && a != null && b != null ? (a.position - b.position).sqrMagnitude : maxSnapDistance * maxSnapDistance;
        float limit = maxSnapDistance * maxSnapDistance;
        if (best > limit)
        {
            best = limit;
        }

        Transform selectedSender = null;
        SnapReceiver selectedReceiver = null;
        Piece selectedPiece = null;
        Vector3 selectedWorld = Vector3.zero;
        foreach (SnapReceiver receiver in SnapReceiver.Active)
        {
            SnapIndex index;
            Piece receiverPiece;
            // Skips receivers without a usable index and the ghost itself, so a piece never snaps
            // to its own geometry.
            if (receiver == null || !receiver.TryGet(out index, out receiverPiece) || receiver.transform == ghost || receiver.gameObject == ghost.gameObject)
            {
                continue;
            }

            // A manual value of 2 searches only sender 2; -1 searches all senders.
            int from = manual >= 0 ? manual : 0;
            int to = manual >= 0 ? manual + 1 : Senders.Count;
            for (int senderIndex = from; senderIndex < to; senderIndex++)
            {
                Transform sender = Senders[senderIndex];
                if (sender == null)
                {
                    continue;
                }

                Vector3 nearest;
                float distance;
                if (!index.TryNearest(receiver.transform, sender.position, maxSnapDistance, out nearest, out distance))
                {
                    continue;
                }

                // The strict comparison keeps the game's pair on a tie. When the game found
                // nothing, the first point exactly at the limit is also taken, matching
                // TryNearest's inclusive limit.
                if (distance < best || !__result && selectedSender == null && distance <= best)
                {
                    best = distance;
                    selectedSender = sender;
                    selectedReceiver = receiver;
                    selectedPiece = receiverPiece;
                    selectedWorld = nearest;
                }
            }
        }

        if (selectedSender == null)
        {
            return;
        }

        if (proxy == null)
        {
            // Created once, hidden and never saved with the scene.
            proxy = new GameObject("PrefabBaker_VirtualReceiverProxy") { hideFlags = HideFlags.HideAndDontSave }.transform;
        }

        // Parented with worldPositionStays false, then placed by world position, so the proxy sits
        // at the point under the winning receiver.
        proxy.SetParent(selectedReceiver.transform, false);
        proxy.position = selectedWorld;
        a = selectedSender;
        b = proxy;
        __result = true;
        // Adds the receiver's piece so the caller's list also holds the piece being snapped to.
        if (selectedPiece != null && !pieces.Contains(selectedPiece))
        {
            pieces.Add(selectedPiece);
        }

        // Logs once until Cleanup resets the flag.
        if (!reported)
        {
            reported = true;
            Jotunn.Logger.LogInfo("[PrefabBaker virtual] First indexed receiving snap selected.");
        }
    }

    /// <summary>
    /// Destroys the proxy so the next successful snap creates a fresh one.
    /// </summary>
    internal static void Cleanup()
    {
        if (proxy != null)
        {
            UnityEngine.Object.Destroy(proxy.gameObject);
        }

        proxy = null;
        reported = false;
    }
}

/// <summary>
/// Static bake settings. Properties with fixed bodies are constants, not config entries.
/// </summary>
internal static class BelbevanBakeRules
{
    private static ConfigFile config;
    private static ConfigEntry<string> alwaysBake;
    private static ConfigEntry<string> neverBake;
    private static readonly Dictionary<string, ConfigEntry<bool>> categoryToggles = new Dictionary<string, ConfigEntry<bool>>(StringComparer.Ordinal);
    private static ConfigEntry<bool> bakeSnow;
    private static ConfigEntry<bool> virtualSnapping;
    private static ConfigEntry<bool> bakeInteractibles;
    private static ConfigEntry<bool> eternalFire;
    private static ConfigEntry<bool> infiniteOriginalHealth;
    private static ConfigEntry<bool> disableCropInteractions;
    private static ConfigEntry<bool> disableVegetationInteractions;
    private static ConfigEntry<bool> disableContainerInteractions;
    private static ConfigEntry<BakeDestination> bakeOutputLocation;
    private static HashSet<string> alwaysBakeNames;
    private static HashSet<string> neverBakeNames;
    internal static bool PreserveVegetationColliders { get { return true; } }
    internal static bool LeafShadows { get { return false; } }
    internal static bool StaticCollision { get { return true; } }
    internal static float SpatialChunkSize { get { return 16f; } }
    internal static bool GroupBySharedMaterial { get { return true; } }
    internal static bool ProtectDungeonDecorations { get { return true; } }
    internal static float SnowCoverageDistance { get { return 100f; } }
    /// <summary>
    /// Entries are null before Initialize, and each property falls back to a value then. Most fall
    /// back to false; BakeSnow and InfiniteOriginalHealth fall back to true, matching their bound
    /// defaults.
    /// </summary>
    internal static bool EnableVirtualSnapping { get { return virtualSnapping != null && virtualSnapping.Value; } }
    internal static bool BakeInteractibles { get { return bakeInteractibles != null && bakeInteractibles.Value; } }
    /// <summary>
    /// Unknown category names, and every name before Initialize, give false.
    /// </summary>
    internal static bool BakeCategory(string category) { ConfigEntry<bool> toggle; return categoryToggles.TryGetValue(category, out toggle) && toggle.Value; }
    internal static bool SnowCoverageEnabled { get { return !DisableAllSnow; } }
    internal static bool DisableAllSnow { get { return bakeSnow != null && !bakeSnow.Value; } }
    internal static bool BakeSnow { get { return bakeSnow == null || bakeSnow.Value; } }
    internal static bool EternalFire { get { return eternalFire != null && eternalFire.Value; } }
    internal static bool InfiniteOriginalHealth { get { return infiniteOriginalHealth == null || infiniteOriginalHealth.Value; } }
    internal static bool DisableCropInteractions { get { return disableCropInteractions != null && disableCropInteractions.Value; } }
    internal static bool DisableVegetationInteractions { get { return disableVegetationInteractions != null && disableVegetationInteractions.Value; } }
    internal static bool DisableContainerInteractions { get { return disableContainerInteractions != null && disableContainerInteractions.Value; } }
    internal static BakeDestination OutputDestination { get { return bakeOutputLocation != null ? bakeOutputLocation.Value : BakeDestination.ModProfile; } }

    internal static bool IsProtectedDecoration(string name)
    {
        return Classification.IsProtectedDecoration(name);
    }

    internal static bool ShouldLockVegetation(string name, bool separated)
    {
        return Classification.ShouldLockVegetation(name, separated);
    }

    /// <summary>
    /// Runs once, guarded by config. ConsolidateConfig rewrites the file before anything is bound,
    /// so the entries read the merged values. Refresh builds the name sets, and any later setting
    /// change rebuilds them.
    /// </summary>
    internal static void Initialize()
    {
        if (config != null) return;
        config = BelbevanPlugin.Instance.Config;
        ConsolidateConfig(config);
        alwaysBake = config.Bind("General", "AlwaysBake", "", "Comma-separated prefab names forced into static geometry. Rebake after editing.");
        neverBake = config.Bind("General", "NeverBake", "", "Comma-separated prefab names retained as complete originals. Overrides AlwaysBake. Rebake after editing.");
        eternalFire = config.Bind<bool>("General", "EternalFire", false, "Keep Baker-managed fireplaces fueled and lit when supported. Rebake after changing.");
        infiniteOriginalHealth = config.Bind<bool>("General", "InfiniteOriginalHealth", true, "Protect Baker-managed original prefabs from damage. Does not affect ordinary world objects.");
        bakeOutputLocation = config.Bind("General", "BakeOutputLocation", BakeDestination.ModProfile,
            "Output location for generated files. ModProfile uses the active profile; Global uses the installation.");
        virtualSnapping = config.Bind<bool>("General", "EnableVirtualSnapping", false, "Experimental receiving snap points on baked geometry. Restart after changing.");
        bakeSnow = config.Bind<bool>("General", "BakeSnow", true, "Allow snow on baked geometry and retained originals. Disable to remove supported snow. Rebake to apply.");
        disableCropInteractions = config.Bind<bool>("General", "DisableCropInteractions", false, "Disable harvesting of Baker-managed crop originals. Rebake to apply.");
        disableVegetationInteractions = config.Bind<bool>("General", "DisableVegetationInteractions", false, "Disable picking Baker-managed vegetation originals. Rebake to apply.");
        disableContainerInteractions = config.Bind<bool>("General", "DisableContainerInteractions", false, "Disable opening Baker-managed container originals. Rebake to apply.");
        bakeInteractibles = config.Bind<bool>("General", "BakeInteractibles", false, "Convert eligible interactive prefabs to static geometry. Interaction is lost.");
        BindCategory("Rocks", false);
        BindCategory("Vegetation", false);
        BindCategory("ItemStands", false);
        BindCategory("Lights", false);
        BindCategory("Fireplaces", false);
        BindCategory("Doors", false);
        BindCategory("Containers", false);
        BindCategory("Beds", false);
        BindCategory("CraftingStations", false);
        BindCategory("AnimatedDecorations", false);
        Refresh();
        config.SettingChanged += delegate(object sender, SettingChangedEventArgs args) { Refresh(); };
    }

    /// <summary>
    /// Keys are "Bake" plus the name; these must also appear in ConsolidateConfig's known list, or
    /// consolidation would drop them.
    /// </summary>
    private static void BindCategory(string name, bool defaultValue)
    {
        categoryToggles[name] = config.Bind("General", "Bake" + name, defaultValue,
            "Convert category into static geometry. State and interactions are lost. Requires rebaking.");
    }

    /// <summary>
    /// Matches case-insensitively against the set cached by Refresh.
    /// </summary>
    internal static bool IsInOverride(string prefab, bool always)
    {
        if (config == null) Initialize();
        HashSet<string> names = always ? alwaysBakeNames : neverBakeNames;
        return names.Contains(prefab);
    }

    internal static int OverrideCount(bool always)
    {
        if (config == null) Initialize();
        HashSet<string> names = always ? alwaysBakeNames : neverBakeNames;
        return names.Count;
    }

    /// <summary>
    /// Modes: 0 adds to AlwaysBake and removes from NeverBake; 1 removes from AlwaysBake; 2 adds to
    /// NeverBake and removes from AlwaysBake; 3 removes from NeverBake; 4 clears both. Protected
    /// prefabs are rejected for modes 0 and 2. Crate and merchant checks block only mode 0. saved
    /// is true only after the file is written.
    /// </summary>
    internal static string ChangeOverride(string prefab, int mode, out bool saved, out bool rejected)
    {
        if (config == null) Initialize();
        saved = false;
        rejected = false;
        if (mode < 0 || mode > 4) throw new ArgumentOutOfRangeException("mode");
        if ((mode == 0 || mode == 2) && (Classification.IsExcluded(prefab, prefab) || Classification.IsBoundary(prefab, prefab)
            || (mode == 0 && (Classification.IsCrateOrBarrel(prefab, prefab) || Classification.IsMerchantProtected(prefab, prefab)))))
        {
            rejected = true; return "Rolling Pin: " + prefab + " is protected. No change.";
        }

        // One pair of sets is kept for comparison and the other is mutated. Both are parsed from
        // the current strings, not the cache.
        HashSet<string> oldAlways = Names(alwaysBake.Value), oldNever = Names(neverBake.Value);
        HashSet<string> always = Names(alwaysBake.Value), never = Names(neverBake.Value);
        switch (mode)
        {
            case 0: always.Add(prefab); never.Remove(prefab); break;
            case 1: always.Remove(prefab); break;
            case 2: never.Add(prefab); always.Remove(prefab); break;
            case 3: never.Remove(prefab); break;
            case 4: always.Remove(prefab); never.Remove(prefab); break;
        }
        // A request that changes nothing counts as rejected, except mode 4, where the name already
        // being absent is the expected outcome.
        if (always.SetEquals(oldAlways) && never.SetEquals(oldNever))
        {
            rejected = mode != 4;
            return "Rolling Pin: no override changes for " + prefab + ".";
        }

        // Auto-save is paused so both strings are written by one Save; the finally block restores
        // the flag.
        bool oldSave = config.SaveOnConfigSet;
        string oldAlwaysValue = alwaysBake.Value;
        string oldNeverValue = neverBake.Value;
        try
        {
            config.SaveOnConfigSet = false;
            // Sorted case-insensitively for a stable order: {"b", "A"} is written as "A, b".
            alwaysBake.Value = string.Join(", ", new SortedSet<string>(always, StringComparer.OrdinalIgnoreCase));
            neverBake.Value = string.Join(", ", new SortedSet<string>(never, StringComparer.OrdinalIgnoreCase));
            config.Save();
            saved = true;
        }
        catch
        {
            // Restores the previous strings before rethrowing. Refresh in the finally block still
            // rebuilds the cached sets from them.
            alwaysBake.Value = oldAlwaysValue;
            neverBake.Value = oldNeverValue;
            throw;
        }
        finally
        {
            config.SaveOnConfigSet = oldSave;
            Refresh();
        }

        return "Rolling Pin: override updated for " + prefab + ". Rebake to apply.";
    }

    /// <summary>
    /// Splits on commas, trims, drops blanks and removes duplicates case-insensitively: " a, ,A,b "
    /// gives {a, b}.
    /// </summary>
    private static HashSet<string> Names(string csv)
    {
        HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in csv.Split(','))
        {
            string value = raw.Trim();
            if (value.Length > 0) values.Add(value);
        }

        return values;
    }

    /// <summary>
    /// Rewrites the file into a single [General] section that holds only known keys, in the order
    /// of the known array. A rewrite is triggered by any non-General section, an unknown key, a
    /// duplicate key, or a section count other than one. Values from General win over other
    /// sections, and the last duplicate wins. Comments are not carried over.
    /// </summary>
    private static void ConsolidateConfig(ConfigFile file)
    {
        string path = file.ConfigFilePath;
        if (!File.Exists(path)) return;
        string[] known = new[]
        {
            "AlwaysBake", "NeverBake", "EternalFire", "InfiniteOriginalHealth", "BakeSnow", "BakeOutputLocation", "DisableCropInteractions", "DisableVegetationInteractions", "DisableContainerInteractions", "BakeInteractibles",
            "EnableVirtualSnapping", "BakeRocks", "BakeVegetation", "BakeItemStands",
            "BakeLights", "BakeFireplaces", "BakeDoors", "BakeContainers", "BakeBeds", "BakeCraftingStations", "BakeAnimatedDecorations"
        };
        HashSet<string> knownNames = new HashSet<string>(known, StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> general = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> foreign = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (IOException e) { Jotunn.Logger.LogError("[PrefabBaker] Cannot read CFG for consolidation: " + e.Message); return; }
        catch (UnauthorizedAccessException e) { Jotunn.Logger.LogError("[PrefabBaker] Cannot read CFG for consolidation: " + e.Message); return; }
        string section = "";
        bool changed = false;
        int sections = 0;
        foreach (string rawLine in lines)
        {
            string trimmed = rawLine.Trim();
            if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
            {
                section = trimmed.Substring(1, trimmed.Length - 2).Trim();
                sections++;
                if (!String.Equals(section, "General", StringComparison.OrdinalIgnoreCase))
                    changed = true;
                continue;
            }
            // Blank and comment lines are skipped and do not appear in a rewritten file.
            if (trimmed.Length == 0 || trimmed.StartsWith("#") || trimmed.StartsWith(";")) continue;
            int equals = trimmed.IndexOf('=');
            // Lines with no '=' or an empty key are ignored without forcing a rewrite.
            if (equals <= 0) continue;
            string key = trimmed.Substring(0, equals).Trim();
            if (!knownNames.Contains(key)) { changed = true; continue; }
            string value = trimmed.Substring(equals + 1).Trim();
            if (String.Equals(section, "General", StringComparison.OrdinalIgnoreCase))
            {
                if (general.ContainsKey(key)) changed = true;
                general[key] = value;
            }
            else
            {
                if (foreign.ContainsKey(key)) changed = true;
                foreign[key] = value;
                changed = true;
            }
        }

        // A file with no section header, or several, is rewritten even when every key is known.
        if (sections != 1) changed = true;
        if (!changed) return;
        List<string> output = new List<string>();
        output.Add("[General]");
        foreach (string key in known)
        {
            string value;
            if (general.TryGetValue(key, out value) || foreign.TryGetValue(key, out value))
                output.Add(key + " = " + value);
        }

        try
        {
            string backup = path + ".before-general-consolidation.bak";
            // The backup is made only once, so it keeps the earliest copy across later
            // consolidations.
            if (!File.Exists(backup)) File.Copy(path, backup);
            File.WriteAllLines(path, output);
            // Reload makes the entries bound afterwards see the rewritten values.
            file.Reload();
        }
        catch (IOException e) { Jotunn.Logger.LogError("[PrefabBaker] Could not consolidate CFG: " + e.Message); }
        catch (UnauthorizedAccessException e) { Jotunn.Logger.LogError("[PrefabBaker] Could not consolidate CFG: " + e.Message); }
    }

    /// <summary>
    /// The classification cache is cleared here so that prefabs are classified again after any
    /// setting change.
    /// </summary>
    private static void Refresh()
    {
        alwaysBakeNames = Names(alwaysBake.Value);
        neverBakeNames = Names(neverBake.Value);
        Classification.ClearCache();
    }

    internal static string Resolve(string original)
    {
        return Classification.Resolve(original);
    }

    private static bool Has(HashSet<string> set, string original, string registered)
    {
        return set.Contains(original) || set.Contains(registered);
    }

    /// <summary>
    /// Order sets precedence. Crate and merchant checks force the original before AlwaysBake is
    /// consulted. Excluded gives Skip, then Boundary. NeverBake is checked before AlwaysBake, so a
    /// name in both stays original. Category toggles come last.
    /// </summary>
    internal static string CategoryFor(string original, string registered)
    {
        if (config == null) Initialize();
        if (Classification.IsCrateOrBarrel(original, registered) || Classification.IsMerchantProtected(original, registered)) return "ForceOriginal";
        if (Classification.IsExcluded(original, registered)) return "Skip";
        if (Classification.IsBoundary(original, registered)) return "Boundary";
        if (Has(neverBakeNames, original, registered)) return "ForceOriginal";
        if (Has(alwaysBakeNames, original, registered)) return "ForceBake";
        string category = Classification.CategoryFor(original, registered);
        // Each toggle-controlled category becomes Structure when its toggle is on. Any other
        // category string is returned unchanged, and ModeFor maps unknown strings to Interactive.
        switch (category)
        {
            case "Rocks": return BakeCategory("Rocks") ? "Structure" : "Interactible";
            case "Vegetation": return BakeCategory("Vegetation") ? "Structure" : "Vegetation";
            case "Doors": case "ItemStands": case "Fireplaces": case "Containers": case "Lights": case "Beds": case "CraftingStations":
                return BakeCategory(category) ? "Structure" : "Interactible";
            case "AnimatedDecorations": return BakeCategory(category) ? "Structure" : "PreservedDecoration";
            case "Interactible": return BakeInteractibles ? "Structure" : "Interactible";
            default: return category;
        }
    }

    /// <summary>
    /// Maps the category string to a Mode; anything not listed falls back to Interactive.
    /// </summary>
    internal static Mode ModeFor(string original, string registered)
    {
        string category = CategoryFor(original, registered);
        switch (category)
        {
            case "Skip": return Mode.Skip;
            case "Boundary": return Mode.CollisionOnly;
            case "ForceBake": return Mode.Static;
            case "ForceOriginal": return Mode.Interactive;
            case "PreservedDecoration": return Mode.VisualSeparate;
            case "Vegetation": return Mode.VisualSeparate;
            case "Interactible": return Mode.Interactive;
            case "Structure": return Mode.Static;
            default: return Mode.Interactive;
        }
    }

    internal enum Mode
    {
        Static,
        Interactive,
        CollisionOnly,
        VisualSeparate,
        Skip
    }

    /// <summary>
    /// ModProfile is also the value used before the entry is bound.
    /// </summary>
    internal enum BakeDestination
    {
        ModProfile,
        Global
    }
}
