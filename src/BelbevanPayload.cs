/*
 * Spawns a recorded list of prefabs around a root object when a clone of that root starts, and
 * patches game methods so the spawned objects keep special behavior. Configure stores prefab
 * names, transform matrices and vegetation flags in a static map keyed by the root's prefab name.
 * Start on each clone reads that entry back, waits for networking, and instantiates every entry
 * relative to its own transform. Networked prefabs are spawned only on the server and tagged with
 * ZDO flags, while non-networked ones are spawned on each peer and parented to the root. The
 * Harmony patches and the CreateObject postfix read those flags, or a marker component, to block
 * wear, damage, physics and interactions and to reapply visual fixes when objects are rebuilt from
 * their ZDOs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace BriviVan
{
    internal sealed class BelbevanDynamicSpawner : MonoBehaviour
    {
        private const string ClothDoorName = "cloth_hanging_door_double";
        /// <summary>
        /// Limits how many spawned entries get diagnostic logging: indexes below 20 always get a
        /// SOURCE line, and the shared transformProbes counter stops the probe logs once it reaches
        /// 20.
        /// </summary>
        private const int MaxTransformProbes = 20;
        /// <summary>
        /// Shared by two probe paths in Start: the placement check only starts while the count is
        /// below 9, and the verbose transform probe runs while it is below 20. Both paths increment
        /// this same counter.
        /// </summary>
        private int transformProbes;

        /// <summary>
        /// Keyed by the root's prefab name with any "(Clone)" suffix removed, so each clone finds
        /// the data its template was configured with. The comparison is ordinal, so the match is
        /// case-sensitive. A second Configure for the same key replaces the earlier entry.
        /// </summary>
        private static readonly Dictionary<string, SpawnConfig> Configs =
            new Dictionary<string, SpawnConfig>(StringComparer.Ordinal);

        /// <summary>
        /// Holds one root's spawn list as parallel arrays: entry i combines Names[i], Matrices[i]
        /// and Vegetation[i]. Start rejects the entry unless all three arrays are non-null and the
        /// same length.
        /// </summary>
        private sealed class SpawnConfig
        {
            internal string[] Names;
            internal Matrix4x4[] Matrices;
            internal bool[] Vegetation;
            internal float YOffset;
        }

        private static bool VerboseDiagnostics { get { return BelbevanPlugin.VerboseDiagnostics; } }

        private string[] names;
        private Matrix4x4[] matrices;
        private bool[] vegetation;
        private float yOffset;
        /// <summary>
        /// KeyPrefix plus an entry index names a per-entry flag on the root ZDO. The other keys are
        /// flags set on each spawned object's own ZDO, and the patches below read them.
        /// </summary>
        private const string KeyPrefix = "prefabbaker_original_";
        internal const string OriginalZdoKey = "prefabbaker_dungeon_original";
        internal const string SceneryZdoKey = "prefabbaker_scenery_lock";
        internal const string DecorationZdoKey = "prefabbaker_protected_decoration";
        internal const string VisualSnowZdoKey = "prefabbaker_no_snow";
        internal const string VisualClothZdoKey = "prefabbaker_cloth_lod";

        /// <summary>
        /// Strips one trailing "(Clone)", so "Crypt(Clone)" becomes "Crypt" and "Crypt" is
        /// unchanged. "Crypt(Clone)(Clone)" becomes "Crypt(Clone)", because only the last suffix is
        /// removed.
        /// </summary>
        private static string PrefabKey(string objectName)
        {
            return objectName.EndsWith("(Clone)", StringComparison.Ordinal)
                ? objectName.Substring(0, objectName.Length - "(Clone)".Length)
                : objectName;
        }

        /// <summary>
        /// Must run before any clone of this object reaches Start, because Start reads only the
        /// static map. The arrays are stored by reference, not copied.
        /// </summary>
        internal void Configure(string[] prefabNames, Matrix4x4[] transforms, bool[] vegetationFlags, float originOffset)
        {
            names = prefabNames;
            matrices = transforms;
            vegetation = vegetationFlags;
            yOffset = originOffset;

            Configs[PrefabKey(gameObject.name)] = new SpawnConfig
            {
                Names = prefabNames,
                Matrices = transforms,
                Vegetation = vegetationFlags,
                YOffset = originOffset
            };
            if (VerboseDiagnostics)
                Jotunn.Logger.LogWarning("[PrefabBaker originals] Configured " + PrefabKey(gameObject.name) + " entries=" + prefabNames.Length);
        }


        /// <summary>
        /// Baker-managed originals are the objects marked with OriginalZdoKey, also after they are
        /// re-created from their ZDOs; the settings for originals act on them only.
        /// </summary>
        internal static bool IsOriginal(Component component)
        {
            // GetComponentInParent also checks the component's own object, so the nearest ZNetView
            // at or above it decides the result. An invalid view counts as not original.
            ZNetView view = component.GetComponentInParent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO().GetBool(OriginalZdoKey, false);
        }

        /// <summary>
        /// Freezes every rigidbody under obj, including inactive children: velocities are zeroed,
        /// gravity is turned off and the body is made kinematic. StaticPhysics behaviours are found
        /// by comparing type name strings and then disabled. The counts are used only for the
        /// diagnostic log.
        /// </summary>
        internal static void LockVegetationPhysics(GameObject obj, string prefabName)
        {
            int bodies = 0;
            int staticPhysics = 0;
            Rigidbody[] rigidbodies = obj.GetComponentsInChildren<Rigidbody>(true);
            for (int i = 0; i < rigidbodies.Length; i++)
            {
                Rigidbody body = rigidbodies[i];
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.useGravity = false;
                body.isKinematic = true;
                bodies++;
            }
            MonoBehaviour[] behaviours = obj.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (behaviour != null && behaviour.GetType().Name == "StaticPhysics")
                {
                    behaviour.enabled = false;
                    staticPhysics++;
                }
            }
            if (VerboseDiagnostics) Jotunn.Logger.LogWarning("[PrefabBaker vegetation lock] " + prefabName + " rigidbodies=" + bodies + " staticPhysics=" + staticPhysics);
        }

        /// <summary>
        /// Splits the upper 3x3 of a transform matrix into scale and rotation. For example, columns
        /// (2,0,0), (0,3,0) and (0,0,4) give a scale of (2,3,4) and the identity rotation. With
        /// columns (-1,0,0), (0,1,0) and (0,0,1), the determinant is -1, so the scale is (-1,1,1)
        /// and x is flipped back to (1,0,0). The mirror is therefore carried only by a negative x
        /// scale.
        /// </summary>
        private static void DecodeTransform(Matrix4x4 m, out Vector3 scale, out Quaternion rotation)
        {
            Vector3 x = new Vector3(m.m00, m.m10, m.m20);
            Vector3 y = new Vector3(m.m01, m.m11, m.m21);
            Vector3 z = new Vector3(m.m02, m.m12, m.m22);

            scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            // A negative determinant means the basis is mirrored. A rotation cannot express this,
            // so the sign is moved onto the x scale.
            if (m.determinant < 0f)
                scale.x = -scale.x;

            // The zero checks stop division by zero for a collapsed axis. A zero-length column
            // stays at zero, and the check below then falls back to identity.
            if (scale.x != 0f) x /= scale.x;
            if (scale.y != 0f) y /= scale.y;
            if (scale.z != 0f) z /= scale.z;

            // The rotation is built from z (forward) and y (up) only. If either one is degenerate,
            // the rotation falls back to identity, and x is not used to build a rotation.
            if (z.sqrMagnitude < 0.000001f || y.sqrMagnitude < 0.000001f)
            {
                rotation = Quaternion.identity;
                return;
            }

            z.Normalize();
            // This is a Gram-Schmidt step. It removes the part of y that lies along z, so
            // LookRotation gets an up vector exactly perpendicular to forward. If y was parallel
            // to z, the result has zero length and the identity fallback below is used.
            y = (y - Vector3.Dot(y, z) * z).normalized;

            rotation = y.sqrMagnitude < 0.000001f
                ? Quaternion.identity
                : Quaternion.LookRotation(z, y);
        }

        /// <summary>
        /// Entries matching one of these names, in any letter case, get the cloth visual fix at
        /// spawn and the cloth ZDO flag when networked.
        /// </summary>
        private static bool IsDungeonCloth(string prefabName)
        {
            return prefabName.Equals("cloth_hanging_door_double", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("piece_cloth_hanging_door", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("piece_cloth_hanging_door_blue", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("dvergrprops_curtain", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("Morkhalla_Banner2", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("dvergrprops_banner", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("piece_banner01", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("piece_banner11", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merges the world bounds of every renderer under obj, including inactive ones, into one
        /// box for logging. It returns "none" when there are no renderers.
        /// </summary>
        private static string DescribeRenderBounds(GameObject obj)
        {
            Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0) return "none";
            Bounds bounds = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
            return "center=" + bounds.center + " size=" + bounds.size;
        }

        /// <summary>
        /// Records the position and lossy scale right after spawn, waits two seconds, and logs both
        /// values again. For example, spawned=(10,5,0) and after2s=(10,4.2,0) log a drift of
        /// (0,-0.8,0), which shows the object moved after placement. It stops quietly if the object
        /// is destroyed during the wait.
        /// </summary>
        private IEnumerator CheckOriginalPlacement(GameObject obj, string prefabName, int index, Vector3 expected, Vector3 intendedScale)
        {
            if (obj == null) yield break;
            Vector3 initial = obj.transform.position;
            Vector3 initialScale = obj.transform.lossyScale;
            yield return new WaitForSeconds(2f);
            if (obj == null) yield break;
            Vector3 later = obj.transform.position;
            Jotunn.Logger.LogInfo("[PrefabBaker placement CHECK] " + prefabName + " #" + index +
                " expected=" + expected.ToString("F3") +
                " spawned=" + initial.ToString("F3") +
                " after2s=" + later.ToString("F3") +
                " drift=" + (later - initial).ToString("F3") +
                " intendedScale=" + intendedScale.ToString("F3") +
                " instanceScale=" + initialScale.ToString("F3") +
                " afterScale=" + obj.transform.lossyScale.ToString("F3") +
                " hasStaticPhysics=" + (obj.GetComponentInChildren<StaticPhysics>(true) != null) +
                " renderBounds=" + DescribeRenderBounds(obj));
        }

        /// <summary>
        /// Selects which entries get the verbose transform probe. YggaShoot is matched as a prefix,
        /// and the other names must match exactly, ignoring case.
        /// </summary>
        private static bool IsTransformTarget(string prefabName)
        {
            return prefabName.Equals("SwampTree2_log", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("piece_dvergr_lantern_pole", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("dverger_pole_lantern", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.Equals("YggdrasilRoot", StringComparison.OrdinalIgnoreCase) ||
                   prefabName.StartsWith("YggaShoot", StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Polls obj every two seconds and logs only when its active state, the
        /// any-renderer-enabled state or the any-renderer-visible state changes. The first pass
        /// always logs. It stops after 12 logged reports or when obj is destroyed. playerDistance
        /// is -1 when there is no local player.
        /// </summary>
        private IEnumerator MonitorCloth(GameObject obj)
        {
            bool first = true;
            bool priorActive = false;
            bool priorEnabled = false;
            bool priorVisible = false;
            int reports = 0;
            while (obj != null && reports < 12)
            {
                Renderer[] renderers = obj.GetComponentsInChildren<Renderer>(true);
                bool enabled = false;
                bool visible = false;
                for (int i = 0; i < renderers.Length; i++)
                {
                    if (renderers[i] == null) continue;
                    // Counts a renderer as enabled only if its GameObject is also active in the
                    // hierarchy. A single renderer that passes makes the whole object count as
                    // enabled.
                    enabled |= renderers[i].enabled && renderers[i].gameObject.activeInHierarchy;
                    visible |= renderers[i].isVisible;
                }
                bool active = obj.activeInHierarchy;
                if (first || priorActive != active || priorEnabled != enabled || priorVisible != visible)
                {
                    first = false;
                    priorActive = active;
                    priorEnabled = enabled;
                    priorVisible = visible;
                    float distance = Player.m_localPlayer == null ? -1f : Vector3.Distance(Player.m_localPlayer.transform.position, obj.transform.position);
                    Jotunn.Logger.LogInfo("[PrefabBaker cloth probe] active=" + active +
                        " enabled=" + enabled +
                        " visible=" + visible +
                        " renderers=" + renderers.Length +
                        " playerDistance=" + distance.ToString("F1") + "m");
                    reports++;
                }
                yield return new WaitForSeconds(2f);
            }
        }

        private IEnumerator Start()
        {
            // Only clones spawn the list. The configured template itself, whose name has no
            // suffix, exits here, so its own Start never spawns entries.
            if (!gameObject.name.EndsWith("(Clone)", StringComparison.Ordinal))
            {
                yield break;
            }

            SpawnConfig config;
            if (!Configs.TryGetValue(PrefabKey(gameObject.name), out config))
            {
                Jotunn.Logger.LogWarning("[PrefabBaker originals] No spawn configuration for " + gameObject.name);
                yield break;
            }

            names = config.Names;
            matrices = config.Matrices;
            vegetation = config.Vegetation;
            yOffset = config.YOffset;
            if (names == null || matrices == null || vegetation == null || names.Length != matrices.Length ||
                names.Length != vegetation.Length)
            {
                Jotunn.Logger.LogWarning("[PrefabBaker originals] Invalid spawn configuration for " + gameObject.name);
                yield break;
            }

            if (VerboseDiagnostics) Jotunn.Logger.LogWarning("[PrefabBaker originals] Starting " + gameObject.name + " entries=" + names.Length);

            ZNetView rootNetView = GetComponent<ZNetView>();
            // Waits up to 300 frames for the root's ZNetView to become valid and for both network
            // singletons to exist. GetComponent is repeated on each frame in case the view is
            // added late.
            for (int wait = 0; wait < 300 &&
                 (rootNetView == null || !rootNetView.IsValid() ||
                   ZNetScene.instance == null || ZNet.instance == null); wait++)
            {
                yield return null;
                rootNetView = GetComponent<ZNetView>();
            }

            if (rootNetView == null || !rootNetView.IsValid() ||
                ZNetScene.instance == null || ZNet.instance == null)
            {
                Jotunn.Logger.LogWarning("[PrefabBaker originals] Root not initialized: " + name);
                yield break;
            }

            // On a client, networked entries are skipped below. Only local decorations are spawned
            // there, because the server owns the networked ones.
            bool server = ZNet.instance.IsServer();
            ZDO rootZdo = rootNetView.GetZDO();
            int networked = 0;
            int local = 0;
            int missing = 0;
            int failed = 0;
            int marked = 0;
            int nonNetworkInteractive = 0;

            for (int i = 0; i < names.Length; i++)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(names[i]);
                // The lookup tries the game's prefab registry first and then the Jotunn
                // PrefabManager. Missing names are counted, and only the first five are logged.
                if (prefab == null) prefab = PrefabManager.Instance.GetPrefab(names[i]);
                if (prefab == null)
                {
                    missing++;
                    if (missing <= 5) Jotunn.Logger.LogWarning("[PrefabBaker originals] MISSING " + names[i] + " index=" + i);
                    continue;
                }

                bool networkedPrefab = prefab.GetComponent<ZNetView>() != null;
                if (i < MaxTransformProbes || names[i].IndexOf("grate", StringComparison.OrdinalIgnoreCase) >= 0 || names[i].IndexOf("door", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (VerboseDiagnostics) Jotunn.Logger.LogWarning("[PrefabBaker originals] SOURCE " + names[i] + " index=" + i + " net=" + networkedPrefab + " door=" + (prefab.GetComponentInChildren<Door>(true) != null) + " rootScale=" + prefab.transform.localScale + " vegetation=" + vegetation[i]);
                }

                // Networked objects created on the server reach clients through their ZDOs.
                // Spawning them on a client as well would create duplicates.
                if (networkedPrefab && !server)
                    continue;

                if (!networkedPrefab && !vegetation[i])
                {
                    nonNetworkInteractive++;
                    if (nonNetworkInteractive <= 20 && VerboseDiagnostics)
                        Jotunn.Logger.LogWarning("[PrefabBaker originals] Local non-networked decoration: " + names[i] + " index=" + i);
                }

                // A per-index flag on the root ZDO, for example "prefabbaker_original_7" for entry
                // 7. It is checked only for networked entries, so a later Start on the same root
                // skips entries it already spawned. Local entries have no such record and are
                // spawned again on each run.
                string key = KeyPrefix + i;

                if (networkedPrefab && rootZdo != null && rootZdo.GetBool(key, false))
                {
                    marked++;
                    continue;
                }

                GameObject obj = null;
                try
                {
                    Matrix4x4 m = matrices[i];
                    // The position comes from the matrix's translation column, with yOffset added
                    // to y. It is in the root's local space, so TransformPoint applies the root's
                    // position, rotation and scale.
                    Vector3 localPosition = new Vector3(
                        m.m03,
                        m.m13 + yOffset,
                        m.m23
                    );

                    Quaternion rotation;
                    Vector3 blueprintScale;
                    DecodeTransform(m, out blueprintScale, out rotation);

                    Vector3 worldPosition =
                        transform.TransformPoint(localPosition);

                    obj = UnityEngine.Object.Instantiate(
                        prefab,
                        worldPosition,
                        transform.rotation * rotation
                    );

                    // Multiplies component-wise the prefab's own scale, the root's lossy scale and
                    // the decoded blueprint scale. For example, (1,1,1), (2,2,2) and (0.5,1,1)
                    // give (1,2,2). A mirrored entry gets a negative x here.
                    obj.transform.localScale = Vector3.Scale(prefab.transform.localScale, Vector3.Scale(transform.lossyScale, blueprintScale));
                    if (!obj.activeSelf) obj.SetActive(true);
                    // Runs right after instantiation, so the visual fix applies to local entries
                    // and to the server's copy. Rebuilt copies get the same fix later through the
                    // ZDO flags and the CreateObject postfix.
                    BelbevanDungeonVisualFix.Ensure(obj, BelbevanBakeRules.DisableAllSnow, IsDungeonCloth(names[i]));
                    if (names[i].Equals("SwampTree2_log", StringComparison.OrdinalIgnoreCase) || names[i].Equals("YggdrasilRoot", StringComparison.OrdinalIgnoreCase) || names[i].Equals("piece_dvergr_lantern_pole", StringComparison.OrdinalIgnoreCase))
                    {
                        // At most nine placement checks start per spawner, because the verbose
                        // probe below advances the same counter.
                        if (transformProbes < 9)
                        {
                            transformProbes++;
                            StartCoroutine(CheckOriginalPlacement(obj, names[i], i, worldPosition, blueprintScale));
                        }
                    }
                    if (VerboseDiagnostics && transformProbes < MaxTransformProbes && IsTransformTarget(names[i]))
                    {
                        transformProbes++;
                        Jotunn.Logger.LogInfo("[PrefabBaker transform probe] prefab=" + names[i] +
                            " index=" + i +
                            " storedPos=" + new Vector3(m.m03, m.m13, m.m23) +
                            " blueprintScale=" + blueprintScale +
                            " prefabScale=" + prefab.transform.localScale +
                            " dungeonScale=" + transform.lossyScale +
                            " spawnedPos=" + obj.transform.position +
                            " spawnedScale=" + obj.transform.localScale +
                            " rotation=" + obj.transform.rotation.eulerAngles +
                            " networked=" + networkedPrefab +
                            " prefabRootPos=" + prefab.transform.position +
                            " sourceBounds=" + DescribeRenderBounds(prefab) +
                            " spawnedBounds=" + DescribeRenderBounds(obj));
                    }

                    if (BelbevanBakeRules.IsProtectedDecoration(names[i]))
                    {
                        obj.AddComponent<BelbevanProtectedDecoration>();
                        WearNTear[] wear = obj.GetComponentsInChildren<WearNTear>(true);
                        // Raises each WearNTear's health to at least one million. The
                        // BelbevanProtectedDecoration marker added above also makes the wear patch
                        // skip this object.
                        for (int j = 0; j < wear.Length; j++) wear[j].m_health = Mathf.Max(wear[j].m_health, 1000000f);
                    }

                    if (vegetation[i] && BelbevanBakeRules.ShouldLockVegetation(names[i], vegetation[i]))
                        LockVegetationPhysics(obj, names[i]);

                    // Non-networked entries are parented to the root while keeping their world
                    // pose. They then follow the root, and are destroyed together with it.
                    // Networked entries stay unparented.
                    if (!networkedPrefab)
                    {
                        obj.transform.SetParent(transform, true);
                        local++;
                    }
                }
                catch (Exception ex)
                {
                    failed++;
                    // A failure part-way through setup would leave a half-configured object, so it
                    // is destroyed. The loop then moves to the next entry.
                    if (obj != null) UnityEngine.Object.Destroy(obj);
                    Jotunn.Logger.LogWarning("[PrefabBaker originals] FAILED " + names[i] +
                        " index=" + i + ": " + ex);
                    continue;
                }

                if (networkedPrefab)
                {
                    ZNetView spawnedView = null;
                    // Waits up to 30 frames for the new object's ZNetView to have a valid ZDO,
                    // yielding one frame per try. An exception ends the wait early, and the check
                    // below then counts the entry as failed.
                    for (int wait = 0; wait < 30; wait++)
                    {
                        try
                        {
                            if (obj != null) spawnedView = obj.GetComponent<ZNetView>();
                            if (spawnedView != null && spawnedView.IsValid() && spawnedView.GetZDO() != null) break;
                        }
                        catch (Exception ex)
                        {
                            Jotunn.Logger.LogWarning("[PrefabBaker originals] ZDO check failed " + names[i] + " index=" + i + ": " + ex.Message);
                            break;
                        }
                        yield return null;
                    }

                    if (obj == null || spawnedView == null || !spawnedView.IsValid() || spawnedView.GetZDO() == null)
                    {
                        failed++;
                        if (obj != null) UnityEngine.Object.Destroy(obj);
                        Jotunn.Logger.LogWarning("[PrefabBaker originals] ZDO FAILED " + names[i] + " index=" + i);
                        continue;
                    }

                    // These ZDO flags go with the object when it is rebuilt from its ZDO.
                    // IsOriginal and the patches below read them instead of relying on components
                    // added at spawn.
                    spawnedView.GetZDO().Set(OriginalZdoKey, true);
                    if (vegetation[i] && BelbevanBakeRules.ShouldLockVegetation(names[i], vegetation[i]))
                    {
                        spawnedView.GetZDO().Set(SceneryZdoKey, true);
                        if (VerboseDiagnostics) Jotunn.Logger.LogWarning("[PrefabBaker scenery ZDO] marked " + names[i] + " index=" + i);
                    }
                    if (BelbevanBakeRules.IsProtectedDecoration(names[i])) spawnedView.GetZDO().Set(DecorationZdoKey, true);
                    if (BelbevanBakeRules.DisableAllSnow) spawnedView.GetZDO().Set(VisualSnowZdoKey, true);
                    if (IsDungeonCloth(names[i])) spawnedView.GetZDO().Set(VisualClothZdoKey, true);
                    // The root flag is set only after the object's ZDO is confirmed and tagged. A
                    // failed entry is therefore retried on the next Start.
                    if (rootZdo != null) rootZdo.Set(key, true);
                    networked++;
                    spawnedView = null;
                }

                // Yields one frame at indexes 0, 25, 50 and so on, spreading a long list across
                // frames. Networked entries can also yield inside the ZDO wait.
                if ((i % 25) == 0) yield return null;
                obj = null;
            }


            // A summary is always logged when anything was missing, failed or was non-networked
            // and non-vegetation. Otherwise it is logged only with verbose diagnostics.
            if (VerboseDiagnostics || missing > 0 || failed > 0 || nonNetworkInteractive > 0)
                Jotunn.Logger.LogInfo("[PrefabBaker originals] " + name + " total=" + names.Length +
                    " networked=" + networked +
                    " localVisual=" + local +
                    " marked=" + marked +
                    " missing=" + missing +
                    " noNetworkInteractive=" + nonNetworkInteractive +
                    " failed=" + failed +
                    " server=" + server);
        }
    }
    /// <summary>
    /// An empty marker component. The wear patch looks for it in an object's parents, and spawn
    /// code adds it to protected decorations.
    /// </summary>
    internal sealed class BelbevanProtectedDecoration : MonoBehaviour
    {
    }

    [HarmonyPatch]
    internal static class BelbevanDecorationWearPatch
    {
        /// <summary>
        /// Harmony resolves the target by name because UpdateWear is looked up through AccessTools
        /// rather than a typeof-based attribute.
        /// </summary>
        private static System.Reflection.MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(WearNTear), "UpdateWear");
        }

        /// <summary>
        /// Returning false skips the original UpdateWear. This happens only while the protection
        /// setting is on and the object has the marker component or the decoration flag on its ZDO.
        /// All other cases run normally.
        /// </summary>
        private static bool Prefix(WearNTear __instance)
        {
            if (__instance == null || !BelbevanBakeRules.ProtectDungeonDecorations)
                return true;

            if (__instance.GetComponentInParent<BelbevanProtectedDecoration>() != null)
                return false;

            ZNetView view = __instance.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid())
                return true;

            ZDO zdo = view.GetZDO();
            return zdo == null || !zdo.GetBool(BelbevanDynamicSpawner.DecorationZdoKey, false);
        }
    }

    /// <summary>
    /// Skipping SUpdate stops StaticPhysics from acting on objects whose ZDO carries the scenery
    /// flag. This also covers objects rebuilt from ZDOs, where the component may be enabled again.
    /// </summary>
    [HarmonyPatch(typeof(StaticPhysics), "SUpdate")]
    internal static class BelbevanSceneryStaticPhysicsPatch
    {
        private static bool Prefix(StaticPhysics __instance)
        {
            if (__instance == null) return true;
            ZNetView view = __instance.GetComponentInParent<ZNetView>();
            if (view == null || !view.IsValid()) return true;
            ZDO zdo = view.GetZDO();
            return zdo == null || !zdo.GetBool(BelbevanDynamicSpawner.SceneryZdoKey, false);
        }
    }

    [HarmonyPatch(typeof(Fireplace), "UpdateFireplace")]
    internal static class BelbevanEternalFirePatch
    {
        /// <summary>
        /// Before each fireplace update, the fuel value in the ZDO is set to m_maxFuel, so an
        /// original fire never runs low. IsOriginal has already checked that the parent ZNetView
        /// exists and is valid before the ZDO is used.
        /// </summary>
        private static void Prefix(Fireplace __instance)
        {
            if (BelbevanBakeRules.EternalFire && BelbevanDynamicSpawner.IsOriginal(__instance))
                __instance.GetComponentInParent<ZNetView>().GetZDO().Set("fuel", __instance.m_maxFuel);
        }
    }

    [HarmonyPatch]
    internal static class BelbevanOriginalHealthPatch
    {
        /// <summary>
        /// One prefix serves both Damage methods. It takes the instance as Component, the common
        /// base of WearNTear and Destructible.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(WearNTear), "Damage");
            yield return AccessTools.Method(typeof(Destructible), "Damage");
        }

        private static bool Prefix(Component __instance)
        {
            // Returning false discards the damage call entirely, but only when the infinite-health
            // setting is on and the target is an original.
            return !BelbevanBakeRules.InfiniteOriginalHealth || !BelbevanDynamicSpawner.IsOriginal(__instance);
        }
    }

    [HarmonyPatch(typeof(Container), "Interact")]
    internal static class BelbevanContainerInteractionPatch
    {
        /// <summary>
        /// Sets the result to false and skips the original Interact, so opening an original
        /// container reports failure.
        /// </summary>
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!BelbevanBakeRules.DisableContainerInteractions || !BelbevanDynamicSpawner.IsOriginal(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Pickable), "Interact")]
    internal static class BelbevanPickableInteractionPatch
    {
        private static bool Prefix(Pickable __instance, ref bool __result)
        {
            if (!BelbevanDynamicSpawner.IsOriginal(__instance)) return true;
            string name = Utils.GetPrefabName(__instance.gameObject);
            // The name is passed as both arguments to the vegetation check. Vegetation originals
            // follow the vegetation setting, and all other pickables follow the crop setting.
            if (!(Classification.IsVegetationIdentity(name, name) ? BelbevanBakeRules.DisableVegetationInteractions : BelbevanBakeRules.DisableCropInteractions)) return true;
            __result = false;
            return false;
        }
    }

    internal sealed class BelbevanDungeonVisualFix : MonoBehaviour
    {
        private bool noSnow;
        private bool cloth;
        private Coroutine retry;

        /// <summary>
        /// Flags accumulate with OR, so a second call with only fixCloth keeps an earlier noSnow.
        /// Apply runs at once, and one retry coroutine is started only if the component is active.
        /// A coroutine that is already running is not restarted.
        /// </summary>
        internal static void Ensure(GameObject instance, bool removeSnow, bool fixCloth)
        {
            if (instance == null || (!removeSnow && !fixCloth)) return;
            BelbevanDungeonVisualFix fix = instance.GetComponent<BelbevanDungeonVisualFix>();
            if (fix == null) fix = instance.AddComponent<BelbevanDungeonVisualFix>();
            fix.noSnow |= removeSnow;
            fix.cloth |= fixCloth;
            fix.Apply();
            if (fix.isActiveAndEnabled && fix.retry == null)
                fix.retry = fix.StartCoroutine(fix.ReapplyAfterInitialization());
        }

        private void Apply()
        {
            // Snow removal also needs the global setting at the time Apply runs, not only the flag
            // stored when Ensure was called.
            if (noSnow && BelbevanBakeRules.DisableAllSnow) BriviVan.ApplyNoSnowToInstance(gameObject);
            if (!cloth) return;
            LODGroup[] groups = GetComponentsInChildren<LODGroup>(true);
            // Forcing LOD 0 and updating skinned meshes while off-screen keeps the highest-detail
            // cloth mesh in use. Each call grows the local bounds by 20 in every axis, so the four
            // calls from one Ensure add 80 in total.
            for (int i = 0; i < groups.Length; i++) groups[i].ForceLOD(0);
            SkinnedMeshRenderer[] skinned = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < skinned.Length; i++)
            {
                skinned[i].updateWhenOffscreen = true;
                Bounds bounds = skinned[i].localBounds;
                bounds.Expand(20f);
                skinned[i].localBounds = bounds;
            }
        }

        /// <summary>
        /// Reapplies one frame later, then one second later, then three seconds after that, to
        /// cover components that initialize after spawn. Clearing retry at the end allows a later
        /// Ensure to schedule another round.
        /// </summary>
        private IEnumerator ReapplyAfterInitialization()
        {
            yield return null;
            Apply();
            yield return new WaitForSeconds(1f);
            Apply();
            yield return new WaitForSeconds(3f);
            Apply();
            retry = null;
        }
    }

    [HarmonyPatch]
    internal static class BelbevanDungeonVisualOnNetworkSpawn
    {
        private static System.Reflection.MethodBase TargetMethod()
        {
            // The ZDO-taking overload of CreateObject runs when the game rebuilds a networked
            // object from its ZDO, for example when it comes back into range.
            return AccessTools.Method(typeof(ZNetScene), "CreateObject", new Type[] { typeof(ZDO) });
        }

        /// <summary>
        /// Reads the four flags written at spawn and reapplies the matching effects to the rebuilt
        /// object. It returns early when none are set. The marker is added only if missing, so
        /// repeated calls do not stack components.
        /// </summary>
        private static void Postfix(ZDO zdo, GameObject __result)
        {
            if (zdo == null || __result == null) return;
            bool removeSnow = zdo.GetBool(BelbevanDynamicSpawner.VisualSnowZdoKey, false);
            bool fixCloth = zdo.GetBool(BelbevanDynamicSpawner.VisualClothZdoKey, false);
            bool lockScenery = zdo.GetBool(BelbevanDynamicSpawner.SceneryZdoKey, false);
            bool protectedDecoration = zdo.GetBool(BelbevanDynamicSpawner.DecorationZdoKey, false);
            if (!removeSnow && !fixCloth && !lockScenery && !protectedDecoration) return;
            if (removeSnow || fixCloth) BelbevanDungeonVisualFix.Ensure(__result, removeSnow, fixCloth);
            if (lockScenery) BelbevanDynamicSpawner.LockVegetationPhysics(__result, __result.name);
            if (protectedDecoration && __result.GetComponent<BelbevanProtectedDecoration>() == null)
                __result.AddComponent<BelbevanProtectedDecoration>();
        }
    }
}
