/*
 * Decides how each blueprint prefab is handled during baking by sorting its name into a category
 * and then into a Mode. Each public query sets itself up on first use by binding the plugin's
 * config entries. The comma-separated lists are parsed into case-insensitive sets and an alias
 * map, and these are rebuilt whenever any setting changes. CategoryFor checks the lists in a fixed
 * priority order and, if none match, inspects the registered prefab. ModeFor then combines that
 * category with the bake toggles.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BriviVan
{
    internal static class BelbevanBakeRules
    {
        /// <summary>
        /// ModeFor returns one of these values for every prefab; Skip comes only from the
        /// NeverInclude list.
        /// </summary>
        internal enum Mode { Static, Interactive, CollisionOnly, VisualSeparate, Skip }

        /// <summary>
        /// Stays null until Initialize runs, so a null value marks the class as not yet set up.
        /// </summary>
        private static ConfigFile config;
        private static ConfigEntry<bool> bakeVegetation;
        private static ConfigEntry<bool> bakeRocks;
        private static ConfigEntry<bool> bakeInteractibles;
        private static ConfigEntry<bool> bakeStructures;
        private static ConfigEntry<bool> snowCoverage;
        private static ConfigEntry<bool> disableAllSnow;
        private static ConfigEntry<string> interactive;
        private static ConfigEntry<string> boundaries;
        private static ConfigEntry<string> vegetation;
        private static ConfigEntry<string> preserved;
        private static ConfigEntry<string> skipped;
        private static ConfigEntry<string> aliases;
        private static ConfigEntry<string> alwaysBake;
        private static ConfigEntry<string> neverBake;
        private static ConfigEntry<string> protectedPrefabs;
        private static ConfigEntry<string> lockedVegetation;

        /// <summary>
        /// Fixed values that are not bound to the config file, so users cannot change them.
        /// </summary>
        internal static bool PreserveVegetationColliders => true;
        internal static bool LeafShadows => false;
        internal static bool StaticCollision => true;
        internal static float SpatialChunkSize => 16f;
        internal static bool GroupBySharedMaterial => true;
        internal static bool ProtectDungeonDecorations => true;
        internal static float SnowCoverageDistance => 200f;
        /// <summary>
        /// True only when the overhead check is on and DisableAllSnow is off. Like DisableAllSnow,
        /// it reads the entries without calling Initialize, so Initialize must have run first.
        /// </summary>
        internal static bool SnowCoverageEnabled => snowCoverage.Value && !disableAllSnow.Value;
        internal static bool DisableAllSnow => disableAllSnow.Value;
        /// <summary>
        /// Refresh replaces these sets as a whole rather than changing them in place; all of them
        /// ignore case.
        /// </summary>
        private static HashSet<string> interactiveNames, boundaryNames, vegetationNames,
            preservedNames, skippedNames, alwaysBakeNames, neverBakeNames,
            protectedNames, lockedNames;
        private static Dictionary<string, string> aliasMap;
        /// <summary>
        /// Membership is checked with the case-insensitive comparer, so "vinegreen" matches
        /// VineGreen.
        /// </summary>
        internal static bool IsProtectedDecoration(string name)
        {
            if (config == null) Initialize();
            return protectedNames.Contains(name);
        }

        /// <summary>
        /// The result comes only from whether the name is in the LockedVegetation set.
        /// </summary>
        internal static bool ShouldLockVegetation(string name, bool separated)
        {
            if (config == null) Initialize();
            return lockedNames.Contains(name);
        }


        /// <summary>
        /// Binds every entry under "General" with its default, builds the lookup sets, then
        /// subscribes to later setting changes.
        /// </summary>
        internal static void Initialize()
        {
            // Makes repeated calls harmless, which is why each query can call this on entry.
            if (config != null) return;
            config = BelbevanPlugin.Instance.Config;
            bakeVegetation = config.Bind("General", "BakeVegetation", false,
                "Combine vegetation into static geometry instead of preserving original prefabs. Requires rebaking.");
            bakeRocks = config.Bind("General", "BakeRocks", true,
                "Combine rock geometry. Requires rebaking.");
            bakeInteractibles = config.Bind("General", "BakeInteractibles", false,
                "Combine interactive objects, removing their individual interactions. Requires rebaking.");
            bakeStructures = config.Bind("General", "BakeStructures", true,
                "Combine structural geometry. Requires rebaking.");
            snowCoverage = config.Bind(
                "General",
                "EnableOverheadCheck",
                true,
                "BETA / EXPERIMENTAL: Attempt to detect overhead shelter and " +
                "suppress snow on covered baked surfaces. Roof-edge results may be " +
                "inaccurate. Restart to apply.");
            disableAllSnow = config.Bind(
                "General",
                "DisableAllSnow",
                false,
                "BETA / EXPERIMENTAL: Attempt to disable snow on baked materials and " +
                "separately spawned originals. Some vegetation shaders and snow " +
                "textures may be unaffected. Does not affect world weather. Restart to apply.");
            interactive = config.Bind("General", "InteractivePrefabs",
                "cloth_hanging_door_double,piece_cloth_hanging_door,piece_cloth_hanging_door_blue,dvergrtown_slidingdoor,crypt_skeleton_chest,TreasureChest_ashland_stone,TreasureChest_fCrypt,CastleKit_groundtorch,CastleKit_groundtorch_blue,piece_groundtorch_blue,piece_groundtorch_mist,piece_walltorch,MountainKit_brazier_blue,piece_brazierceiling01,piece_brazierfloor02,piece_dvergr_lantern,piece_dvergr_lantern_pole,piece_hoodedlantern,BogWitch_Fire_Pit,iron_grate,pickable_mushroom_magecap",
                "Prefab names retained as functional originals when interactive baking is disabled.");
            boundaries = config.Bind("General", "BoundaryPrefabs",
                "InvisibleFloor,InvisibleWall,BelbevanInvisibleFloor,BelbevanInvisibleWall,BelbevanInvisibleFloor4x4,BelbevanInvisibleWall4x4",
                "Collision-only prefabs; never baked as visible geometry.");
            vegetation = config.Bind("General", "SeparateVegetation",
                "FirTree,FirTree_small,FirTree_small_dead,Pinetree_01,Pinetree_Snow,SwampTree1,SwampTree1_Stub,SwampTree2_log,VineGreen,vines,VineAshlands,YggaShoot1,YggaShoot2,YggaShoot3,YggaShoot_small1,YggdrasilRoot,AshlandsBush1,AshlandsBush2,FernAshlands,Bush01,Bush01_heath,Bush02_en,shrub_2,shrub_2_heath",
                "Vegetation prefab names kept as originals when vegetation baking is disabled.");
            preserved = config.Bind("General", "PreserveOriginalPrefabs",
                "Morkhalla_Banner2,dvergrprops_banner,dvergrprops_curtain,piece_banner01,piece_banner11,piece_FairylightGarland",
                "Always keep these decorative prefab hierarchies, animations and effects.");
            skipped = config.Bind("General", "NeverInclude", "FireFlies,WaterLiquid",
                "Omit these prefab names completely. Has priority over all other lists.");
            aliases = config.Bind("General", "Aliases",
                "InvisibleFloor=BelbevanInvisibleFloor,InvisibleWall=BelbevanInvisibleWall",
                "Map blueprint names to registered prefabs: old=new.");
            alwaysBake = config.Bind("General", "AlwaysBake", "",
                "Always convert these prefab names to static geometry, except collision boundaries or excluded objects.");
            neverBake = config.Bind("General", "NeverBake", "",
                "Always spawn these prefab names as complete originals.");
            protectedPrefabs = config.Bind(
                "General",
                "ProtectedPrefabs",
                "VineGreen,vines,VineAshlands,piece_dvergr_lantern,piece_dvergr_lantern_pole,piece_hoodedlantern,cloth_hanging_door_double,piece_cloth_hanging_door,piece_cloth_hanging_door_blue,dvergrprops_curtain,Morkhalla_Banner2,dvergrprops_banner,piece_banner01,piece_banner11,piece_FairylightGarland,piece_walltorch,piece_groundtorch_blue,piece_groundtorch_mist,CastleKit_groundtorch,CastleKit_groundtorch_blue,MountainKit_brazier_blue,piece_brazierceiling01,piece_brazierfloor02,BogWitch_Fire_Pit",
                "Dungeon-spawned originals protected from WearNTear updates.");
            lockedVegetation = config.Bind(
                "General",
                "LockedVegetation",
                "FirTree,FirTree_small,Pinetree_01,FirTree_small_dead,Pinetree_Snow,Bush01,Bush01_heath,Bush02_en,shrub_2,shrub_02,shrub_2_heath",
                "Dungeon-spawned originals with gravity/settling physics locked; no effect on world vegetation.");
            // Must come after every Bind, because Refresh reads every entry's Value.
            Refresh();
            // Fires for a change to any entry in the plugin's ConfigFile, and each time it
            // rebuilds every set and the alias map.
            config.SettingChanged += (sender, args) => Refresh();
        }

        /// <summary>
        /// Splits on commas, trims each piece and drops empty ones, so " FirTree, ,firtree" gives
        /// one entry, "FirTree", because the comparer ignores case.
        /// </summary>
        private static HashSet<string> Names(string csv)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string name in csv.Split(','))
                if (name.Trim().Length > 0) set.Add(name.Trim());
            return set;
        }

        private static void Refresh()
        {
            interactiveNames = Names(interactive.Value);
            boundaryNames = Names(boundaries.Value);
            vegetationNames = Names(vegetation.Value);
            preservedNames = Names(preserved.Value);
            skippedNames = Names(skipped.Value);
            alwaysBakeNames = Names(alwaysBake.Value);
            neverBakeNames = Names(neverBake.Value);
            protectedNames = Names(protectedPrefabs.Value);
            lockedNames = Names(lockedVegetation.Value);
            // Each comma-separated pair needs an '=' that is neither its first nor its last
            // character. "=x", "x=" and pairs with no '=' are skipped. A later pair with the same
            // key overwrites an earlier one. The length check runs before trimming, so " =x"
            // passes and maps an empty key.
            aliasMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in aliases.Value.Split(','))
            {
                // With "InvisibleFloor=BelbevanInvisibleFloor", split is 14, giving the key
                // "InvisibleFloor" and the value "BelbevanInvisibleFloor".
                int split = pair.IndexOf('=');
                if (split > 0 && split < pair.Length - 1)
                    aliasMap[pair.Substring(0, split).Trim()] = pair.Substring(split + 1).Trim();
            }
        }

        /// <summary>
        /// Does a single lookup that is not chained: if a=b and b=c, then "a" resolves to "b".
        /// Names without an alias come back unchanged.
        /// </summary>
        internal static string Resolve(string original)
        {
            if (config == null) Initialize();
            return aliasMap.TryGetValue(original, out string alias) ? alias : original;
        }
        /// <summary>
        /// A list entry matches either the blueprint's own name or the name it resolved to, so a
        /// list may use either.
        /// </summary>
        private static bool Has(
            HashSet<string> set,
            string original,
            string registered)
        {
            return set.Contains(original) || set.Contains(registered);
        }

        /// <summary>
        /// The first matching list wins. NeverInclude beats everything, and boundaries beat
        /// AlwaysBake. AlwaysBake beats the preserved, NeverBake, vegetation and interactive lists,
        /// and preserved decorations beat NeverBake.
        /// </summary>
        internal static string CategoryFor(string original, string registered)
        {
            if (config == null) Initialize();

            if (Has(skippedNames, original, registered))
                return "Skip";
            if (Has(boundaryNames, original, registered))
                return "Boundary";
            if (Has(alwaysBakeNames, original, registered))
                return "ForceBake";
            if (Has(preservedNames, original, registered))
                return "PreservedDecoration";
            if (Has(neverBakeNames, original, registered))
                return "ForceOriginal";
            if (Has(vegetationNames, original, registered))
                return "Vegetation";
            if (Has(interactiveNames, original, registered))
                return "Interactible";

            // This lookup uses only the registered name; an unknown name gives null and falls
            // through to "Unclassified".
            GameObject prefab = PrefabManager.Instance.GetPrefab(registered);
            if (prefab != null)
            {
                // Searches children, including inactive ones, and runs before the Piece test, so a
                // Piece that holds a MineRock5 counts as a Rock.
                if (prefab.GetComponentInChildren<MineRock5>(true) != null)
                    return "Rock";
                if (prefab.GetComponent<Piece>() != null)
                    return "Structure";
            }
            return "Unclassified";
        }
        /// <summary>
        /// Five categories map to a fixed Mode. For the other four, a bake toggle chooses between
        /// Static and the kept form. For example, Pinetree_01 with BakeVegetation false gives
        /// VisualSeparate.
        /// </summary>
        internal static Mode ModeFor(string original, string registered)
        {
            string category = CategoryFor(original, registered);
            switch (category)
            {
                case "Skip":
                    return Mode.Skip;
                case "Boundary":
                    return Mode.CollisionOnly;
                case "ForceBake":
                    return Mode.Static;
                case "PreservedDecoration":
                    return Mode.VisualSeparate;
                case "ForceOriginal":
                    return Mode.Interactive;
                case "Vegetation":
                    return bakeVegetation.Value ? Mode.Static : Mode.VisualSeparate;
                case "Rock":
                    // Unbaked rocks become VisualSeparate, while unbaked structures and
                    // interactibles become Interactive.
                    return bakeRocks.Value ? Mode.Static : Mode.VisualSeparate;
                case "Interactible":
                    return bakeInteractibles.Value ? Mode.Static : Mode.Interactive;
                case "Structure":
                    return bakeStructures.Value ? Mode.Static : Mode.Interactive;
                default:
                    // Reached by "Unclassified", so unknown or unregistered prefabs are baked as
                    // static geometry.
                    return Mode.Static;
            }
        }
    }
}
