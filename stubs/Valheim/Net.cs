// Plain stand-in of the game: ZDOs and their store, ZNetView, ZNetScene and ZNet. ZNet is the
// server; persistent ZDOs are saved to the world file and re-created through ZNetScene.CreateObject.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public long m_uid;
    public string m_prefab = "";
    public bool m_persistent;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public Vector3 m_scale = Vector3.one;
    internal readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>(StringComparer.Ordinal);

    public string GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetPosition(Vector3 position) => m_position = position;
    public bool GetBool(string name, bool defaultValue = false) => values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => values.TryGetValue(name, out object v) && v is float f ? f : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, int value) => values[name] = value;
    public override string ToString() => string.Join(" ", values.Select(p => p.Key + "=" + Format(p.Value)));
    internal static string Format(object value) => value is float f ? f.ToString("R", CultureInfo.InvariantCulture) : value is bool b ? (b ? "true" : "false") : value.ToString();
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly List<ZDO> zdos = new List<ZDO>();
    private long nextId = 1;

    public ZDOMan() { instance = this; }
    public ZDO CreateNewZDO(Vector3 position, string prefab)
    {
        var zdo = new ZDO { m_uid = nextId++, m_prefab = prefab, m_position = position };
        zdos.Add(zdo);
        return zdo;
    }
    public void DestroyZDO(ZDO zdo) => zdos.Remove(zdo);
    public IReadOnlyList<ZDO> GetAll() => zdos;

    private static readonly CultureInfo CI = CultureInfo.InvariantCulture;
    private static string F(float v) => v.ToString("R", CI);

    /// <summary>One "zdo" line per persistent ZDO, then one line per value: type, key, value.</summary>
    public void Save(string path)
    {
        var lines = new List<string>();
        foreach (ZDO z in zdos.Where(z => z.m_persistent))
        {
            Vector3 p = z.m_position, s = z.m_scale;
            Quaternion r = z.m_rotation;
            lines.Add(string.Join(" ", "zdo", z.m_uid.ToString(CI), z.m_prefab, F(p.x), F(p.y), F(p.z), F(r.x), F(r.y), F(r.z), F(r.w), F(s.x), F(s.y), F(s.z)));
            foreach (var pair in z.values)
                lines.Add((pair.Value is bool ? "b " : pair.Value is float ? "f " : pair.Value is int ? "i " : "s ") + pair.Key + " " + ZDO.Format(pair.Value));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllLines(path, lines);
    }

    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        ZDO current = null;
        foreach (string line in File.ReadAllLines(path))
        {
            string[] f = line.Split(' ', 3);
            if (f[0] == "zdo")
            {
                string[] v = line.Split(' ');
                float P(int i) => float.Parse(v[i], CI);
                current = new ZDO { m_uid = long.Parse(v[1], CI), m_prefab = v[2], m_persistent = true, m_position = new Vector3(P(3), P(4), P(5)), m_rotation = new Quaternion(P(6), P(7), P(8), P(9)), m_scale = new Vector3(P(10), P(11), P(12)) };
                zdos.Add(current);
                nextId = Math.Max(nextId, current.m_uid + 1);
            }
            else if (current != null && f.Length == 3)
                current.values[f[1]] = f[0] == "b" ? f[2] == "true" : f[0] == "f" ? float.Parse(f[2], CI) : f[0] == "i" ? int.Parse(f[2], CI) : (object)f[2];
        }
    }
}

public class ZNetView : MonoBehaviour
{
    public static ZDO m_initZDO;
    public static bool m_forceDisableInit;
    public bool m_persistent;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName());
            m_zdo.m_persistent = m_persistent;
            m_zdo.m_rotation = transform.rotation;
            m_zdo.m_scale = transform.localScale;
        }
    }

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    /// <summary>Writes the object's transform into its ZDO, as the game's sync does before a save.</summary>
    public void SyncTransform()
    {
        if (m_zdo == null) return;
        m_zdo.m_position = transform.position;
        m_zdo.m_rotation = transform.rotation;
        m_zdo.m_scale = transform.localScale;
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.LastOrDefault(p => p != null && p.name == name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_initZDO = zdo;
        GameObject obj = Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_initZDO = null;
        obj.transform.localScale = zdo.m_scale;
        return obj;
    }

    /// <summary>Removes a networked object from the world together with its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public string m_worldFile;

    private void Awake() { instance = this; }
    /// <summary>
    /// This stub always reports the server. The game's ZNet returns false on a client that is
    /// connected to another host.
    /// </summary>
    public bool IsServer() => true;

    /// <summary>Syncs live objects into their ZDOs and saves the persistent ones.</summary>
    public void SaveWorld()
    {
        foreach (ZNetView view in FindObjectsOfType<ZNetView>()) view.SyncTransform();
        ZDOMan.instance.Save(m_worldFile);
    }

    /// <summary>Reads the saved ZDOs and re-creates their objects.</summary>
    public void LoadWorld()
    {
        ZDOMan.instance.Load(m_worldFile);
        foreach (ZDO zdo in ZDOMan.instance.GetAll().ToArray())
            if (ZNetScene.instance.CreateObject(zdo) == null) Console.WriteLine("[Game] Missing prefab for saved object " + zdo.GetPrefab());
    }
}
