/*
 * Bakes a blueprint's many placed building pieces into one saved mesh file, and later turns each
 * saved file back into a single registered prefab. Baking reads the "#Pieces" lines of a blueprint
 * from the PlanBuild config folder. It pulls each distinct source prefab's submeshes once, records
 * every placement as a matrix, and writes it all to a binary file plus a wrapper blueprint and a
 * text report. Loading runs when vanilla prefabs become available. It reads each file, merges the
 * transformed submeshes into per-cell, per-material chunks under the vertex cap, and can swap
 * roof-covered geometry to snowless material copies. It then adds snap points, extra colliders and
 * separately spawned objects before registering the prefab. A shared static flag keeps only one
 * bake coroutine running at a time.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Logger = Jotunn.Logger;
using System;

namespace BriviVan
{
    internal static class BriviVan
    {
        /// <summary>
        /// Float fields in blueprint lines are parsed with the invariant culture, so a decimal
        /// point reads the same on any system locale.
        /// </summary>
        private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
        private const int Magic = 0x31584C46; // FLX1 file signature
        /// <summary>
        /// Upper vertex count for one output chunk; a single submesh above this is dropped at load
        /// rather than split.
        /// </summary>
        private const int MaxVerts = 45000;
        /// <summary>
        /// Edge length of the cubic grid used to bin placed instances into chunks; each instance
        /// goes wholly into the cell holding its origin.
        /// </summary>
        private static float CellSize => BelbevanBakeRules.SpatialChunkSize;
        /// <summary>
        /// With the global destination the files live under the game root's BepInEx folder,
        /// otherwise under the BepInEx root path; both end in the PrefabBakerBakes folder.
        /// </summary>
        private static string Root => Path.Combine(BelbevanBakeRules.OutputDestination == BelbevanBakeRules.BakeDestination.Global
            ? Path.Combine(BepInEx.Paths.GameRootPath, "BepInEx") : BepInEx.Paths.BepInExRootPath, "PrefabBakerBakes");
        /// <summary>
        /// Set while a bake coroutine is active so that Begin and BeginAll refuse to start a second
        /// one.
        /// </summary>
        private static bool running;
        /// <summary>
        /// Written by Bake and read by BakeAll after each nested bake to count successes and
        /// failures.
        /// </summary>
        private static bool lastBakeSucceeded;
        private static bool VerboseDiagnostics => BelbevanPlugin.VerboseDiagnostics;

        /// <summary>
        /// One submesh of a source prefab: its vertex data and the triangle list for one material
        /// slot. Parts cut from the same MeshFilter point at the same vertex arrays during baking,
        /// but each part writes its own copy to the file. Local maps mesh space into the prefab
        /// root's space.
        /// </summary>
        private sealed class Part {
            public string Prefab;
            public int FilterIndex, MaterialIndex;
            public Matrix4x4 Local;
            public Vector3[] V;
            public Vector2[] UV;
            public Vector3[] N;
            public Vector4[] Tan;
            public int[] T;
        }
        /// <summary>
        /// One placed instance from the blueprint: an index into the prefab list and its world
        /// transform.
        /// </summary>
        private sealed class Piece { public int PrefabIndex; public Matrix4x4 World; }
        /// <summary>
        /// PartIndexes are positions in the shared part list, so a prefab used a hundred times
        /// stores its geometry only once.
        /// </summary>
        private sealed class PrefabData { public string Name; public readonly List<int> PartIndexes = new List<int>(); }
        /// <summary>
        /// A blueprint entry that is not merged into the static mesh; it is kept by name, transform
        /// and handling mode so Load can treat it separately.
        /// </summary>
        private sealed class DynamicEntry { public string Name; public Matrix4x4 Transform; public BelbevanBakeRules.Mode Mode; }
        /// <summary>
        /// Accumulates vertices and triangles for one output chunk until Flush turns them into a
        /// mesh. V, UV, N and Tan always grow together, one entry per vertex. HasAllTangents drops
        /// to false as soon as one appended vertex had no source tangent.
        /// </summary>
        private sealed class Buffer
        {
            public string MaterialRef;
            public Material Material;
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<Vector3> N = new List<Vector3>();
            public readonly List<Vector4> Tan = new List<Vector4>();
            public bool HasAllTangents = true;
            public readonly List<int> T = new List<int>();
        }

        /// <summary>
        /// Loading is tied to OnVanillaPrefabsAvailable because rebuilding a baked prefab needs the
        /// source prefabs and their materials to be resolvable by name.
        /// </summary>
        public static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new BakeRuntimeCommand());
            BelbevanBakeRules.Initialize();
            PrefabManager.OnVanillaPrefabsAvailable += LoadSaved;
        }

        /// <summary>
        /// Begin does not set the running flag itself; Bake sets it on its first step.
        /// </summary>
        public static void Begin(MonoBehaviour runner, string name)
        {
            if (running) { Logger.LogWarning("Runtime bake already running"); return; }
            if (Player.m_localPlayer == null) { Logger.LogWarning("Enter a world first"); return; }
            // The name must be a bare file name: a path separator, an invalid file-name character,
            // or a blank name is rejected, since the name is joined into several file paths.
            if (string.IsNullOrWhiteSpace(name) || Path.GetFileName(name) != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            { Logger.LogWarning("Invalid blueprint name"); return; }
            runner.StartCoroutine(Bake(name));
        }

        /// <summary>
        /// Bakes every source blueprint in the PlanBuild folder one after another in a single
        /// coroutine.
        /// </summary>
        public static void BeginAll(MonoBehaviour runner)
        {
            if (running) { Logger.LogWarning("[PrefabBaker] Bake already running"); return; }
            if (Player.m_localPlayer == null) { Logger.LogWarning("[PrefabBaker] Enter a world first"); return; }
            string source = Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild");
            if (!Directory.Exists(source)) { Logger.LogWarning("[PrefabBaker] Blueprint directory missing: " + source); return; }
            // Wrapper blueprints written by earlier bakes start with BakedBluePrint_ and are left
            // out, so a batch never bakes its own output. The names are sorted case-insensitively
            // to give a stable order.
            string[] names = Directory.GetFiles(source, "*.blueprint")
                .Select(Path.GetFileNameWithoutExtension)
                .Where(n => !n.StartsWith("BakedBluePrint_", StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (names.Length == 0) { Logger.LogWarning("[PrefabBaker] No source blueprints found in " + source); return; }
            // Set before the coroutine starts, so a second command issued in the same frame is
            // already refused.
            running = true;
            runner.StartCoroutine(BakeAll(names));
        }

        private static IEnumerator BakeAll(string[] names)
        {
            try
            {
                Logger.LogInfo("[PrefabBaker] Batch starting: " + names.Length + " source blueprints");
                int succeeded = 0, failed = 0;
                for (int i = 0; i < names.Length; i++)
                {
                    // Yielding the nested enumerator runs the whole bake of this blueprint before
                    // the loop continues.
                    yield return Bake(names[i], true);
                    if (lastBakeSucceeded) succeeded++; else failed++;
                    // Each Bake clears the flag in its finally block, so the batch sets it again
                    // to keep other bakes out between blueprints.
                    running = true;
                }
                Logger.LogInfo("[PrefabBaker] Batch complete: " + succeeded + " succeeded, " + failed + " failed");
                BelbevanPlugin.ShowBakeCompletion("Batch complete: " + succeeded + " succeeded, " + failed + " failed. Restart Valheim to load updated prefabs.");
            }
            finally { running = false; }
        }

        /// <summary>
        /// Sends the message to the completion display when completed is true, otherwise to the
        /// progress display.
        /// </summary>
        private static void BakeProgress(string message, bool completed = false)
        {
            if (completed) BelbevanPlugin.ShowBakeCompletion(message);
            else BelbevanPlugin.ShowBakeProgress(message);
        }

        /// <summary>
        /// Runs in two passes over the blueprint file: the first counts piece lines for progress,
        /// the second parses them. Work is yielded every 20 lines to keep frames responsive. The
        /// finally block clears the running flag on every exit, including the early yield break and
        /// exceptions, and lastBakeSucceeded turns true only after the output files are written.
        /// </summary>
        private static IEnumerator Bake(string name, bool partOfBatch = false)
        {
            lastBakeSucceeded = false;
            running = true;
            try
            {
            string source = Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild", name + ".blueprint");
            // A missing blueprint ends the bake with lastBakeSucceeded still false, so a batch
            // counts it as failed.
            if (!File.Exists(source)) { Logger.LogError("Blueprint not found: " + source); yield break; }
            Directory.CreateDirectory(Root);
            var prefabs = new List<PrefabData>();
            var prefabIds = new Dictionary<string, int>(StringComparer.Ordinal);
            var parts = new List<Part>(); var pieces = new List<Piece>(); var dynamicEntries = new List<DynamicEntry>(); var warnings = new List<string>();
            // lineNo is only counted, failed counts lines that could not be used, and seen counts
            // piece lines processed so far.
            bool inside = false; int lineNo = 0, failed = 0, seen = 0;

            // The counting pass applies the same rule as the parsing pass, so total matches the
            // number of lines that will be seen: non-empty lines not starting with # after the
            // "#Pieces" marker.
            bool section = false; int total = 0;
            foreach (string rawLine in File.ReadLines(source))
            {
                string line = rawLine.Trim();
                if (line == "#Pieces") section = true;
                else if (section && line.Length > 0 && !line.StartsWith("#")) total++;
            }
            // Progress is reported in steps of 5 percent. nextProgress is the next threshold that
            // must be crossed before another message is sent.
            int nextProgress = 5;
            BakeProgress(name + ": 0%");
            foreach (string rawLine in File.ReadLines(source))
            {
                string line = rawLine.Trim(); lineNo++;
                if (line == "#Pieces") { inside = true; continue; }
                if (!inside || line.Length == 0 || line.StartsWith("#")) continue;
                // Integer math in 64 bits avoids overflow. For example, with 37 lines the report
                // fires at seen 2, because 200 >= 5*37. That gives 200/37 = 5, rounded down to a
                // multiple of 5, so 5%, and the next threshold is 10.
                seen++; if (total > 0 && nextProgress <= 100 && seen * 100L >= (long)nextProgress * total)
                {
                    int progress = Math.Min(100, (int)(seen * 100L / total / 5L * 5L));
                    BakeProgress(name + ": " + progress + "%");
                    nextProgress = progress + 5;
                }
                string[] f = line.Split(';');
                // Fields are semicolon-separated; field 0 is the prefab name and 2 onward hold the
                // transform that TryTransform reads. Short or unparsable lines are counted as
                // failed.
                if (f.Length < 10 || !TryTransform(f, out Matrix4x4 worldMatrix)) { failed++; continue; }
                // The rules map the blueprint name to a registered prefab name and pick a handling
                // mode from both names.
                string original = f[0].Trim(); string registered = BelbevanBakeRules.Resolve(original); var mode = BelbevanBakeRules.ModeFor(original, registered);
                // Skipped entries are dropped without counting as failures.
                if (mode == BelbevanBakeRules.Mode.Skip) continue;
                if (mode != BelbevanBakeRules.Mode.Static)
                {
                    // Non-static entries only need the prefab to exist now; their geometry is not
                    // read, just their name, transform and mode are stored.
                    if (PrefabManager.Instance.GetPrefab(registered) == null) { warnings.Add("MISSING SPECIAL PREFAB: " + registered); failed++; continue; }
                    dynamicEntries.Add(new DynamicEntry { Name = registered, Transform = worldMatrix, Mode = mode }); if (seen % 20 == 0) yield return null; continue;
                }
                // The geometry of each distinct prefab is extracted only the first time it
                // appears; later lines reuse its index.
                if (!prefabIds.TryGetValue(registered, out int prefabIndex))
                {
                    GameObject sourcePrefab = PrefabManager.Instance.GetPrefab(registered);
                    // A missing prefab is not added to prefabIds, so each later line naming it
                    // warns and counts as failed again.
                    if (sourcePrefab == null) { warnings.Add("MISSING PREFAB: " + registered); failed++; continue; }
                    prefabIndex = prefabs.Count;
                    PrefabData prefabData = new PrefabData { Name = registered }; prefabs.Add(prefabData);
                    prefabIds.Add(registered, prefabIndex);
                    // The true argument includes inactive children. Load's GetMaterial repeats
                    // this same call and relies on the same filter order to find a part's renderer
                    // by FilterIndex.
                    MeshFilter[] meshFilters = sourcePrefab.GetComponentsInChildren<MeshFilter>(true);
                    // Combined with each filter's localToWorld, this expresses mesh vertices
                    // relative to the prefab root, independent of where the prefab object itself
                    // sits.
                    Matrix4x4 prefabToRoot = sourcePrefab.transform.worldToLocalMatrix;
                    for (int i = 0; i < meshFilters.Length; i++)
                    {
                        MeshFilter mf = meshFilters[i]; MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                        // Only meshes with an enabled renderer whose own object and every parent
                        // up to the prefab root are active would be visible, so only those are
                        // baked.
                        if (mf.sharedMesh == null || mr == null || !mr.enabled || !ActiveBelowRoot(mf.transform, sourcePrefab.transform)) continue;
                        try
                        {
                            BelbevanMeshExtractor.RawMesh rawMesh = BelbevanMeshExtractor.ReadRawMesh(mf.sharedMesh, registered, warnings);
                            if (rawMesh == null) continue;
                            var mats = mr.sharedMaterials;
                            // Submesh n is paired with material slot n; extra submeshes or extra
                            // materials beyond the shorter list are ignored, as are null materials
                            // and empty submeshes.
                            for (int n = 0; n < rawMesh.Triangles.Count && n < mats.Length; n++)
                            {
                                if (mats[n] == null || rawMesh.Triangles[n].Length == 0) continue;
                                Part p = new Part { Prefab = registered, FilterIndex = i, MaterialIndex = n, Local = prefabToRoot * mf.transform.localToWorldMatrix,
                                    V = rawMesh.Vertices, UV = rawMesh.UVs, N = rawMesh.Normals, Tan = rawMesh.Tangents, T = rawMesh.Triangles[n] };
                                prefabData.PartIndexes.Add(parts.Count);
                                parts.Add(p);
                            }
                        }
                        catch (Exception e) { warnings.Add(registered + "/" + mf.name + ": " + e.Message); }
                    }
                    // The prefab stays registered even with no parts, so its placements are still
                    // written as pieces that contribute no geometry.
                    if (prefabData.PartIndexes.Count == 0) warnings.Add("ZERO GEOMETRY: " + registered);
                }
                pieces.Add(new Piece { PrefabIndex = prefabIndex, World = worldMatrix });
                if (seen % 20 == 0) yield return null;
            }

            // The file is written under a temporary name and only moved into place after the
            // writer closes. A failed write leaves any earlier baked file untouched.
            string file = Path.Combine(Root, "BakedPrefab_" + name + ".flex"); string tmp = file + ".tmp";
            using (FileStream stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (BinaryWriter w = new BinaryWriter(stream))
            {
                // Layout: signature, name, prefabs with their part indexes, parts with matrix and
                // vertex streams, pieces, then special entries. Load reads the fields back in
                // exactly this order.
                w.Write(Magic); w.Write(name); w.Write(prefabs.Count);
                foreach (PrefabData p in prefabs)
                {
                    w.Write(p.Name); w.Write(p.PartIndexes.Count);
                    foreach (int index in p.PartIndexes) w.Write(index);
                }
                w.Write(parts.Count);
                foreach (Part p in parts) { w.Write(p.Prefab); w.Write(p.FilterIndex); w.Write(p.MaterialIndex); WriteMatrix(w, p.Local);
                    w.Write(p.V.Length); foreach (Vector3 v in p.V) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    // Optional streams are written as a zero count when absent, so Load always
                    // gets an array for them, possibly empty.
                    w.Write(p.UV != null ? p.UV.Length : 0); if (p.UV != null) foreach (Vector2 v in p.UV) { w.Write(v.x); w.Write(v.y); }
                    w.Write(p.N != null ? p.N.Length : 0); if (p.N != null) foreach (Vector3 v in p.N) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
                    w.Write(p.Tan != null ? p.Tan.Length : 0); if (p.Tan != null) foreach (Vector4 v in p.Tan) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
                    w.Write(p.T.Length); foreach (int i in p.T) w.Write(i); }
                w.Write(pieces.Count);
                foreach (Piece p in pieces) { w.Write(p.PrefabIndex); WriteMatrix(w, p.World); }
                w.Write(dynamicEntries.Count);
                // The mode is stored as one byte; Load casts it back to the same enum.
                foreach (DynamicEntry d in dynamicEntries) { w.Write(d.Name); w.Write((byte)d.Mode); WriteMatrix(w, d.Transform); }
            }
            if (File.Exists(file)) File.Delete(file);
            File.Move(tmp, file);

            string prefabName = "BakedPrefab_" + name, wrapperName = "BakedBluePrint_" + name;
            string wrapper = Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild", wrapperName + ".blueprint");
            // Read with the field layout TryTransform expects, the single piece line places the
            // baked prefab at the origin with a quaternion rotation of (0,0,0,1) and unit scale.
            string[] content = { "#Name:"+wrapperName, "#Creator:PrefabBaker", "#Description:Single-prefab wrapper generated from "+name,
                "#Category:Belbevan", "#Center:", "#Coordinates:0,0,0", "#Rotation:0,0,0", "#SnapPoints", "#Pieces", prefabName+";;0;0;0;0;0;0;1;;1;1;1;"};
            // A wrapper that cannot be written only logs a warning; the bake still counts as
            // successful because the baked file already exists.
            try
            {
                if (string.Equals(Path.GetFullPath(source), Path.GetFullPath(wrapper), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("Wrapper path would overwrite input blueprint");
                File.WriteAllLines(wrapper, content);
            }
            catch (Exception e) { Logger.LogWarning("[PrefabBaker] Flex saved, but wrapper blueprint could not be written: " + e.Message); }
            string reportFile = Path.Combine(Root, "BakedPrefab_" + name + "_report.txt");
            // The report lists the counts first, then every warning gathered while reading prefabs
            // and meshes.
            File.WriteAllLines(reportFile, new[] { "Blueprint: " + name, "Instances: " + pieces.Count, "Unique prefabs: " + prefabs.Count,
                "Submeshes: " + parts.Count, "Skipped lines: " + failed, "Special objects: " + dynamicEntries.Count }.Concat(warnings).ToArray());
            lastBakeSucceeded = true;
            // Inside a batch the per-blueprint completion message is suppressed; BakeAll shows one
            // summary at the end.
            if (!partOfBatch) BakeProgress(name + ": Complete! Restart Valheim to load the prefab.", true);
            Logger.LogInfo("[PrefabBaker] Baked " + name + ": " + pieces.Count + " static, " + dynamicEntries.Count + " originals, " + failed + " skipped");
            }
            finally { running = false; }
        }

        /// <summary>
        /// Walks from the transform up to, but not including, the root and returns false at the
        /// first object that is itself inactive. A transform outside the root's hierarchy walks to
        /// the scene top and is judged on all of its ancestors.
        /// </summary>
        private static bool ActiveBelowRoot(Transform current, Transform root)
        {
            while (current != null && current != root) { if (!current.gameObject.activeSelf) return false; current = current.parent; }
            return true;
        }
        private static string Alias(string name) => name == "InvisibleFloor" ? "BelbevanInvisibleFloor" : name == "InvisibleWall" ? "BelbevanInvisibleWall" : name;
        /// <summary>
        /// When field 12 is non-empty, fields 5 to 8 are read as a quaternion and scale comes from
        /// fields 10 to 12. Otherwise fields 5 to 7 are Euler angles in degrees and scale comes
        /// from 9 to 11. Any parse failure or missing field returns false, leaving the identity
        /// matrix.
        /// </summary>
        private static bool TryTransform(string[] f, out Matrix4x4 result)
        {
            result = Matrix4x4.identity;
            try
            {
                Vector3 p = new Vector3(Float(f[2]), Float(f[3]), Float(f[4])); int propertiesStart = f.Length > 12 && f[12].Length > 0 ? 9 : 8;
                // Ensures the last scale field exists, for example an 11-field line with an Euler
                // rotation needs index 11 and is rejected.
                if (propertiesStart + 3 >= f.Length) return false;
                Quaternion rotation;
                if (propertiesStart - 5 == 4) rotation = new Quaternion(Float(f[5]), Float(f[6]), Float(f[7]), Float(f[8]));
                else if (propertiesStart - 5 == 3) rotation = Quaternion.Euler(Float(f[5]), Float(f[6]), Float(f[7]));
                else return false;
                Vector3 scale = new Vector3(Float(f[propertiesStart + 1]), Float(f[propertiesStart + 2]), Float(f[propertiesStart + 3]));
                result = Matrix4x4.TRS(p, rotation, scale); return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Throws on malformed text; TryTransform's catch turns that into a rejected line.
        /// </summary>
        private static float Float(string s) => float.Parse(s, CI);
        /// <summary>
        /// Writes the 16 elements in Unity's matrix index order, which is column-major; ReadMatrix
        /// fills them back in the same order.
        /// </summary>
        private static void WriteMatrix(BinaryWriter w, Matrix4x4 m) { for (int i = 0; i < 16; i++) w.Write(m[i]); }
        private static Matrix4x4 ReadMatrix(BinaryReader r)
        { Matrix4x4 m = new Matrix4x4(); for (int i = 0; i < 16; i++) m[i] = r.ReadSingle(); return m; }

        /// <summary>
        /// Each file loads independently, so a corrupt or duplicate file is logged and the rest
        /// still load.
        /// </summary>
        private static void LoadSaved()
        {
            Directory.CreateDirectory(Root);
            foreach (string path in Directory.GetFiles(Root, "BakedPrefab_*.flex"))
            { try { Load(path); } catch (Exception e) { Logger.LogError("Cannot load " + path + ": " + e); } }
        }

        /// <summary>
        /// Shared across all calls and keyed by material instance id, so each source material gets
        /// one snowless copy for the whole session.
        /// </summary>
        private static readonly Dictionary<int, Material> noSnowVariants = new Dictionary<int, Material>();
        /// <summary>
        /// The same snow property names ApplyNoSnow clears, as shader ids, for zeroing per-renderer
        /// overrides in a property block.
        /// </summary>
        private static readonly int[] snowPropertyIds = { Shader.PropertyToID("_AddSnow"), Shader.PropertyToID("_Snow"),
            Shader.PropertyToID("_SnowAmount"), Shader.PropertyToID("_SnowEnabled"), Shader.PropertyToID("_EnableSnow") };

        /// <summary>
        /// Replaces every material of the instance's renderers with its cached no-snow
        /// variant and zeroes the known snow properties in each renderer's property block.
        /// </summary>
        internal static void ApplyNoSnowToInstance(GameObject instance)
        {
            if (instance == null) return;
            foreach (Renderer renderer in instance.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) continue;
                Material[] replacements = new Material[materials.Length];
                for (int i = 0; i < materials.Length; i++)
                {
                    Material source = materials[i];
                    // A null slot stays null in the replacement array.
                    if (source == null) continue;
                    // Each variant is also stored under its own id, so a renderer that already
                    // shows a variant maps back to that same variant instead of getting a copy of
                    // a copy.
                    int id = source.GetInstanceID();
                    if (!noSnowVariants.TryGetValue(id, out Material variant) || variant == null)
                    {
                        variant = new Material(source) { name = source.name + "_PrefabBaker_NoSnow" };
                        ApplyNoSnow(variant);
                        noSnowVariants[id] = variant;
                        noSnowVariants[variant.GetInstanceID()] = variant;
                    }
                    replacements[i] = variant;
                }
                renderer.sharedMaterials = replacements;
                // Reading the existing block first keeps any other per-renderer overrides while
                // only the snow values are set to zero.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                foreach (int id in snowPropertyIds) block.SetFloat(id, 0f);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Clears whichever known snow properties the material has and disables the snow shader
        /// keywords. For the Custom/Piece shader, _AddSnow is set as an integer; for any other
        /// shader it is set as a float.
        /// </summary>
        private static void ApplyNoSnow(Material m)
        {
            if (m.HasProperty("_AddSnow"))
            {
                if (m.shader != null && m.shader.name == "Custom/Piece") m.SetInteger("_AddSnow", 0);
                else m.SetFloat("_AddSnow", 0f);
            }
            if (m.HasProperty("_Snow")) m.SetFloat("_Snow", 0f);
            if (m.HasProperty("_SnowAmount")) m.SetFloat("_SnowAmount", 0f);
            if (m.HasProperty("_SnowEnabled")) m.SetFloat("_SnowEnabled", 0f);
            if (m.HasProperty("_EnableSnow")) m.SetFloat("_EnableSnow", 0f);
            m.DisableKeyword("_ADDSNOW_ON");
            m.DisableKeyword("_SNOW_ON");
            m.DisableKeyword("SNOW_ON");
        }

        /// <summary>
        /// Rejects a negative count or one above the cap before any array is sized from it. The
        /// exception ends Load for that file, and LoadSaved logs it.
        /// </summary>
        private static int CheckedCount(int n, int max)
        {
            if (n < 0 || n > max) throw new InvalidDataException("Invalid count: " + n);
            return n;
        }

        /// <summary>
        /// Used only for diagnostics: a covered part whose material has none of these properties is
        /// counted and its shader listed for checking.
        /// </summary>
        private static bool SupportsSnowOverride(Material m) =>
            m.HasProperty("_AddSnow") || m.HasProperty("_Snow") || m.HasProperty("_SnowAmount") ||
            m.HasProperty("_SnowEnabled") || m.HasProperty("_EnableSnow");

        /// <summary>
        /// A sparse roof-height grid over the horizontal triangles of the final world-space
        /// pieces. Triangles spanning more than 256 grid cells are sampled at a coarser step.
        /// The 350k-cell cap keeps memory bounded; <see cref="AtLimit"/> records it.
        /// </summary>
        private sealed class SnowCoverIndex
        {
            /// <summary>
            /// Grid is the cell size in world metres; cells are addressed by floor(coordinate /
            /// 2.5).
            /// </summary>
            private const float Grid = 2.5f;
            private const int MaxCells = 350000;
            private const int MaxStampCellsPerTriangle = 256;
            private readonly Dictionary<long, float> roof = new Dictionary<long, float>();
            internal int TriangleCount { get; private set; }
            internal int OversizedCount { get; private set; }
            internal bool AtLimit { get; private set; }
            internal int CellCount => roof.Count;

            /// <summary>
            /// Packs two signed cell coordinates into one key: x in the high 32 bits and z's raw
            /// bits in the low 32 bits, so negative z stays distinct. For example, (1, -1) becomes
            /// 0x1FFFFFFFF.
            /// </summary>
            private static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

            /// <summary>
            /// Computes barycentric weights of (x, z) in the triangle's plan projection and returns
            /// the interpolated height. It returns NaN for a triangle that is degenerate in plan or
            /// a point outside it; the small tolerance keeps points on shared edges inside.
            /// </summary>
            private static float ProjectedHeight(Vector3 a, Vector3 b, Vector3 c, float x, float z)
            {
                float denominator = (b.z - c.z) * (a.x - c.x) + (c.x - b.x) * (a.z - c.z);
                if (Mathf.Abs(denominator) < 0.00001f) return float.NaN;
                float wa = ((b.z - c.z) * (x - c.x) + (c.x - b.x) * (z - c.z)) / denominator;
                float wb = ((c.z - a.z) * (x - c.x) + (a.x - c.x) * (z - c.z)) / denominator;
                if (wa < -0.0001f || wb < -0.0001f || wa + wb > 1.0001f) return float.NaN;
                return wa * a.y + wb * b.y + (1f - wa - wb) * c.y;
            }

            /// <summary>
            /// Keeps the highest roof height seen per cell. New cells stop being added at MaxCells
            /// and AtLimit is set, but existing cells can still be raised.
            /// </summary>
            private void Stamp(int x, int z, float y)
            {
                if (float.IsNaN(y)) return;
                long key = Key(x, z);
                if (roof.TryGetValue(key, out float existing))
                {
                    if (y > existing) roof[key] = y;
                }
                else if (roof.Count < MaxCells) roof.Add(key, y);
                else AtLimit = true;
            }

            private void Add(Vector3 a, Vector3 b, Vector3 c)
            {
                // Ignore vertical triangles; the index is deliberately a roof-height grid.
                if (Mathf.Abs((b.x - a.x) * (c.z - a.z) - (c.x - a.x) * (b.z - a.z)) < 0.08f) return;
                Vector3 normal = Vector3.Cross(b - a, c - a);
                // Accepts only triangles whose normal is within about 45.6 degrees of vertical,
                // where |n.y| is at least 0.7 of the normal's length; walls and steep faces are
                // skipped.
                if (Mathf.Abs(normal.y) < normal.magnitude * 0.7f) return;
                TriangleCount++;
                int minX = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) / Grid);
                int maxX = Mathf.FloorToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) / Grid);
                int minZ = Mathf.FloorToInt(Mathf.Min(a.z, Mathf.Min(b.z, c.z)) / Grid);
                int maxZ = Mathf.FloorToInt(Mathf.Max(a.z, Mathf.Max(b.z, c.z)) / Grid);
                long boundedCells = (long)(maxX - minX + 1) * (maxZ - minZ + 1);
                if (boundedCells > MaxStampCellsPerTriangle)
                {
                    OversizedCount++;
                    // Samples a coarser grid so about 256 cells are probed. For example, a 40 by
                    // 40 cell bound gives 1600 cells, sqrt(1600/256) = 2.5, so the step is 3 and
                    // about 14 by 14 cells are sampled. No centroid fallback is used on this path.
                    int step = Mathf.Max(1, Mathf.CeilToInt(Mathf.Sqrt((float)boundedCells / MaxStampCellsPerTriangle)));
                    for (int x = minX; x <= maxX; x += step)
                        for (int z = minZ; z <= maxZ; z += step)
                            Stamp(x, z, ProjectedHeight(a, b, c, (x + 0.5f) * Grid, (z + 0.5f) * Grid));
                    return;
                }
                int inside = 0;
                for (int x = minX; x <= maxX; x++)
                    for (int z = minZ; z <= maxZ; z++)
                    {
                        float y = ProjectedHeight(a, b, c, (x + 0.5f) * Grid, (z + 0.5f) * Grid);
                        if (!float.IsNaN(y)) { Stamp(x, z, y); inside++; }
                    }
                // A small triangle can miss every cell centre, so its centroid height is stamped
                // into the cell holding it, and it still counts.
                if (inside == 0)
                {
                    Vector3 centroid = (a + b + c) / 3f;
                    Stamp(Mathf.FloorToInt(centroid.x / Grid), Mathf.FloorToInt(centroid.z / Grid), centroid.y);
                }
            }

            /// <summary>
            /// Returns the bilinear weight of the four cell centres around pos whose roof is more
            /// than 0.35 above pos and below pos.y + distance. For example, x = 3.75 gives gx =
            /// 1.0, so the cell-1 column, centred at 3.75, takes the full weight along x.
            /// </summary>
            private float CoverFraction(Vector3 pos, float distance)
            {
                // Overlapping 2x2 centre-cell footprints make T-joins and doorway overhangs
                // continuous instead of exposing every individual 2.5m cell boundary.
                float gx = pos.x / Grid - 0.5f, gz = pos.z / Grid - 0.5f;
                int i0 = Mathf.FloorToInt(gx), z0 = Mathf.FloorToInt(gz);
                float fx = gx - i0, fz = gz - z0;
                float covered = 0f;
                for (int ox = 0; ox < 2; ox++)
                    for (int oz = 0; oz < 2; oz++)
                    {
                        if (!roof.TryGetValue(Key(i0 + ox, z0 + oz), out float y)) continue;
                        if (y <= pos.y + 0.35f || y >= pos.y + distance) continue;
                        covered += (ox == 0 ? 1f - fx : fx) * (oz == 0 ? 1f - fz : fz);
                    }
                return Mathf.Clamp01(covered);
            }

            internal bool HasCover(Vector3 pos, float distance)
            {
                float interpolated = CoverFraction(pos, distance);
                // Fractions of 0.2 or less are open sky and 0.8 or more are covered; only the band
                // between is decided by noise.
                if (interpolated <= 0.2f) return false;
                if (interpolated >= 0.8f) return true;
                // A deterministic, low-frequency threshold breaks long edges into uneven
                // natural patches instead of a grid-like cut, *without* random speckle
                // (each vertex/sample keeps one stable decision across repeated calls).
                float primary = Mathf.PerlinNoise(pos.x * 0.17f + 29.31f, pos.z * 0.17f + 81.73f);
                float secondary = Mathf.PerlinNoise(pos.x * 0.53f + 113.9f, pos.z * 0.53f + 19.1f);
                // The jitter stays within about ±0.105, so only fractions of roughly 0.4 to 0.6
                // can switch sides around the 0.5 cut. Perlin noise depends only on position, so
                // the same point always gets the same answer.
                float jitter = (primary - 0.5f) * 0.16f + (secondary - 0.5f) * 0.05f;
                return interpolated + jitter >= 0.5f;
            }

            /// <summary>
            /// Stamps every triangle of every placed part in world space. Pieces or part indexes
            /// out of range and triangles with bad vertex indexes are skipped instead of failing
            /// the load.
            /// </summary>
            internal static SnowCoverIndex Build(List<PrefabData> prefabs, List<Part> parts, List<Piece> pieces)
            {
                SnowCoverIndex result = new SnowCoverIndex();
                foreach (Piece piece in pieces)
                {
                    if (piece.PrefabIndex < 0 || piece.PrefabIndex >= prefabs.Count) continue;
                    PrefabData prefab = prefabs[piece.PrefabIndex];
                    foreach (int partIndex in prefab.PartIndexes)
                    {
                        if (partIndex < 0 || partIndex >= parts.Count) continue;
                        Part part = parts[partIndex];
                        // Part.Local takes mesh space to prefab space and the piece matrix takes
                        // that to world space, so both are applied.
                        Matrix4x4 m = piece.World * part.Local;
                        for (int t = 0; t + 2 < part.T.Length; t += 3)
                        {
                            int a = part.T[t], b = part.T[t + 1], c = part.T[t + 2];
                            if (a < 0 || b < 0 || c < 0 || a >= part.V.Length || b >= part.V.Length || c >= part.V.Length) continue;
                            result.Add(m.MultiplyPoint3x4(part.V[a]), m.MultiplyPoint3x4(part.V[b]), m.MultiplyPoint3x4(part.V[c]));
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Rebuilds one baked prefab from a file. It reads and validates the data, empties the new
        /// prefab's template renderers, filters and colliders, merges geometry into chunks, and
        /// bottom-aligns them. Then it adds snapping, extra colliders and spawned objects, and
        /// registers the result. Any thrown exception aborts this file only.
        /// </summary>
        private static void Load(string path)
        {
            var prefabs = new List<PrefabData>(); var parts = new List<Part>(); var pieces = new List<Piece>(); var dynamicEntries = new List<DynamicEntry>();
            string name; using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) using (BinaryReader r = new BinaryReader(stream))
            {
                int signature = r.ReadInt32();
                // A file whose first four bytes differ from the signature Bake writes is refused
                // before anything else is read.
                if (signature != Magic) throw new InvalidDataException("Unsupported FLEX file signature: " + signature.ToString("X8") + ". Rebake with PrefabBaker 1.0.0.");
                name = r.ReadString();
                int prefabCount = CheckedCount(r.ReadInt32(), 200000);
                for (int i = 0; i < prefabCount; i++) { PrefabData p = new PrefabData { Name = r.ReadString() };
                    int n = CheckedCount(r.ReadInt32(), 100000); for (int a = 0; a < n; a++) p.PartIndexes.Add(r.ReadInt32()); prefabs.Add(p); }
                int partCount = CheckedCount(r.ReadInt32(), 100000);
                for (int i = 0; i < partCount; i++) { Part p = new Part { Prefab = r.ReadString(), FilterIndex = r.ReadInt32(), MaterialIndex = r.ReadInt32(), Local = ReadMatrix(r) };
                    int n = CheckedCount(r.ReadInt32(), 10000000); p.V = new Vector3[n]; for (int a = 0; a < n; a++) p.V[a] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n = CheckedCount(r.ReadInt32(), 10000000); p.UV = new Vector2[n]; for (int a = 0; a < n; a++) p.UV[a] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    n = CheckedCount(r.ReadInt32(), 10000000); p.N = new Vector3[n]; for (int a = 0; a < n; a++) p.N[a] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n = CheckedCount(r.ReadInt32(), 10000000); p.Tan = new Vector4[n]; for (int a = 0; a < n; a++) p.Tan[a] = new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    n = CheckedCount(r.ReadInt32(), 30000000); p.T = new int[n]; for (int a = 0; a < n; a++) p.T[a] = r.ReadInt32();
                    // Normals are rebuilt from triangles whenever the stored stream does not have
                    // exactly one per vertex, including when it was written empty.
                    if (p.N == null || p.N.Length != p.V.Length) p.N = BuildFallbackNormals(p);
                    parts.Add(p); }
                int pieceCount = CheckedCount(r.ReadInt32(), 1000000); for (int i = 0; i < pieceCount; i++) pieces.Add(new Piece { PrefabIndex = r.ReadInt32(), World = ReadMatrix(r) });
                int entryCount = CheckedCount(r.ReadInt32(), 1000000); for (int i = 0; i < entryCount; i++) dynamicEntries.Add(new DynamicEntry { Name = r.ReadString(), Mode = (BelbevanBakeRules.Mode)r.ReadByte(), Transform = ReadMatrix(r) });
            }

            string prefabName = "BakedPrefab_" + name;
            // A prefab already registered under the same name is left as it is and the file is
            // ignored.
            if (PrefabManager.Instance.GetPrefab(prefabName) != null) { Logger.LogWarning("Already registered: " + prefabName); return; }
            GameObject root = PrefabManager.Instance.CreateEmptyPrefab(prefabName, true);
            if (root == null) throw new InvalidDataException("Could not create prefab: " + prefabName);
            int rendererCount = 0, filterCount = 0, colliderCount = 0;
            // The empty prefab can come with template renderers, filters or colliders. These are
            // removed immediately so only the generated chunks render and collide.
            foreach (MeshRenderer component in root.GetComponentsInChildren<MeshRenderer>(true)) { UnityEngine.Object.DestroyImmediate(component); rendererCount++; }
            foreach (MeshFilter component in root.GetComponentsInChildren<MeshFilter>(true)) { UnityEngine.Object.DestroyImmediate(component); filterCount++; }
            foreach (Collider component in root.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(component); colliderCount++; }
            if (VerboseDiagnostics) Logger.LogWarning("[PrefabBaker loader v2] Removed template components: renderers=" + rendererCount + ", filters=" + filterCount + ", colliders=" + colliderCount);
            var buffers = new Dictionary<string, Buffer>();
            if (VerboseDiagnostics) Logger.LogWarning("[PrefabBaker spatial] Enabled existing 3D grid; cell=" + CellSize.ToString("F0", CI) + "m; maxVertices=" + MaxVerts + "; grouping=" + (BelbevanBakeRules.GroupBySharedMaterial ? "shared-material" : "source-material") + "; collision=" + (BelbevanBakeRules.StaticCollision ? "visual-mesh" : "off"));
            int visualChunks = 0, skipped = 0, instances = 0; float lowestY = float.PositiveInfinity;
            // matCache resolves each source material once per file, keyed by prefab, filter index
            // and slot; occupied and distinctMaterials only feed diagnostics.
            var matCache = new Dictionary<string, Material>();
            var occupied = new HashSet<string>();
            var distinctMaterials = new HashSet<int>();
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // The roof grid is built from all pieces before any chunk is assembled, because
            // whether a triangle is covered depends on geometry from other pieces.
            SnowCoverIndex cover = BelbevanBakeRules.SnowCoverageEnabled ? SnowCoverIndex.Build(prefabs, parts, pieces) : null;
            if (cover != null && VerboseDiagnostics) Logger.LogInfo("[PrefabBaker snow] roof grid=" + cover.CellCount + " cells, geometry=" + cover.TriangleCount + " triangles, build=" + timer.ElapsedMilliseconds + "ms");
            bool disableAllSnow = BelbevanBakeRules.DisableAllSnow;
            // Snowless copies made for this file, keyed by source material instance id. These are
            // separate from the static cache ApplyNoSnowToInstance uses.
            var noSnow = new Dictionary<int, Material>();
            int coveredParts = 0, knownNoSnowParts = 0, unsupportedCoveredParts = 0, splitSubmeshes = 0, cellsScanned = 0;
            HashSet<string> diagnosticShaders = new HashSet<string>();
            foreach (Piece piece in pieces)
            {
                if (piece.PrefabIndex < 0 || piece.PrefabIndex >= prefabs.Count) { skipped++; continue; }
                PrefabData prefabData = prefabs[piece.PrefabIndex];
                Vector3 instanceCenter = piece.World.MultiplyPoint3x4(Vector3.zero);
                // The cell comes from the instance origin alone, so every part of one placement
                // lands in the same chunk cell even if it extends into neighbouring cells.
                int cx = Mathf.FloorToInt(instanceCenter.x / CellSize), cy = Mathf.FloorToInt(instanceCenter.y / CellSize), cz = Mathf.FloorToInt(instanceCenter.z / CellSize);
                occupied.Add(cx + "," + cy + "," + cz);
                foreach (int index in prefabData.PartIndexes)
                {
                    if (index < 0 || index >= parts.Count) { skipped++; continue; }
                    Part part = parts[index];
                    string materialKey = part.Prefab + "|" + part.FilterIndex + "|" + part.MaterialIndex;
                    if (!matCache.TryGetValue(materialKey, out Material finalMat)) { finalMat = GetMaterial(part); matCache[materialKey] = finalMat; }
                    if (finalMat == null) { skipped++; continue; }
                    // A part larger than the chunk cap could never fit a buffer, so it is dropped
                    // with a warning.
                    if (part.V.Length > MaxVerts) { Logger.LogWarning("Oversize single submesh skipped: " + materialKey); skipped++; continue; }
                    Matrix4x4 worldMatrix = piece.World * part.Local;
                    // Triangle-level snow decisions are made only for parts with at most 256
                    // triangles. Larger parts are judged as a whole by IsCoveredPart.
                    bool judgeTriangles = !disableAllSnow && cover != null && part.T.Length / 3 <= 256;
                    List<int> normal = null, covered = null;
                    if (judgeTriangles)
                    {
                        normal = new List<int>(); covered = new List<int>();
                        for (int t = 0; t + 2 < part.T.Length; t += 3)
                        {
                            int a = part.T[t], b = part.T[t + 1], c = part.T[t + 2];
                            if (a < 0 || b < 0 || c < 0 || a >= part.V.Length || b >= part.V.Length || c >= part.V.Length) { skipped++; continue; }
                            Vector3 centroid = worldMatrix.MultiplyPoint3x4((part.V[a] + part.V[b] + part.V[c]) / 3f);
                            // The test point is raised 0.05 so the triangle's own roof cell,
                            // stamped at its own height, does not count as cover above it.
                            if (cover.HasCover(centroid + Vector3.up * 0.05f, BelbevanBakeRules.SnowCoverageDistance)) covered.Add(t);
                            else normal.Add(t);
                        }
                        if (covered.Count > 0 && normal.Count > 0) splitSubmeshes++;
                    }
                    // Besides diagnostics, this flag chooses the material. With all snow disabled
                    // every part counts as covered and gets a snowless copy. Otherwise a
                    // triangle-judged part counts if any of its triangles is covered.
                    bool materialCoveredForDiagnostics = disableAllSnow || cover != null && (judgeTriangles ? covered.Count > 0
                        : IsCoveredPart(cover, part, worldMatrix, BelbevanBakeRules.SnowCoverageDistance));
                    if (materialCoveredForDiagnostics)
                    {
                        coveredParts++;
                        if (!SupportsSnowOverride(finalMat)) { unsupportedCoveredParts++; string shader = finalMat.shader != null ? finalMat.shader.name : "(null)"; if (diagnosticShaders.Count < 30) diagnosticShaders.Add(shader + " / " + finalMat.name); }
                        else knownNoSnowParts++;
                    }
                    Material noSnowMat = null;
                    // Whenever the flag is set a snowless copy exists, so covered triangles are
                    // never appended with a null material.
                    if (materialCoveredForDiagnostics)
                    {
                        int materialId = finalMat.GetInstanceID();
                        if (!noSnow.TryGetValue(materialId, out noSnowMat))
                        {
                            noSnowMat = new Material(finalMat) { name = finalMat.name + "_PrefabBaker_NoSnow" };
                            ApplyNoSnow(noSnowMat);
                            noSnow.Add(materialId, noSnowMat);
                        }
                    }
                    if (cover != null) cellsScanned++;
                    // A part split by cover goes to two buffers in the same cell: open triangles
                    // keep the original material, covered ones use the snowless copy.
                    if (judgeTriangles)
                    {
                        if (normal.Count > 0) AppendSelectedTriangles(root, buffers, finalMat, materialKey, cx, cy, cz, part, worldMatrix,
                            normal, ref visualChunks, ref lowestY, distinctMaterials);
                        if (covered.Count > 0) AppendSelectedTriangles(root, buffers, noSnowMat, materialKey, cx, cy, cz, part, worldMatrix,
                            covered, ref visualChunks, ref lowestY, distinctMaterials);
                    }
                    else
                        AppendEntirePart(root, buffers, materialCoveredForDiagnostics ? noSnowMat : finalMat, materialKey, cx, cy, cz, part, worldMatrix, ref visualChunks, ref lowestY, distinctMaterials, ref skipped);
                    instances++;
                }
            }
            // The last partly filled buffer of each cell and material group becomes a chunk here;
            // Flush also updates lowestY from those vertices.
            foreach (Buffer b in buffers.Values) Flush(root, b, ref visualChunks, ref lowestY);
            if (cover != null)
            {
                if (VerboseDiagnostics) Logger.LogInfo("[PrefabBaker snow] indexed horizontal triangles=" + cover.TriangleCount + " triangle cap reached=" + cover.AtLimit + " oversized triangles=" + cover.OversizedCount + " cells=" + cover.CellCount +
                    " mixed submeshes=" + splitSubmeshes + " scanned submeshes=" + cellsScanned + " covered=" + coveredParts +
                    " known snow-toggle instances=" + knownNoSnowParts + " unknown snow-toggle covered=" + unsupportedCoveredParts +
                    " no-snow variants=" + noSnow.Count + " total=" + timer.ElapsedMilliseconds + "ms");
                if (VerboseDiagnostics) foreach (string sample in diagnosticShaders) Logger.LogWarning("[PrefabBaker snow] VERIFY SHADER: " + sample);
            }
            if (VerboseDiagnostics) Logger.LogWarning("[PrefabBaker spatial] occupied cells=" + occupied.Count + " unique material instances=" + distinctMaterials.Count + " static part instances=" + instances + " skipped=" + skipped);
            if (VerboseDiagnostics) Logger.LogInfo("[PrefabBaker spatial] occupied material/cell groups=" + buffers.Count + " generated render chunks=" + visualChunks + " (some groups split at vertex limit)");
            // Every direct child of root is moved so the lowest vertex sits at local Y = 0.
            // Everything added after this point gets the same shift through yShift instead.
            if (!float.IsInfinity(lowestY)) { foreach (Transform child in root.transform) child.localPosition += Vector3.up * -lowestY;
                if (VerboseDiagnostics) Logger.LogWarning("[PrefabBaker] Bottom-aligned origin by " + (-lowestY).ToString("F3", CI) + "m; lowest vertex now at local Y=0"); }
            // A file with neither geometry nor special entries produces no prefab and is reported
            // as an error.
            if (visualChunks == 0 && dynamicEntries.Count == 0)
            {
                UnityEngine.Object.Destroy(root); throw new InvalidDataException("No geometry or networked objects");
            }

            List<DynamicEntry> independent = new List<DynamicEntry>(); int extraColliders = 0, missingSpecial = 0;
            // Zero when no chunk was built, so special entries keep their baked heights.
            float yShift = float.IsInfinity(lowestY) ? 0f : -lowestY;
            if (BelbevanBakeRules.EnableVirtualSnapping)
            {
                var snapPoints = new List<Vector3>(); var snaps = new List<Transform>(); var localSnaps = new Dictionary<int, List<Vector3>>();
                foreach (Piece piece in pieces)
                {
                    // Snap points are collected once per prefab index, in the source prefab's
                    // local space; every piece of that prefab then transforms them by its own
                    // matrix and adds yShift.
                    if (!localSnaps.TryGetValue(piece.PrefabIndex, out List<Vector3> local))
                    {
                        local = new List<Vector3>(); localSnaps.Add(piece.PrefabIndex, local);
                        // An out-of-range prefab index or a prefab without a Piece component
                        // simply gives an empty list.
                        GameObject source = piece.PrefabIndex >= 0 && piece.PrefabIndex < prefabs.Count ? PrefabManager.Instance.GetPrefab(prefabs[piece.PrefabIndex].Name) : null;
                        global::Piece sourcePiece = source != null ? source.GetComponent<global::Piece>() : null;
                        snaps.Clear(); if (sourcePiece != null) sourcePiece.GetSnapPoints(snaps);
                        foreach (Transform snap in snaps) local.Add(source.transform.InverseTransformPoint(snap.position));
                    }
                    foreach (Vector3 point in local) snapPoints.Add(piece.World.MultiplyPoint3x4(point) + Vector3.up * yShift);
                }
                SnapReceiver.SetIndex(prefabName, new SnapIndex(snapPoints));
                SnapReceiver.Attach(root, prefabName);
            }
            foreach (DynamicEntry entry in dynamicEntries)
            {
                // Interactive and separately rendered entries are handed to a spawner;
                // CollisionOnly entries add their source's colliders to root. Any other mode gets
                // only the missing-prefab check.
                if (entry.Mode == BelbevanBakeRules.Mode.Interactive || entry.Mode == BelbevanBakeRules.Mode.VisualSeparate)
                    independent.Add(entry);
                else
                {
                    GameObject source = PrefabManager.Instance.GetPrefab(entry.Name);
                    if (source == null) { missingSpecial++; Logger.LogWarning("[PrefabBaker] Special source missing: " + entry.Name); continue; }
                    if (entry.Mode == BelbevanBakeRules.Mode.CollisionOnly) extraColliders += BelbevanVisualBuilder.AddColliders(root, source, entry.Transform, yShift, false);
                }
            }
            if (independent.Count > 0)
                root.AddComponent<BelbevanDynamicSpawner>().Configure(
                    independent.Select(x => x.Name).ToArray(), independent.Select(x => x.Transform).ToArray(),
                    independent.Select(x => x.Mode == BelbevanBakeRules.Mode.VisualSeparate).ToArray(), yShift);
            if (VerboseDiagnostics) Logger.LogWarning("[PrefabBaker originals] collision shapes=" + extraColliders + ", independent prefabs=" + independent.Count + ", missing special=" + missingSpecial);

            ZNetView nview = root.GetComponent<ZNetView>();
            // The prefab relies on the ZNetView requested at creation; without one it cannot be a
            // networked, persistent object, so the load fails.
            if (nview == null) throw new InvalidDataException("Jotunn did not create a ZNetView");
            nview.m_persistent = true;
            PrefabManager.Instance.AddPrefab(root);
            Logger.LogInfo("[PrefabBaker] Loaded " + prefabName + ": " + pieces.Count + " pieces, " + visualChunks + " chunks, " + dynamicEntries.Count + " special objects, " + skipped + " skipped; snow=" + (cover != null ? "on" : "off") + " (" + timer.ElapsedMilliseconds + " ms load).");
        }

        /// <summary>
        /// Returns the buffer for one cell and material group, creating it on first use. With
        /// shared-material grouping, parts from any prefab using the same material instance merge
        /// in a cell; otherwise each source part key keeps its own buffer.
        /// </summary>
        private static Buffer MaterialBuffer(Dictionary<string, Buffer> buffers, Material mat,
            string matKey, int cx, int cy, int cz)
        {
            string materialRef = BelbevanBakeRules.GroupBySharedMaterial ? "material#" + mat.GetInstanceID().ToString(CI) : matKey + "#" + mat.GetInstanceID().ToString(CI);
            string key = cx + "," + cy + "," + cz + "|" + materialRef;
            if (!buffers.TryGetValue(key, out Buffer b))
            {
                b = new Buffer { MaterialRef = materialRef, Material = mat };
                buffers.Add(key, b);
            }
            return b;
        }

        /// <summary>
        /// Copies every vertex of the part, used or not, then every valid triangle offset by the
        /// buffer's previous vertex count. Triangles with out-of-range indexes are counted in
        /// skipped.
        /// </summary>
        private static void AppendEntirePart(GameObject root, Dictionary<string, Buffer> buffers, Material mat,
            string matKey, int cx, int cy, int cz, Part part, Matrix4x4 m, ref int outputMeshes,
            ref float lowestVertexY, HashSet<int> distinctMaterials, ref int skipped)
        {
            distinctMaterials.Add(mat.GetInstanceID());
            Buffer b = MaterialBuffer(buffers, mat, matKey, cx, cy, cz);
            // Flushing first guarantees the whole part fits, since Load already dropped parts
            // above MaxVerts.
            if (b.V.Count + part.V.Length > MaxVerts) { Flush(root, b, ref outputMeshes, ref lowestVertexY); }
            // Normals are transformed by the inverse transpose so non-uniform scale keeps them
            // perpendicular to surfaces.
            int baseIndex = b.V.Count; Matrix4x4 normalMatrix = m.inverse.transpose;
            for (int i = 0; i < part.V.Length; i++) AppendVertex(b, part, m, normalMatrix, i);
            // A negative determinant means the transform mirrors geometry; swapping two indexes
            // keeps triangles facing outward.
            bool reverse = m.determinant < 0f;
            for (int t = 0; t + 2 < part.T.Length; t += 3)
            {
                int a = part.T[t], c = part.T[t + 1], d = part.T[t + 2];
                if (a < 0 || c < 0 || d < 0 || a >= part.V.Length || c >= part.V.Length || d >= part.V.Length)
                { skipped++; continue; }
                b.T.Add(baseIndex + a); b.T.Add(baseIndex + (reverse ? d : c)); b.T.Add(baseIndex + (reverse ? c : d));
            }
        }

        /// <summary>
        /// Appends only the listed triangles, each given by the offset of its first index in
        /// part.T. Vertices are copied on first use through remap. The list holds only triangles
        /// whose indexes Load has already checked.
        /// </summary>
        private static void AppendSelectedTriangles(GameObject root, Dictionary<string, Buffer> buffers, Material mat,
            string matKey, int cx, int cy, int cz, Part part, Matrix4x4 m, List<int> triangles, ref int outputMeshes,
            ref float lowestVertexY, HashSet<int> distinctMaterials)
        {
            if (mat == null || triangles.Count == 0) return;
            distinctMaterials.Add(mat.GetInstanceID());
            Buffer b = MaterialBuffer(buffers, mat, matKey, cx, cy, cz);
            var remap = new Dictionary<int, int>(); Matrix4x4 normalMatrix = m.inverse.transpose;
            bool reverse = m.determinant < 0f;
            foreach (int tri in triangles)
            {
                int a = part.T[tri], c = part.T[tri + 1], d = part.T[tri + 2];
                // After a flush the buffer is empty and old remapped indexes point at vertices no
                // longer in it, so the map is cleared and vertices are copied again.
                if (b.V.Count + 3 > MaxVerts) { Flush(root, b, ref outputMeshes, ref lowestVertexY); remap.Clear(); }
                int i1 = MapVertex(b, remap, part, m, normalMatrix, a);
                int i2 = MapVertex(b, remap, part, m, normalMatrix, c);
                int i3 = MapVertex(b, remap, part, m, normalMatrix, d);
                b.T.Add(i1); b.T.Add(reverse ? i3 : i2); b.T.Add(reverse ? i2 : i3);
            }
        }

        /// <summary>
        /// Returns the buffer index for a source vertex, appending the vertex the first time it is
        /// asked for within the current buffer.
        /// </summary>
        private static int MapVertex(Buffer b, Dictionary<int, int> remap, Part part, Matrix4x4 m, Matrix4x4 normalMatrix, int original)
        {
            if (remap.TryGetValue(original, out int mapped)) return mapped;
            mapped = b.V.Count;
            AppendVertex(b, part, m, normalMatrix, original); remap.Add(original, mapped);
            return mapped;
        }

        /// <summary>
        /// A missing or mismatched UV stream gives (0,0) and a missing normal gives up. Tangents
        /// are transformed, made perpendicular to the final normal, and get their handedness
        /// flipped under a mirroring transform.
        /// </summary>
        private static void AppendVertex(Buffer b, Part part, Matrix4x4 m, Matrix4x4 normalMatrix, int i)
        {
            b.V.Add(m.MultiplyPoint3x4(part.V[i]));
            b.UV.Add(part.UV.Length == part.V.Length ? part.UV[i] : Vector2.zero);
            Vector3 normal = part.N != null && part.N.Length == part.V.Length ? part.N[i] : Vector3.up;
            normal = normalMatrix.MultiplyVector(normal).normalized;
            b.N.Add(normal);
            if (part.Tan != null && part.Tan.Length == part.V.Length)
            {
                Vector4 t = part.Tan[i];
                Vector3 tangent = m.MultiplyVector(new Vector3(t.x, t.y, t.z));
                tangent = (tangent - normal * Vector3.Dot(normal, tangent)).normalized;
                float w = m.determinant < 0f ? -t.w : t.w;
                b.Tan.Add(new Vector4(tangent.x, tangent.y, tangent.z, w));
            }
            else { b.HasAllTangents = false; b.Tan.Add(Vector4.zero); }
        }

        /// <summary>
        /// Sums each triangle's unnormalised face normal into its three vertices, so larger faces
        /// weigh more. A vertex touched by no valid triangle, or whose sums cancel, gets up.
        /// </summary>
        private static Vector3[] BuildFallbackNormals(Part part)
        {
            Vector3[] result = new Vector3[part.V.Length];
            for (int t = 0; t + 2 < part.T.Length; t += 3)
            {
                int a = part.T[t], b = part.T[t + 1], c = part.T[t + 2];
                if (a < 0 || b < 0 || c < 0 || a >= result.Length || b >= result.Length || c >= result.Length) continue;
                Vector3 normal = Vector3.Cross(part.V[b] - part.V[a], part.V[c] - part.V[a]);
                result[a] += normal; result[b] += normal; result[c] += normal;
            }
            for (int i = 0; i < result.Length; i++) result[i] = result[i].sqrMagnitude > 0.0000001f ? result[i].normalized : Vector3.up;
            return result;
        }

        /// <summary>
        /// Tests five points in the part's local bounds at 85% of its height: the centre and four
        /// points at 20% and 80% across. The part counts as covered when at least 3 of the 5 have
        /// cover.
        /// </summary>
        private static bool IsCoveredPart(SnowCoverIndex cover, Part part, Matrix4x4 m, float distance)
        {
            if (part.V == null || part.V.Length == 0) return false;
            Vector3 min = part.V[0], max = part.V[0];
            foreach (Vector3 v in part.V) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            Vector3 center = (min + max) * 0.5f;
            float upperY = Mathf.Lerp(min.y, max.y, 0.85f);
            Vector3[] samples = { new Vector3(center.x, upperY, center.z),
                new Vector3(Mathf.Lerp(min.x, max.x, 0.2f), upperY, Mathf.Lerp(min.z, max.z, 0.2f)),
                new Vector3(Mathf.Lerp(min.x, max.x, 0.8f), upperY, Mathf.Lerp(min.z, max.z, 0.2f)),
                new Vector3(Mathf.Lerp(min.x, max.x, 0.2f), upperY, Mathf.Lerp(min.z, max.z, 0.8f)),
                new Vector3(Mathf.Lerp(min.x, max.x, 0.8f), upperY, Mathf.Lerp(min.z, max.z, 0.8f)) };
            int covered = 0;
            foreach (Vector3 local in samples) if (cover.HasCover(m.MultiplyPoint3x4(local), distance)) covered++;
            return covered >= 3;
        }

        /// <summary>
        /// Finds the material by repeating the bake-time lookup: same prefab, same child filter
        /// order, same slot. It returns null when any step no longer matches, and Load then skips
        /// the part.
        /// </summary>
        private static Material GetMaterial(Part part)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(part.Prefab);
            if (source == null) return null;
            MeshFilter[] filters = source.GetComponentsInChildren<MeshFilter>(true);
            if (part.FilterIndex < 0 || part.FilterIndex >= filters.Length) return null;
            MeshRenderer renderer = filters[part.FilterIndex].GetComponent<MeshRenderer>();
            if (renderer == null) return null;
            Material[] materials = renderer.sharedMaterials;
            return part.MaterialIndex < 0 || part.MaterialIndex >= materials.Length ? null : materials[part.MaterialIndex];
        }

        /// <summary>
        /// Builds a mesh from the buffer, adds it as a child of root with the buffer's material and
        /// an optional mesh collider, and then empties the buffer so the same group can keep
        /// filling. An empty buffer produces nothing and does not advance the chunk number.
        /// </summary>
        private static void Flush(GameObject root, Buffer b, ref int number, ref float lowestVertexY)
        {
            if (b.V.Count == 0) return;
            foreach (Vector3 v in b.V) if (v.y < lowestVertexY) lowestVertexY = v.y;
            // 32-bit indexes are used so the index format never limits how many vertices a chunk
            // holds.
            Mesh mesh = new Mesh { name = "PrefabBaker_chunk_" + number, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(b.V); mesh.SetUVs(0, b.UV); mesh.SetTriangles(b.T, 0);
            // Normals are recalculated only when the normal list does not match the vertex count.
            if (b.N.Count == b.V.Count) mesh.SetNormals(b.N); else mesh.RecalculateNormals();
            if (b.HasAllTangents && b.Tan.Count == b.V.Count) mesh.SetTangents(b.Tan);
            mesh.RecalculateBounds();
            GameObject go = new GameObject(root.name + "_chunk_" + number++);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = b.Material;
            if (BelbevanBakeRules.StaticCollision) go.AddComponent<MeshCollider>().sharedMesh = mesh;
            b.V.Clear(); b.UV.Clear(); b.N.Clear(); b.Tan.Clear(); b.T.Clear(); b.HasAllTangents = true;
        }
    }
}
