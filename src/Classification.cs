/*
 * Sorts prefabs into category strings by combining hand-kept name lists with the components found
 * on the registered prefab, and answers related yes/no questions used when deciding what may be
 * baked. CategoryFor checks merchant or creature identity first, then asks Inspect for a
 * component-based category, then lets the name lists override or refine it. Inspect is shared by
 * most queries and tests components in a fixed order where the first match wins. Category results
 * are memoised per name pair and merchant results per registered name, and both stay until
 * ClearCache runs. Bake permission itself is always delegated to BelbevanBakeRules.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace BriviVan
{
    internal static class Classification
    {
        private const string AdditionalVegetation = "Beech1,Beech_small1,Beech_small2,Beech_Stub,Birch1,Birch1_aut,Birch2,Birch2_aut,BirchStub,Oak1,OakStub,FirTree_big,FirTree_Stub,FirTree_Big_plantable_Stub,FirTree_Snow_Stub,PineTree,Pinetree_01_Stub,Pinetree_Snow_Stub,Pinetree_Snow_dead,SwampTree1_log,SwampTree2,SwampTree2_darkland,AshlandsTree1,AshlandsTree3,AshlandsTree4,AshlandsTree5,AshlandsTree6,AshlandsTree6_big,AshlandsTreeLog1,AshlandsTreeLog2,AshlandsTreeLogHalf1,AshlandsTreeLogHalf2,AshlandsTreeStump1,AshlandsTreeStump2,AshlandsTreeStump3,SnowFirTree,SnowFirTree_small,Bush01_deepnorth,BlueberryBush,CloudberryBush,LingonberryBush,RaspberryBush,Beech_Sapling,Birch_Sapling,Oak_Sapling001,FirTree_Sapling,FirTree_big_Sapling,Oak_Sapling,PineTree_Sapling,beech_log,beech_log_half,Birch_log,Birch_log_half,Oak_log,Oak_log_half,FirTree_log,FirTree_log_half,FirTree_Big_log,FirTree_big_log_half,FirTree_oldLog,FirTree_oldLog_deepnorth,FirTree_Snow_log,FirTree_Snow_log_half,PineTree_log,PineTree_log_half,PineTree_Snow_log,PineTree_Snow_log_half,PineTree_Snow_log_half_frost_troll,PineTree_Snow_log_XL,PineTree_Snow_log_XL_half,SwampTree1_log,yggashoot_log,yggashoot_log_half,AshlandsBranch1,AshlandsBranch2,AshlandsBranch3,BigBranch,HugeRoot1,root07,root08,root11,root12,VineAsh,VineAsh_sapling,VineGreen_sapling,Greydwarf_Root,Pickable_Branch,Pickable_Branch_Snow";
        private const string RootedTreeNames = "Beech1,Beech_small1,Beech_small2,Birch1,Birch1_aut,Birch2,Birch2_aut,Oak1,FirTree_big,PineTree,SwampTree2,SwampTree2_darkland,AshlandsTree1,AshlandsTree3,AshlandsTree4,AshlandsTree5,AshlandsTree6,AshlandsTree6_big,SnowFirTree,SnowFirTree_small,FirTree,FirTree_small,Pinetree_01,Pinetree_Snow,SwampTree1,YggaShoot1,YggaShoot2,YggaShoot3,YggaShoot_small1,YggdrasilRoot";
        private const string KnownFireplaces = "BogWitch_Fire_Pit,bonfire,Cinder_campfire,fire_pit,fire_pit_haldor,fire_pit_hildir,fire_pit_iron,CastleKit_groundtorch,CastleKit_groundtorch_blue,CastleKit_groundtorch_green,MountainKit_brazier,MountainKit_brazier_blue,MountainKit_brazier_purple,piece_brazierceiling01,piece_brazierfloor01,piece_brazierfloor02,piece_groundtorch,piece_groundtorch_blue,piece_groundtorch_green,piece_groundtorch_mist,piece_groundtorch_wood,piece_walltorch,Morkhalla_firepit,Morkhalla_giant_railing_torch";
        private const string KnownEffects = "prop_bonfire,prop_piece_brazierfloor01,HouseFire";
        private const string KnownCrates = "dvergrprops_crate,dvergrprops_crate_long,dvergrprops_crate_ashlands,dvergrprops_crate_planned,dvergrprops_crate_long_planned,dvergrcrate,CargoCrate,Crate_box,Crate_boxBroken,Crate_boxBrokenLOD,Crate_boxLOD,Crate_content,Crate_lid,Crate_lidLOD";
        /// <summary>
        /// The sets below are built once from comma-separated lists, and some reuse others by
        /// string concatenation. Interactive holds every fireplace, Decorations holds every crate
        /// and effect, Vegetation holds all of AdditionalVegetation, and Locked holds every rooted
        /// tree.
        /// </summary>
        private static readonly HashSet<string> KnownVegetation = Names(AdditionalVegetation);
        private static readonly HashSet<string> RootedTrees = Names(RootedTreeNames);
        private static readonly HashSet<string> Fireplaces = Names(KnownFireplaces);
        private static readonly HashSet<string> Effects = Names(KnownEffects);
        private static readonly HashSet<string> Crates = Names(KnownCrates);
        private static readonly HashSet<string> Interactive = Names("cloth_hanging_door_double,piece_cloth_hanging_door,piece_cloth_hanging_door_blue,dvergrtown_slidingdoor,crypt_skeleton_chest,TreasureChest_ashland_stone,TreasureChest_fCrypt,CastleKit_groundtorch,CastleKit_groundtorch_blue,piece_groundtorch_blue,piece_groundtorch_mist,piece_walltorch,MountainKit_brazier_blue,piece_brazierceiling01,piece_brazierfloor02,piece_dvergr_lantern,piece_dvergr_lantern_pole,piece_hoodedlantern,BogWitch_Fire_Pit,iron_grate,pickable_mushroom_magecap," + KnownFireplaces);
        private static readonly HashSet<string> Boundaries = Names("InvisibleFloor,InvisibleWall,BelbevanInvisibleFloor,BelbevanInvisibleWall,BelbevanInvisibleFloor4x4,BelbevanInvisibleWall4x4");
        private static readonly HashSet<string> Vegetation = Names("FirTree,FirTree_small,FirTree_small_dead,Pinetree_01,Pinetree_Snow,SwampTree1,SwampTree1_Stub,SwampTree2_log,VineGreen,vines,VineAshlands,YggaShoot1,YggaShoot2,YggaShoot3,YggaShoot_small1,YggdrasilRoot,AshlandsBush1,AshlandsBush2,FernAshlands,Bush01,Bush01_heath,Bush02_en,shrub_2,shrub_2_heath," + AdditionalVegetation);
        private static readonly HashSet<string> Decorations = Names("Morkhalla_Banner2,dvergrprops_banner,dvergrprops_curtain,piece_banner01,piece_banner11,piece_FairylightGarland," + KnownCrates + "," + KnownEffects);
        private static readonly HashSet<string> Excluded = Names("FireFlies,WaterLiquid");
        private static readonly HashSet<string> Protected = Names("VineGreen,vines,VineAshlands,piece_dvergr_lantern,piece_dvergr_lantern_pole,piece_hoodedlantern,cloth_hanging_door_double,piece_cloth_hanging_door,piece_cloth_hanging_door_blue,dvergrprops_curtain,Morkhalla_Banner2,dvergrprops_banner,piece_banner01,piece_banner11,piece_FairylightGarland,piece_walltorch,piece_groundtorch_blue,piece_groundtorch_mist,CastleKit_groundtorch,CastleKit_groundtorch_blue,MountainKit_brazier_blue,piece_brazierceiling01,piece_brazierfloor02,BogWitch_Fire_Pit");
        private static readonly HashSet<string> Locked = Names(RootedTreeNames + ",FirTree,FirTree_small,Pinetree_01,FirTree_small_dead,Pinetree_Snow,Bush01,Bush01_heath,Bush02_en,shrub_2,shrub_02,shrub_2_heath");
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "InvisibleFloor", "BelbevanInvisibleFloor" },
            { "InvisibleWall", "BelbevanInvisibleWall" }
        };
        private static readonly Dictionary<string, string> Cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, bool> MerchantCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Splits on commas, trims each piece and drops empty pieces, so a trailing comma or a
        /// doubled entry (SwampTree1_log appears twice in AdditionalVegetation) is harmless. The
        /// resulting set ignores case, so "bonfire" and "Bonfire" count as the same entry.
        /// </summary>
        private static HashSet<string> Names(string text)
        {
            HashSet<string> values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string value in text.Split(','))
            {
                string name = value.Trim();
                if (name.Length > 0)
                {
                    values.Add(name);
                }
            }
            return values;
        }

        /// <summary>
        /// Most queries carry two names for one object, and a match on either one is enough.
        /// </summary>
        private static bool Has(HashSet<string> names, string original, string registered)
        {
            return names.Contains(original) || names.Contains(registered);
        }

        /// <summary>
        /// Categories computed before a prefab was registered stay cached as "Unclassified" until
        /// this runs, because the cache never rechecks an existing entry.
        /// </summary>
        internal static void ClearCache()
        {
            Cache.Clear();
            MerchantCache.Clear();
        }
        /// <summary>
        /// The lookup ignores case, so "invisiblefloor" also maps to BelbevanInvisibleFloor. Names
        /// with no alias are returned unchanged.
        /// </summary>
        internal static string Resolve(string name)
        {
            string resolved;
            return Aliases.TryGetValue(name, out resolved) ? resolved : name;
        }
        internal static bool IsCrateOrBarrel(string original, string registered)
        {
            return IsCrateOrBarrelName(original) || IsCrateOrBarrelName(registered);
        }
        /// <summary>
        /// This is a case-insensitive substring test rather than an exact list lookup, so any name
        /// containing "crate" or "barrel" matches, for example "CargoCrate". A null or empty name
        /// returns false.
        /// </summary>
        private static bool IsCrateOrBarrelName(string name)
        {
            return !string.IsNullOrEmpty(name) && (name.IndexOf("crate", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("barrell", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        internal static bool IsExcluded(string original, string registered) { return Has(Excluded, original, registered); }
        internal static bool IsBoundary(string original, string registered) { return Has(Boundaries, original, registered); }
        /// <summary>
        /// Only exact names in the crate list qualify, and only while the Containers category is
        /// not being baked.
        /// </summary>
        internal static bool PreserveRenderer(string name) { return Crates.Contains(name) && !BelbevanBakeRules.BakeCategory("Containers"); }
        /// <summary>
        /// Looks the prefab up by exact name and rejects it if it is missing, has a Piece on its
        /// root, or has a Container or Bed anywhere in its hierarchy, including inactive children.
        /// After that, any ItemDrop is enough to accept it. Otherwise it must inspect as
        /// AnimatedDecorations and that category must be enabled for baking.
        /// </summary>
        internal static bool IsCollisionFreeDecoration(string name)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null || prefab.GetComponent<Piece>() != null ||
                prefab.GetComponentInChildren<Container>(true) != null ||
                prefab.GetComponentInChildren<Bed>(true) != null)
            {
                return false;
            }
            if (prefab.GetComponentInChildren<ItemDrop>(true) != null)
            {
                return true;
            }
            return Inspect(prefab) == "AnimatedDecorations" && BelbevanBakeRules.BakeCategory("AnimatedDecorations");
        }
        /// <summary>
        /// Name lists are checked first and need no prefab. The component fallback uses only the
        /// registered name, and either a TreeBase or a TreeLog is enough.
        /// </summary>
        internal static bool IsVegetationIdentity(string original, string registered)
        {
            if (Has(Vegetation, original, registered) || Has(KnownVegetation, original, registered))
            {
                return true;
            }
            GameObject prefab = PrefabManager.Instance.GetPrefab(registered);
            return prefab != null && (prefab.GetComponentInChildren<TreeBase>(true) != null ||
                prefab.GetComponentInChildren<TreeLog>(true) != null);
        }
        internal static bool IsProtectedDecoration(string name) { return Protected.Contains(name); }
        /// <summary>
        /// Names in Locked are always locked. Rooted trees, and any prefab with a TreeBase, are
        /// locked only when separated is true. Prefabs that carry only a TreeLog are never locked
        /// through the component check, so logs are locked only if their name is listed.
        /// </summary>
        internal static bool ShouldLockVegetation(string name, bool separated)
        {
            if (Locked.Contains(name)) { return true; }
            if (!separated) { return false; }
            if (RootedTrees.Contains(name)) { return true; }
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            return prefab != null && prefab.GetComponentInChildren<TreeBase>(true) != null;
        }
        /// <summary>
        /// The key joins the two names with a NUL character so that pairs such as ("ab","c") and
        /// ("a","bc") cannot collide. A null name concatenates as an empty string. The cache
        /// ignores case, so pairs that differ only in case share one result.
        /// </summary>
        internal static string CategoryFor(string original, string registered)
        {
            string key = original + "\0" + registered;
            string cached;
            if (Cache.TryGetValue(key, out cached)) { return cached; }
            GameObject prefab = PrefabManager.Instance.GetPrefab(registered);
            // The merchant check comes before everything else and its result is cached too, so a
            // trader prefab that also carries a Container is still reported as Interactible.
            if (IsMerchantOrNpc(prefab) || HasMerchantIdentity(original) || HasMerchantIdentity(registered))
            {
                Cache[key] = "Interactible";
                return "Interactible";
            }
            // Only the registered name is used to find the prefab. The original name takes part
            // only in the list lookups.
            string category = prefab == null ? "Unclassified" : Inspect(prefab);
            // List membership beats any component category, and a crate name applied afterwards
            // beats vegetation.
            if (Has(Vegetation, original, registered) || Has(KnownVegetation, original, registered)) { category = "Vegetation"; }
            if (Has(Crates, original, registered)) { category = "Containers"; }
            // Fallback lists apply only when inspection found nothing more specific. For example,
            // "bonfire" with a registered Fireplace stays "Fireplaces", but when its prefab is
            // missing it goes from "Unclassified" to "Interactible" through the fireplace list.
            // "piece_banner01" inspected as Structure becomes PreservedDecoration.
            if (category == "Structure" || category == "Unclassified")
            {
                if (Has(Vegetation, original, registered) || Has(KnownVegetation, original, registered)) { category = "Vegetation"; }
                else if (Has(Interactive, original, registered) || Has(Fireplaces, original, registered)) { category = "Interactible"; }
                else if (Has(Decorations, original, registered) || Crates.Contains(original) || Crates.Contains(registered) || Has(Effects, original, registered)) { category = "PreservedDecoration"; }
            }
            Cache[key] = category;
            return category;
        }
        /// <summary>
        /// Checks every MonoBehaviour in the hierarchy, including inactive children. For each one
        /// it walks the type's base classes up to, but not including, MonoBehaviour, so any script
        /// derived from a class named Character or BaseAI also counts. Null entries are skipped
        /// rather than treated as a match.
        /// </summary>
        private static bool IsMerchantOrNpc(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null)
                {
                    continue;
                }
                for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    string name = type.Name;
                    if (name.Equals("Trader", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Merchant", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Vendor", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Shopkeeper", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("BaseAI", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Character", StringComparison.OrdinalIgnoreCase) ||
                        name.IndexOf("Merchant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Trader", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Vendor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("Shopkeeper", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Case-insensitive substring test, so a name such as "TraderStall" matches. A null or
        /// empty name returns false.
        /// </summary>
        private static bool HasMerchantIdentity(string name)
        {
            return !string.IsNullOrEmpty(name) && (name.IndexOf("merchant", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("trader", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("vendor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("shopkeeper", StringComparison.OrdinalIgnoreCase) >= 0);
        }
        /// <summary>
        /// The name test runs on every call and is never cached. The component test is cached by
        /// registered name alone, so the original name does not affect the cached value. The
        /// registered name must not be null when the name test fails, because Dictionary keys
        /// cannot be null.
        /// </summary>
        internal static bool IsMerchantProtected(string original, string registered)
        {
            if (HasMerchantIdentity(original) || HasMerchantIdentity(registered))
            {
                return true;
            }
            bool cached;
            if (MerchantCache.TryGetValue(registered, out cached))
            {
                return cached;
            }
            cached = IsMerchantOrNpc(PrefabManager.Instance.GetPrefab(registered));
            MerchantCache[registered] = cached;
            return cached;
        }
        /// <summary>
        /// A null prefab inspects as "Unclassified", so the answer then depends on whether that
        /// category is enabled for baking.
        /// </summary>
        internal static bool AllowsStaticVisualSnapshot(GameObject prefab)
        {
            return BelbevanBakeRules.BakeCategory(Inspect(prefab));
        }
        /// <summary>
        /// Returns true when the prefab's look depends on live state that a static snapshot would
        /// lose. Structures and null prefabs never need it.
        /// </summary>
        internal static bool NeedsOriginalVisuals(GameObject prefab)
        {
            if (prefab == null)
            {
                return false;
            }
            if (Inspect(prefab) == "Structure")
            {
                return false;
            }
            // A bakeable prefab, or an Interactible one while interactibles are baked, can skip
            // the original visuals only when it has no skinned mesh, Animator or
            // MaterialVariation. Evaluating CategoryFor with prefab.name for both names also fills
            // the category cache under that pair.
            if (AllowsStaticVisualSnapshot(prefab) || (BelbevanBakeRules.BakeInteractibles && CategoryFor(prefab.name, prefab.name) == "Interactible"))
            {
                bool dynamic = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ||
                    prefab.GetComponentInChildren<Animator>(true) != null ||
                    prefab.GetComponentInChildren<MaterialVariation>(true) != null;
                if (!dynamic)
                {
                    return false;
                }
            }
            // This applies to prefabs not handled above, and to bakeable ones that failed the
            // dynamic test. Either way, any of these three components means the original visuals
            // must stay.
            if (prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null ||
                prefab.GetComponentInChildren<MaterialVariation>(true) != null ||
                prefab.GetComponentInChildren<Animator>(true) != null)
            {
                return true;
            }
            // Inactive children are included, but renderers that are disabled or have no property
            // block are ignored. On a root carrying both Piece and WearNTear every renderer is
            // skipped, so such a prefab falls through and returns false.
            MeshRenderer[] renderers = prefab.GetComponentsInChildren<MeshRenderer>(true);
            foreach (MeshRenderer renderer in renderers)
            {
                if (renderer != null && renderer.enabled && renderer.HasPropertyBlock())
                {
                    // Structural wear is editable and often destructive; keep it construction-owned instead
                    // of freezing any accidental property block on a Piece/WearNTear renderer.
                    if (prefab.GetComponent<Piece>() != null && prefab.GetComponent<WearNTear>() != null)
                    {
                        continue;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Tests run top to bottom and the first match wins. A prefab with both a Container and a
        /// Light becomes "Containers", and one with a Fireplace and a TreeBase becomes
        /// "Fireplaces". Most checks search the whole hierarchy including inactive children, but
        /// the structural flag looks only at the root.
        /// </summary>
        private static string Inspect(GameObject prefab)
        {
            if (prefab == null) { return "Unclassified"; }
            if (prefab.GetComponentInChildren<Container>(true) != null) { return "Containers"; }
            if (prefab.GetComponentInChildren<Bed>(true) != null) { return "Beds"; }
            if (prefab.GetComponentInChildren<ItemStand>(true) != null || prefab.GetComponentInChildren<ArmorStand>(true) != null) { return "ItemStands"; }
            if (prefab.GetComponentInChildren<Door>(true) != null) { return "Doors"; }
            if (prefab.GetComponentInChildren<Fireplace>(true) != null) { return "Fireplaces"; }
            if (prefab.GetComponentInChildren<TreeBase>(true) != null || prefab.GetComponentInChildren<TreeLog>(true) != null) { return "Vegetation"; }
            // Object ownership comes before render ownership: mixed animated/creature rigs must not be
            // mistaken for safe animated decorations simply because they contain renderers.
            if (prefab.GetComponentInChildren<SpawnArea>(true) != null || prefab.GetComponentInChildren<CreatureSpawner>(true) != null) { return "Interactible"; }
            // Destructible and HitArea are grouped with the rock components, so any destructible
            // prop reaching this point is reported as Rocks.
            if (prefab.GetComponentInChildren<MineRock>(true) != null || prefab.GetComponentInChildren<MineRock5>(true) != null || prefab.GetComponentInChildren<Destructible>(true) != null || prefab.GetComponentInChildren<HitArea>(true) != null) { return "Rocks"; }
            if (prefab.GetComponentInChildren<CraftingStation>(true) != null || prefab.GetComponentInChildren<StationExtension>(true) != null || prefab.GetComponentInChildren<CookingStation>(true) != null || prefab.GetComponentInChildren<Smelter>(true) != null || prefab.GetComponentInChildren<Fermenter>(true) != null || prefab.GetComponentInChildren<Beehive>(true) != null || prefab.GetComponentInChildren<Incinerator>(true) != null) { return "CraftingStations"; }
            if (prefab.GetComponentInChildren<Sign>(true) != null || prefab.GetComponentInChildren<TeleportWorld>(true) != null || prefab.GetComponentInChildren<Pickable>(true) != null || prefab.GetComponentInChildren<PickableItem>(true) != null || prefab.GetComponentInChildren<Turret>(true) != null || prefab.GetComponentInChildren<Trap>(true) != null || prefab.GetComponentInChildren<Switch>(true) != null || prefab.GetComponentInChildren<ToggleSwitch>(true) != null || prefab.GetComponentInChildren<MapTable>(true) != null || prefab.GetComponentInChildren<SapCollector>(true) != null || prefab.GetComponentInChildren<PrivateArea>(true) != null || prefab.GetComponentInChildren<ShieldGenerator>(true) != null) { return "Interactible"; }
            if (prefab.GetComponentInChildren<Light>(true) != null) { return "Lights"; }
            // Computed here but used only below, after every component-specific category has had
            // its chance.
            bool structural = prefab.GetComponent<Piece>() != null || prefab.GetComponent<WearNTear>() != null;
            if (prefab.GetComponentInChildren<SkinnedMeshRenderer>(true) != null || prefab.GetComponentInChildren<Animator>(true) != null || prefab.GetComponentInChildren<MaterialVariation>(true) != null) { return "AnimatedDecorations"; }
            // Effect-only renderers remain structures; residue and fireplace fire are identified by exact identity.
            // Meshless children are inert bookkeeping and must not mask a mixed static/logic structure.
            if (!structural && (prefab.GetComponentInChildren<ParticleSystem>(true) != null || prefab.GetComponentInChildren<LineRenderer>(true) != null || prefab.GetComponentInChildren<TrailRenderer>(true) != null)) { return "AnimatedDecorations"; }
            // Reaching this point means no earlier category matched. A prefab with no MeshFilter
            // anywhere has nothing static to bake.
            if (prefab.GetComponentInChildren<MeshFilter>(true) == null) { return "Unclassified"; }
            // A structure is a static container. Any non-ownership script could mean the
            // visual subset must remain live, so it forfeits Structures classification.
            MonoBehaviour[] behaviours = prefab.GetComponentsInChildren<MonoBehaviour>(true);
            // A null entry, such as a missing script, makes the prefab Unclassified at once. When
            // the root is structural, every behaviour is skipped, so any Piece or WearNTear root
            // with a mesh becomes Structure. For other prefabs, a script whose type comes from a
            // different assembly than Piece's disqualifies it, while ZNetView, Piece and WearNTear
            // are always allowed. An empty behaviour array also yields Structure.
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour == null) { return "Unclassified"; }
                if (behaviour is ZNetView || behaviour is Piece || behaviour is WearNTear || structural) { continue; }
                if (behaviour.GetType().Assembly != typeof(Piece).Assembly) { return "Unclassified"; }
            }
            return "Structure";
        }
    }
}
