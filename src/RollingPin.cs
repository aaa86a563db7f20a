/*
 * Adds a workbench-crafted tool whose build menu holds five mode pieces, and turns a click with a
 * selected mode into an override call on the aimed world piece instead of a placement.
 * Registration clones the Hammer item, gives it a private copy of its shared data and its own
 * piece table, and then re-checks after item and piece registration that the table and modes are
 * still in place and that the Hoe and Hammer do not carry them. Harmony prefixes on PieceTable and
 * Player keep the modes visible, suppress the placement ghost, and route clicks, TryPlacePiece and
 * PlacePiece to ApplyOverrideOnce. A per-frame guard lets only one of those routes act per click.
 * UpdateHighlights, driven from outside, keeps a dictionary of tinted renderers in sync with
 * nearby pieces listed in the selected mode's override set, and always restores their original
 * property blocks when the mode, player or tool changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
namespace BriviVan;

internal static class RollingPin
{
    /// <summary>
    /// Registered item name, which VerifyItemTable also uses to find the item in ObjectDB.
    /// </summary>
    private const string ItemName = "PrefabBaker_RollingPin";
    /// <summary>
    /// Name of the mode table GameObject, which IsRollingPinEquipped uses as a fallback match, with
    /// or without the "(Clone)" suffix.
    /// </summary>
    private const string TableName = "_PrefabBaker_RollingPinTable";
    /// <summary>
    /// Mode piece names are this prefix plus the index 0 to 4. ModeIndex parses that suffix, and
    /// RemoveModesFromVanillaTables strips any piece whose name starts with the prefix.
    /// </summary>
    private const string ModePrefix = "PrefabBaker_RollingPin_";
    /// <summary>
    /// Index order is the mode number used everywhere: 0 and 1 act on the Always list, 2 and 3 on
    /// the Never list, and 4 resets. These strings also go into the known-recipe set so the modes
    /// show as unlocked.
    /// </summary>
    private static readonly string[] Names =
    [
        "Add to Always Bake", "Remove from Always Bake",
        "Add to Never Bake", "Remove from Never Bake",
        "Reset to Automatic"
    ];
    private static readonly string[] Descriptions =
    [
        "Force this type of prefab into baked geometry.",
        "Stop forcing this prefab to be baked.",
        "Preserve this prefab as a complete object.",
        "Stop forcing this prefab to remain separate.",
        "Remove both overrides and use automatic classification."
    ];
    /// <summary>
    /// Filled by Create in the same index order as Names. EnsureModePieces skips slots that are
    /// still null.
    /// </summary>
    private static readonly GameObject[] ModePrefabs = new GameObject[5];
    private static PieceTable modeTable;
    private static PieceTable originalHoeTable;
    private static PieceTable originalHammerTable;
    /// <summary>
    /// Frame number of the last applied click. It starts at -1 so the first frame can never match.
    /// </summary>
    private static int lastActionFrame = -1;
    /// <summary>
    /// These three flags limit their warnings to one log line per session.
    /// </summary>
    private static bool reportedFeedbackFailure;
    private static bool reportedInvalidMode;
    private static bool reportedPlaceFallback;
    private const float HighlightRadius = 8f;
    private const float HighlightInterval = 0.4f;
    private static float nextHighlightRefresh;
    /// <summary>
    /// Fixed buffer for OverlapSphereNonAlloc. Hits past 768 colliders in one scan are dropped by
    /// Unity.
    /// </summary>
    private static readonly Collider[] NearbyColliders = new Collider[768];
    private static readonly HashSet<GameObject> SeenObjects =
        new HashSet<GameObject>();
    private static readonly HashSet<Renderer> SeenRenderers =
        new HashSet<Renderer>();
    /// <summary>
    /// Tinted renderers mapped to the original property block of each material slot. Only renderers
    /// with at least one tinted slot are stored.
    /// </summary>
    private static readonly Dictionary<Renderer,
        List<HighlightSlot>> Highlighted =
        new Dictionary<Renderer, List<HighlightSlot>>();
    /// <summary>
    /// Scratch list so renderers can be restored without changing Highlighted while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<Renderer> ToRemove = [];
    private static readonly Color BlueTint =
        new Color(0.35f, 0.65f, 1f, 1f);
    private static readonly Color BlueEmission =
        new Color(0.12f, 0.3f, 0.65f, 1f);
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BaseColorId =
        Shader.PropertyToID("_BaseColor");
    private static readonly int EmissionColorId =
        Shader.PropertyToID("_EmissionColor");
    /// <summary>
    /// Mode and player the current highlights belong to. -1 and null mean nothing is tracked, which
    /// is the state ClearHighlights returns to.
    /// </summary>
    private static int highlightedMode = -1;
    private static Player highlightedPlayer;

    /// <summary>
    /// One tinted material slot of a renderer, with the property block it held before tinting.
    /// </summary>
    private sealed class HighlightSlot
    {
        internal Renderer Renderer;
        internal int MaterialIndex;
        internal MaterialPropertyBlock Original;
    }

    /// <summary>
    /// Create runs once the vanilla prefabs exist, because it needs the Hammer and Hoe prefabs.
    /// </summary>
    internal static void Register()
    {
        Jotunn.Logger.LogInfo(
            "[PrefabBaker] Rolling Pin build: RP-20261126-rejectnoanim");
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }
    /// <summary>
    /// Detaches every handler Create may have added and restores any tinted renderers.
    /// </summary>
    internal static void Unregister()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        PieceManager.OnPiecesRegistered -= EnsureModesRegistered;
        ItemManager.OnItemsRegistered -= VerifyItemTable;
        ClearHighlights();
    }

    /// <summary>
    /// On success and on failure alike, Create unsubscribes itself, so it runs at most once. A
    /// failure part-way is logged and is not retried.
    /// </summary>
    private static void Create()
    {
        try
        {
            var table = new GameObject(TableName);
            modeTable = table.AddComponent<PieceTable>();
            // The mode table cannot remove pieces and hides the advanced menu. Its pieces are
            // selectors, not buildables.
            modeTable.m_canRemovePieces = false;
            modeTable.m_hideAdvancedMenu = true;
            modeTable.m_skill = Skills.SkillType.None;
            if (!PieceManager.Instance.AddPieceTable(
                    new CustomPieceTable(table)))
                throw new InvalidOperationException(
                    "Could not register the rolling pin mode table.");

            // The item icon is loaded first, so a missing resource throws before any mode piece is
            // built.
            var icon = LoadIcon("rollingpin.png");
            for (var index = 0; index < Names.Length; index++)
            {
                // Each mode is a bare GameObject parented under the table object, carrying only a
                // Piece component. It has no resources, so selecting it costs nothing.
                var pieceObject = new GameObject(ModePrefix + index);
                pieceObject.transform.SetParent(table.transform, false);
                var piece = pieceObject.AddComponent<Piece>();
                piece.m_name = Names[index];
                piece.m_description = Descriptions[index];
                piece.m_icon = LoadIcon("mode" + index + ".png");
                piece.m_category = Piece.PieceCategory.Misc;
                piece.m_usage = Piece.UsageTagFlags.NoConfigurationNeeded;
                piece.m_repairPiece = false;
                piece.m_canRotate = false;
                piece.m_resources = [];
                ModePrefabs[index] = pieceObject;
                modeTable.m_pieces.Add(pieceObject);
            }

            var itemConfig = new ItemConfig
            {
                Name = "Rolling Pin",
                Description = "Choose a bake override, then click a world piece.",
                CraftingStation = CraftingStations.Workbench,
                Icon = icon
            };
            itemConfig.AddRequirement("Wood", 2);

            // Clone a real hammer shell (proven NetView/animation shape),
            // then replace its gameplay data. Do not build it from an empty
            // prefab or change Hammer's shared data.
            var hoePrefab = PrefabManager.Instance.GetPrefab("Hoe");
            var hammerPrefab = PrefabManager.Instance.GetPrefab("Hammer");
            // The vanilla tools' tables are recorded now, so VerifyItemTable can put them back if
            // one of them is later found pointing at the mode table.
            originalHoeTable =
                hoePrefab != null
                    ? hoePrefab.GetComponent<ItemDrop>()
                          ?.m_itemData.m_shared.m_buildPieces
                    : null;
            originalHammerTable =
                hammerPrefab != null
                    ? hammerPrefab.GetComponent<ItemDrop>()
                          ?.m_itemData.m_shared.m_buildPieces
                    : null;
            var customItem = new CustomItem(ItemName, "Hammer", itemConfig);
            // MemberwiseClone gives the item a SharedData object of its own, whether or not the
            // cloned item shares the Hammer's. Without it, the writes below could change the real
            // Hammer.
            customItem.ItemDrop.m_itemData.m_shared =
                CloneShared(customItem.ItemDrop.m_itemData.m_shared);
            var shared = customItem.ItemDrop.m_itemData.m_shared;
            shared.m_buildPieces = modeTable;
            shared.m_icons = [icon];
            shared.m_useDurability = false;
            if (shared.m_attack != null)
            {
                // The shallow copy still shares the attack object with its source, so the attack
                // is replaced by Clone() before stamina is zeroed.
                shared.m_attack = shared.m_attack.Clone();
                shared.m_attack.m_attackStamina = 0f;
            }
            if (!ItemManager.Instance.AddItem(customItem))
                throw new InvalidOperationException(
                    "Could not register the Rolling Pin item.");

            // These handlers are attached only after the item registers successfully. They
            // re-check the table and item after later registration passes.
            PieceManager.OnPiecesRegistered += EnsureModesRegistered;
            ItemManager.OnItemsRegistered += VerifyItemTable;
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError(
                "[PrefabBaker] Rolling Pin registration failed: " + e);
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
        }
    }
    /// <summary>
    /// Invokes object.MemberwiseClone by reflection because it is protected. The result is a
    /// shallow copy: reference fields such as m_attack and m_buildPieces still point at the
    /// source's objects.
    /// </summary>
    private static ItemDrop.ItemData.SharedData CloneShared(
        ItemDrop.ItemData.SharedData source)
    {
        if (source == null)
            throw new InvalidOperationException(
                "Rolling Pin item has no shared data.");
        var memberwiseClone = typeof(object).GetMethod(
            "MemberwiseClone",
            BindingFlags.NonPublic | BindingFlags.Instance);
        return (ItemDrop.ItemData.SharedData)
            memberwiseClone.Invoke(source, null);
    }
    /// <summary>
    /// Makes every built mode appear exactly once in the mode table. Any other table, or a null
    /// one, is ignored. The walk runs backwards so RemoveAt never shifts entries that are still to
    /// be checked. Null entries are dropped, the copy nearest the end is kept, and earlier copies
    /// are removed. Example for mode A with [A, null, A]: slot 2 sets found, slot 1 is removed as
    /// null, slot 0 is removed as a duplicate, leaving [A]. A mode that is absent is appended.
    /// </summary>
    private static void EnsureModePieces(PieceTable table)
    {
        if (table == null || table != modeTable)
            return;
        for (var index = 0; index < ModePrefabs.Length; index++)
        {
            var piece = ModePrefabs[index];
            if (piece == null)
                continue;

            var found = false;
            for (var slot = table.m_pieces.Count - 1; slot >= 0; slot--)
            {
                var existing = table.m_pieces[slot];
                if (existing == null)
                {
                    table.m_pieces.RemoveAt(slot);
                    continue;
                }
                if (existing.name != piece.name)
                    continue;
                if (found)
                    table.m_pieces.RemoveAt(slot);
                else
                    found = true;
            }

            if (!found)
                table.m_pieces.Add(piece);
        }
    }
    private static void EnsureModesRegistered() =>
        EnsureModePieces(modeTable);
    /// <summary>
    /// Runs after items are registered. It repairs three states in order: item data shared with Hoe
    /// or Hammer, a vanilla tool pointing at the mode table, and the item pointing at some other
    /// table. It then checks the mode pieces again and strips them from vanilla tables.
    /// </summary>
    private static void VerifyItemTable()
    {
        if (ObjectDB.instance == null || modeTable == null)
            return;
        var itemPrefab = ObjectDB.instance.GetItemPrefab(ItemName);
        var itemDrop =
            itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
        if (itemDrop == null)
        {
            Jotunn.Logger.LogError(
                "[PrefabBaker] Rolling Pin missing from ObjectDB.");
            return;
        }
        var hoePrefab = ObjectDB.instance.GetItemPrefab("Hoe");
        var hoeDrop =
            hoePrefab != null ? hoePrefab.GetComponent<ItemDrop>() : null;
        var hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
        var hammerDrop =
            hammerPrefab != null ? hammerPrefab.GetComponent<ItemDrop>() : null;
        // Reference equality. If the item's SharedData is the same object as a vanilla tool's, the
        // table assignment below would affect that tool too, so a private copy is made first.
        if ((hoeDrop != null &&
             itemDrop.m_itemData.m_shared == hoeDrop.m_itemData.m_shared) ||
            (hammerDrop != null &&
             itemDrop.m_itemData.m_shared ==
                 hammerDrop.m_itemData.m_shared))
        {
            if (BelbevanPlugin.VerboseDiagnostics)
                Jotunn.Logger.LogInfo(
                    "[PrefabBaker] Isolating Rolling Pin shared item data.");
            itemDrop.m_itemData.m_shared = CloneShared(
                itemDrop.m_itemData.m_shared);
        }
        if ((hoeDrop != null &&
             hoeDrop.m_itemData.m_shared.m_buildPieces == modeTable) ||
            (hammerDrop != null &&
             hammerDrop.m_itemData.m_shared.m_buildPieces == modeTable))
        {
            Jotunn.Logger.LogError(
                "[PrefabBaker] A vanilla tool references the Rolling Pin table; " +
                "restoring its original table.");
            // A tool is restored only if Create recorded a table for it. Otherwise it keeps
            // pointing at the mode table and only the error is logged.
            if (hoeDrop != null &&
                hoeDrop.m_itemData.m_shared.m_buildPieces == modeTable &&
                originalHoeTable != null)
                hoeDrop.m_itemData.m_shared.m_buildPieces =
                    originalHoeTable;
            if (hammerDrop != null &&
                hammerDrop.m_itemData.m_shared.m_buildPieces == modeTable &&
                originalHammerTable != null)
                hammerDrop.m_itemData.m_shared.m_buildPieces =
                    originalHammerTable;
        }
        if (itemDrop.m_itemData.m_shared.m_buildPieces != modeTable)
        {
            if (BelbevanPlugin.VerboseDiagnostics)
                Jotunn.Logger.LogInfo(
                    "[PrefabBaker] Correcting Rolling Pin piece table " +
                    "after item registration.");
            itemDrop.m_itemData.m_shared.m_buildPieces = modeTable;
        }
        EnsureModePieces(modeTable);
        RemoveModesFromVanillaTables();
    }

    /// <summary>
    /// Removes any mode-prefixed piece from the Hoe's and Hammer's tables, walking backwards so
    /// removals don't skip entries. A tool already pointing at the mode table is skipped, so its
    /// modes are not stripped.
    /// </summary>
    private static void RemoveModesFromVanillaTables()
    {
        if (ObjectDB.instance == null)
            return;
        var tools = new[] { "Hoe", "Hammer" };
        for (var toolIndex = 0; toolIndex < tools.Length; toolIndex++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(tools[toolIndex]);
            var itemDrop =
                prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var pieceTable = itemDrop?.m_itemData?.m_shared?.m_buildPieces;
            if (pieceTable == null || pieceTable == modeTable)
                continue;
            for (var index = pieceTable.m_pieces.Count - 1; index >= 0;
                 index--)
            {
                var piece = pieceTable.m_pieces[index];
                if (piece != null &&
                    piece.name.StartsWith(ModePrefix,
                        StringComparison.Ordinal))
                    pieceTable.m_pieces.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Reads an icon embedded in this assembly under "BriviVan." plus the file name, and turns it
    /// into a sprite. A missing resource, a short read or undecodable bytes each throw.
    /// </summary>
    private static Sprite LoadIcon(string filename)
    {
        using (var stream = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream(
                       "BriviVan." + filename))
        {
            if (stream == null)
                throw new FileNotFoundException(
                    "Missing Rolling Pin icon", filename);
            // checked makes a stream longer than int.MaxValue throw OverflowException instead of
            // wrapping to a wrong length.
            var bytes = new byte[checked((int)stream.Length)];
            var offset = 0;
            // Stream.Read may return fewer bytes than asked, so the loop keeps reading until the
            // buffer is full. A zero return before then means the stream ended early.
            while (offset < bytes.Length)
            {
                var read = stream.Read(
                    bytes, offset, bytes.Length - offset);
                if (read == 0)
                    throw new EndOfStreamException(filename);
                offset += read;
            }
            // The 2x2 size is only an initial size. LoadImage resizes the texture to the decoded
            // image, and the sprite rect is taken from the resulting width and height.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            texture.name = filename;
            if (!Jotunn.Utils.AssetUtils.LoadImage(texture, bytes))
                throw new InvalidDataException(
                    "Invalid Rolling Pin icon: " + filename);
            // Sprite covering the whole texture, with its pivot at the centre and 100 pixels per
            // unit.
            return Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f);
        }
    }

    // One player action may appear as both Attack and a place/game-pad action
    // in the same frame; only the first one may write the override.
    private static void ApplyOverrideOnce(Player player, int mode)
    {
        if (lastActionFrame == Time.frameCount)
            return;
        lastActionFrame = Time.frameCount;
        ApplyOverride(player, mode);
    }

    /// <summary>
    /// True when the player's current build table is the mode table, or a table object named like
    /// it.
    /// </summary>
    private static bool IsRollingPinEquipped(Player player)
    {
        var table = player?.GetBuildTool();
        if (table == null)
            return false;
        // The custom hammer's build menu is the rolling pin table. Identify the
        // clone shell by that table, not its prefab name.
        if (table == modeTable)
            return true;
        // Name fallback for a table that is not the stored modeTable reference but has the same
        // name, with or without Unity's "(Clone)" suffix.
        var name = table.gameObject.name;
        return name == TableName || name == TableName + "(Clone)";
    }

    /// <summary>
    /// Maps a piece to its mode number, or -1 for null and for any piece outside the five modes.
    /// The 7 characters removed are "(Clone)", so "PrefabBaker_RollingPin_3(Clone)" gives
    /// "PrefabBaker_RollingPin_3", which matches index 3.
    /// </summary>
    private static int ModeIndex(Piece piece)
    {
        if (piece == null)
            return -1;
        var name = piece.gameObject.name;
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - 7);
        for (var index = 0; index < ModePrefabs.Length; index++)
            if (name == ModePrefix + index)
                return index;
        return -1;
    }

    /// <summary>
    /// Resolves the aimed prefab name, passes it to BelbevanBakeRules.ChangeOverride, and chooses
    /// feedback from the two flags it returns. Mode 4 never plays the animation or the success
    /// effect.
    /// </summary>
    private static void ApplyOverride(Player player, int mode)
    {
        Vector3 feedbackPosition;
        var prefab = TargetPrefab(player, out feedbackPosition);
        if (prefab == null)
        {
            Jotunn.Logger.LogWarning(
                "[PrefabBaker] Rolling Pin target not found. Aim at an original " +
                "registered piece, not terrain or a baked mesh.");
            // Reset to Automatic is also valid when nothing else needs clearing.
            if (mode != 4)
                PlayRejectedFeedback(feedbackPosition);
            return;
        }
        try
        {
            bool saved, rejected;
            // Any exception here, including one from ChangeOverride, is caught below. The click is
            // logged as failed and, except for mode 4, answered with the rejected effect.
            var message = BelbevanBakeRules.ChangeOverride(
                prefab, mode, out saved, out rejected);
            Jotunn.Logger.LogInfo("[PrefabBaker] " + message);
            if (saved)
            {
                if (mode != 4)
                {
                    PlayHammerAnimation(player);
                    PlayFeedback(feedbackPosition, mode);
                }
                // Refresh immediately if the cursor remains on the same target.
                nextHighlightRefresh = 0f;
            }
            else if (rejected)
            {
                // Rejected feedback plays only when saved is false and rejected is true.
                // When both are false, nothing plays beyond the log line.
                PlayRejectedFeedback(feedbackPosition);
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogError(
                "[PrefabBaker] Could not save Rolling Pin override: " + e);
            if (mode != 4)
                PlayRejectedFeedback(feedbackPosition);
        }
    }
    // Plays the Hammer's attack animation locally without starting an attack.
    private static void PlayHammerAnimation(Player player)
    {
        if (player == null || ObjectDB.instance == null)
            return;
        var hammerPrefab = ObjectDB.instance.GetItemPrefab("Hammer");
        var hammerDrop = hammerPrefab != null
            ? hammerPrefab.GetComponent<ItemDrop>()
            : null;
        var hammerAttack = hammerDrop?.m_itemData?.m_shared?.m_attack;
        var animation = hammerAttack?.m_attackAnimation;
        var animator = player.GetComponent<ZSyncAnimation>();
        if (animator == null || string.IsNullOrEmpty(animation))
            return;
        player.FaceLookDirection();
        animator.SetTrigger(animation);
    }
    /// <summary>
    /// Meant to be called repeatedly. Any player, tool or mode change clears everything first.
    /// Modes 0 and 1 highlight Always-list pieces, 2 and 3 Never-list pieces, and mode 4 or a
    /// non-mode selection highlights nothing. A rescan happens at most every 0.4 seconds of
    /// unscaled time, tints renderers newly in range, and restores the ones no longer seen.
    /// </summary>
    internal static void UpdateHighlights()
    {
        var player = Player.m_localPlayer;
        if (player == null || !player.InPlaceMode() ||
            !IsRollingPinEquipped(player))
        {
            ClearHighlights();
            return;
        }
        var mode = ModeIndex(player.GetBuildTool()?.GetSelectedPiece());
        // Switching between an Always mode and a Never mode changes which list applies, so old
        // tints are restored before new ones are added. Resetting the timer to zero makes the new
        // mode scan at once.
        if (mode != highlightedMode || highlightedPlayer != player)
        {
            ClearHighlights();
            highlightedMode = mode;
            highlightedPlayer = player;
            nextHighlightRefresh = 0f;
        }
        if (mode < 0 || mode == 4)
            return;
        if (Time.unscaledTime < nextHighlightRefresh)
            return;
        nextHighlightRefresh = Time.unscaledTime + HighlightInterval;
        var wantAlways = mode == 0 || mode == 1;
        var count = BelbevanBakeRules.OverrideCount(wantAlways);
        // No collider or material access when the mode has no entries.
        if (count == 0)
        {
            ClearHighlightedRenderers();
            return;
        }
        var mask = LayerMask.GetMask("Default", "Default_small",
            "static_solid", "piece", "piece_nonsolid", "terrain", "vehicle");
        // Collects colliders within 8 units of the player on the same layers TryHit uses. Trigger
        // colliders are ignored.
        var found = Physics.OverlapSphereNonAlloc(
            player.transform.position, HighlightRadius,
            NearbyColliders, mask, QueryTriggerInteraction.Ignore);
        SeenObjects.Clear();
        SeenRenderers.Clear();
        for (var index = 0; index < found; index++)
        {
            var collider = NearbyColliders[index];
            // The buffer slot is cleared as soon as it is read, so the static array does not keep
            // destroyed colliders alive between scans.
            NearbyColliders[index] = null;
            if (collider == null)
                continue;
            var obj = WorldObject(collider);
            // Several colliders often belong to one object. The HashSet Add returns false for
            // repeats, so each object is checked only once per scan.
            if (obj == null || !SeenObjects.Add(obj))
                continue;
            var name = UnclonedName(obj.name);
            // Pieces named with the BakedPrefab_ prefix are skipped whatever the override lists
            // hold, matching RegisteredName's refusal to target them.
            if (name.StartsWith("BakedPrefab_", StringComparison.OrdinalIgnoreCase) ||
                !BelbevanBakeRules.IsInOverride(name, wantAlways))
                continue;
            // Includes inactive children. Only mesh and skinned mesh renderers are tinted.
            var renderers = obj.GetComponentsInChildren<Renderer>(true);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                if (renderer == null ||
                    !(renderer is MeshRenderer) &&
                    !(renderer is SkinnedMeshRenderer))
                    continue;
                SeenRenderers.Add(renderer);
                if (!Highlighted.ContainsKey(renderer))
                    AddHighlight(renderer);
            }
        }
        // A renderer tinted earlier but absent from this scan is out of range, off the list, or
        // destroyed, so it is restored.
        ToRemove.Clear();
        foreach (var renderer in Highlighted.Keys)
            if (!SeenRenderers.Contains(renderer))
                ToRemove.Add(renderer);
        for (var index = 0; index < ToRemove.Count; index++)
            RestoreHighlight(ToRemove[index]);
        ToRemove.Clear();
    }

    /// <summary>
    /// Climbs from a collider to the object that owns it. ZNetView has priority, then Piece,
    /// TreeBase and TreeLog. A collider under none of these yields null and is ignored.
    /// </summary>
    private static GameObject WorldObject(Collider collider)
    {
        var view = collider.GetComponentInParent<ZNetView>();
        if (view != null)
            return view.gameObject;
        var piece = collider.GetComponentInParent<Piece>();
        if (piece != null)
            return piece.gameObject;
        var tree = collider.GetComponentInParent<TreeBase>();
        if (tree != null)
            return tree.gameObject;
        var log = collider.GetComponentInParent<TreeLog>();
        return log != null ? log.gameObject : null;
    }

    /// <summary>
    /// Strips Unity's 7-character "(Clone)" suffix. Any other name is returned unchanged.
    /// </summary>
    private static string UnclonedName(string name) =>
        name.EndsWith("(Clone)", StringComparison.Ordinal)
            ? name.Substring(0, name.Length - 7)
            : name;

    /// <summary>
    /// Tints each material slot that has _Color or _BaseColor through a per-slot
    /// MaterialPropertyBlock, so the shared materials themselves are never changed. Slots without
    /// either property stay as they are. A renderer with no tintable slot is not recorded, so it is
    /// tried again on every scan.
    /// </summary>
    private static void AddHighlight(Renderer renderer)
    {
        var materials = renderer.sharedMaterials;
        var slots = new List<HighlightSlot>();
        for (var index = 0; index < materials.Length; index++)
        {
            var material = materials[index];
            if (material == null)
                continue;
            var hasColor = material.HasProperty(ColorId);
            var hasBase = material.HasProperty(BaseColorId);
            if (!hasColor && !hasBase)
                continue;
            var original = new MaterialPropertyBlock();
            // Two blocks are read from the same slot: one is kept untouched for restoring, the
            // other receives the tint on top of any values already set there.
            renderer.GetPropertyBlock(original, index);
            var tinted = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(tinted, index);
            if (hasColor)
            {
                var color = material.GetColor(ColorId);
                // Moves the colour 80% of the way to BlueTint and keeps its alpha. A white base
                // (1, 1, 1) becomes (1 + 0.8 × (0.35 − 1), 1 + 0.8 × (0.65 − 1), 1) = (0.48, 0.72,
                // 1).
                var tintedColor = Color.Lerp(color, BlueTint, 0.8f);
                tintedColor.a = color.a;
                tinted.SetColor(ColorId, tintedColor);
            }
            if (hasBase)
            {
                var color = material.GetColor(BaseColorId);
                var tintedColor = Color.Lerp(color, BlueTint, 0.8f);
                tintedColor.a = color.a;
                tinted.SetColor(BaseColorId, tintedColor);
            }
            if (material.HasProperty(EmissionColorId))
                tinted.SetColor(EmissionColorId, BlueEmission);
            renderer.SetPropertyBlock(tinted, index);
            slots.Add(new HighlightSlot
            {
                Renderer = renderer,
                MaterialIndex = index,
                Original = original
            });
        }
        if (slots.Count > 0)
            Highlighted.Add(renderer, slots);
    }

    /// <summary>
    /// Writes back each slot's saved block and drops the renderer from the map. A renderer
    /// destroyed in the meantime compares equal to null under Unity and is skipped, but is still
    /// removed.
    /// </summary>
    private static void RestoreHighlight(Renderer renderer)
    {
        List<HighlightSlot> slots;
        if (!Highlighted.TryGetValue(renderer, out slots))
            return;
        for (var index = 0; index < slots.Count; index++)
        {
            var slot = slots[index];
            if (slot.Renderer != null)
                slot.Renderer.SetPropertyBlock(
                    slot.Original, slot.MaterialIndex);
        }
        Highlighted.Remove(renderer);
    }

    // Restore every currently highlighted renderer while preserving its mode.
    // Used when the visible override count drops to zero.
    private static void ClearHighlightedRenderers()
    {
        // The keys are copied first because RestoreHighlight removes entries from Highlighted.
        ToRemove.Clear();
        ToRemove.AddRange(Highlighted.Keys);
        for (var index = 0; index < ToRemove.Count; index++)
            RestoreHighlight(ToRemove[index]);
        ToRemove.Clear();
        SeenObjects.Clear();
        SeenRenderers.Clear();
    }

    /// <summary>
    /// The early return avoids work on every call made while the tool is not in use. Unlike
    /// ClearHighlightedRenderers, this also forgets the tracked mode and player, so the next update
    /// starts fresh.
    /// </summary>
    private static void ClearHighlights()
    {
        if (Highlighted.Count == 0 && highlightedMode == -1 &&
            highlightedPlayer == null)
            return;
        ClearHighlightedRenderers();
        highlightedMode = -1;
        highlightedPlayer = null;
    }
    // Adding modes get one effect, removing modes another. Rejected input
    // gets one softer cue.
    private static void PlayFeedback(Vector3 position, int mode)
    {
        // Modes 0 and 2 add an override and get the "add" effect. Modes 1 and 3 fall to the
        // default. ApplyOverride never passes mode 4 here.
        switch (mode)
        {
            case 0:
            case 2:
                PlayEffect(position, "fx_guardstone_permitted_add");
                break;
            default:
                PlayEffect(position, "fx_guardstone_permitted_removed");
                break;
        }
    }

    private static void PlayRejectedFeedback(Vector3 position) =>
        PlayEffect(position, "fx_drown");

    // Runtime-only VFX; a missing or failing effect leaves the override
    // result intact.
    private static void PlayEffect(Vector3 position, string prefabName)
    {
        try
        {
            var effectPrefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(prefabName)
                : null;
            if (effectPrefab == null)
            {
                ReportFeedbackFailure(prefabName + " not found in ZNetScene");
                return;
            }
            var effect = UnityEngine.Object.Instantiate(
                effectPrefab, position, Quaternion.identity);
            if (effect != null && effect.GetComponentInChildren<ZNetView>(true) == null)
                UnityEngine.Object.Destroy(effect, 6f);
        }
        catch (Exception e)
        {
            ReportFeedbackFailure(e.Message);
        }
    }

    /// <summary>
    /// Only the first failure of the session is logged. Later failures are silent, whatever their
    /// reason.
    /// </summary>
    private static void ReportFeedbackFailure(string reason)
    {
        if (reportedFeedbackFailure)
            return;
        reportedFeedbackFailure = true;
        Jotunn.Logger.LogWarning(
            "[PrefabBaker] Rolling Pin feedback effect unavailable: " + reason);
    }
    /// <summary>
    /// Returns the registered prefab name of the aimed object, or null, and always sets an effect
    /// position. That position starts 1.5 units ahead of the player and 1 unit up, so rejected
    /// feedback has a place even when nothing is hit. The hovered piece is tried first. Otherwise
    /// the camera ray's collider is climbed in the same order as WorldObject.
    /// </summary>
    private static string TargetPrefab(Player player, out Vector3 effectPosition)
    {
        effectPosition = player.transform.position +
            player.transform.forward * 1.5f + Vector3.up;

        var hoverPiece = player.GetHoveringPiece();
        if (hoverPiece != null)
        {
            var hoverPrefab = RegisteredName(hoverPiece.gameObject);
            if (hoverPrefab != null)
            {
                effectPosition = hoverPiece.transform.position + Vector3.up * 0.5f;
                // Override the origin with the aimed point when the ray is the
                // hit piece itself; otherwise keep the centre-heightened point.
                RaycastHit ray;
                if (TryHit(player, out ray) &&
                    ray.collider.GetComponentInParent<Piece>() == hoverPiece)
                    effectPosition = ray.point + ray.normal * 0.08f;
                return hoverPrefab;
            }
        }

        RaycastHit raycast;
        if (!TryHit(player, out raycast))
            return null;
        // The effect sits 0.08 units off the hit surface along its normal, so it is not buried in
        // the mesh.
        effectPosition = raycast.point + raycast.normal * 0.08f;
        var hit = raycast.collider.transform;
        GameObject owner = null;
        var view = hit.GetComponentInParent<ZNetView>();
        if (view != null) owner = view.gameObject;
        else
        {
            var piece = hit.GetComponentInParent<Piece>();
            if (piece != null) owner = piece.gameObject;
            else
            {
                var tree = hit.GetComponentInParent<TreeBase>();
                if (tree != null) owner = tree.gameObject;
                else
                {
                    var log = hit.GetComponentInParent<TreeLog>();
                    if (log != null) owner = log.gameObject;
                }
            }
        }
        var result =
            owner != null ? RegisteredName(owner) : null;
        if (result != null)
            effectPosition = raycast.point + raycast.normal * 0.08f;
        return result;
    }

    /// <summary>
    /// Casts up to 50 units from the camera, then accepts the hit only within the player's place
    /// distance plus 1.25. With an m_maxPlaceDistance of 5, a hit 6 units from the player passes
    /// and one 7 units away fails.
    /// </summary>
    private static bool TryHit(Player player, out RaycastHit hit)
    {
        hit = default(RaycastHit);
        if (GameCamera.instance == null)
            return false;
        var camera = GameCamera.instance.transform;
        var mask = LayerMask.GetMask("Default", "Default_small",
            "static_solid", "piece", "piece_nonsolid", "terrain", "vehicle");
        return Physics.Raycast(camera.position, camera.forward,
                out hit, 50f, mask) &&
            Vector3.Distance(hit.point, player.transform.position) <=
                player.m_maxPlaceDistance + 1.25f;
    }

    /// <summary>
    /// Returns the name without its clone suffix, but only if Jotunn's PrefabManager or ZNetScene
    /// knows a prefab of that name. BakedPrefab_ objects and unknown names give null, which
    /// ApplyOverride reports as no target.
    /// </summary>
    private static string RegisteredName(GameObject obj)
    {
        var name = obj.name;
        if (name.EndsWith("(Clone)", StringComparison.Ordinal))
            name = name.Substring(0, name.Length - 7);
        if (name.StartsWith(
            "BakedPrefab_", StringComparison.OrdinalIgnoreCase))
            return null;
        return PrefabManager.Instance.GetPrefab(name) != null ||
            ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null
                ? name : null;
    }


    // The mode pieces must remain visible in the rolling pin's own piece
    // table.
    [HarmonyPatch(typeof(PieceTable), "UpdateAvailable")]
    private static class ShowModesInRollingPinTable
    {
        /// <summary>
        /// knownRecipies is a ref parameter, so assigning the copy makes the original method see
        /// the mode names as known. This happens only while the player's tool is this table.
        /// </summary>
        private static void Prefix(
            PieceTable __instance,
            ref HashSet<string> knownRecipies,
            Player player)
        {
            if (__instance != modeTable || player == null ||
                player.GetBuildTool() != modeTable || knownRecipies == null)
                return;
            EnsureModePieces(modeTable);
            // Never mutate the caller's set; work on a copy.
            var augmented =
                new HashSet<string>(knownRecipies, knownRecipies.Comparer);
            for (var index = 0; index < Names.Length; index++)
                augmented.Add(Names[index]);
            knownRecipies = augmented;
        }
    }

    // Mode pieces get no placement ghost.
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")]
    private static class PreventModeGhost
    {
        /// <summary>
        /// Returning false skips the original, so no ghost is created for a mode. Any ghost left
        /// from an earlier selection is destroyed and the field is cleared. Other players and
        /// non-mode pieces run the original.
        /// </summary>
        private static bool Prefix(
            Player __instance,
            ref GameObject ___m_placementGhost)
        {
            if (__instance == null ||
                !IsRollingPinEquipped(__instance) ||
                ModeIndex(__instance.GetBuildTool()?.GetSelectedPiece()) < 0)
                return true;
            if (___m_placementGhost != null)
            {
                UnityEngine.Object.Destroy(___m_placementGhost);
                ___m_placementGhost = null;
            }
            return false;
        }
    }

    // Claim every selected input, so the vanilla click cannot place through
    // a hit or fall through to a separate attack branch.
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "UpdatePlacement")]
    private static class UseModeInput
    {
        /// <summary>
        /// Returns true, letting vanilla placement run, unless the tool is the rolling pin or a
        /// mode is selected, and Attack or JoyPlace was pressed this frame. Such a press is always
        /// consumed. It applies the override only when both hold, and otherwise logs one warning.
        /// </summary>
        private static bool Prefix(Player __instance, bool takeInput)
        {
            if (!takeInput || __instance == null || __instance.IsDead() ||
                !__instance.InPlaceMode() || Hud.IsPieceSelectionVisible() ||
                Hud.InRadial())
                return true;
            var table = __instance.GetBuildTool();
            var selected = table?.GetSelectedPiece();
            var selectedMode = ModeIndex(selected);
            var rollingPin = IsRollingPinEquipped(__instance);
            if (!rollingPin && selectedMode < 0)
                return true;
            if (!ZInput.GetButtonDown("Attack") &&
                !ZInput.GetButtonDown("JoyPlace"))
                return true;
            if (rollingPin && selectedMode >= 0)
            {
                Jotunn.Logger.LogInfo(
                    "[PrefabBaker] Rolling Pin clicked: " +
                    Names[selectedMode]);
                ApplyOverrideOnce(__instance, selectedMode);
            }
            else if (!reportedInvalidMode)
            {
                reportedInvalidMode = true;
                Jotunn.Logger.LogWarning(
                    "[PrefabBaker] Rolling Pin click blocked: invalid mode or " +
                    "piece table. Selected=" +
                    (selected != null ? selected.gameObject.name : "none") +
                    ", table=" + (table != null ? table.gameObject.name : "none"));
            }
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    private static class PreventModePlacement
    {
        /// <summary>
        /// Setting __result to false and returning false skips the original and reports the
        /// placement as failed for any mode piece, whichever tool is held. Ordinary pieces pass
        /// through.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            var mode = ModeIndex(piece);
            if (mode < 0) return true;
            // Never let the custom mode spawn a ZNetView part.
            __result = false;
            if (__instance != null && IsRollingPinEquipped(__instance))
                ApplyOverrideOnce(__instance, mode);
            else if (!reportedInvalidMode)
            {
                reportedInvalidMode = true;
                Jotunn.Logger.LogWarning(
                    "[PrefabBaker] Blocked mode placement outside Rolling Pin's " +
                    "piece table.");
            }
            return false;
        }
    }

    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(Player), "PlacePiece")]
    private static class PreventWorldMode
    {
        /// <summary>
        /// Skips the original for mode pieces, so no world object is created. The override is
        /// applied only when the rolling pin is equipped, and ApplyOverrideOnce ignores this call
        /// if another route already acted this frame.
        /// </summary>
        private static bool Prefix(Player __instance, Piece piece)
        {
            var mode = ModeIndex(piece);
            if (mode < 0) return true;
            // Fallback when PlacePiece is reached directly: apply the
            // override but never spawn a world piece.
            if (!reportedPlaceFallback)
            {
                reportedPlaceFallback = true;
                Jotunn.Logger.LogWarning(
                    "[PrefabBaker] Rolling Pin action reached Player.PlacePiece; " +
                    "blocking world spawn.");
            }
            if (__instance != null && IsRollingPinEquipped(__instance))
                ApplyOverrideOnce(__instance, mode);
            return false;
        }
    }
}
