// Plain stand-in of the game: builds the world (network scene, object database, ground, camera)
// and the small vanilla content set that one blueprint needs to reach every bake mode.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public static class World
{
    private static Transform holder;

    /// <summary>Creates the world's managers and vanilla prefabs; saved objects are read from worldFile.</summary>
    public static void Create(string worldFile)
    {
        new ZDOMan();
        var managers = new GameObject("_NetScene");
        managers.AddComponent<ZNet>().m_worldFile = worldFile;
        managers.AddComponent<ZNetScene>();
        managers.AddComponent<ObjectDB>();
        var held = new GameObject("_VanillaPrefabs");
        held.SetActive(false);
        holder = held.transform;
        var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider floor = ground.AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 0f);
        floor.size = new Vector3(1000f, 1f, 1000f);
        new GameObject("GameCamera", typeof(GameCamera), typeof(Camera));
        CreateContent();
    }

    /// <summary>Spawns the local player, who knows every vanilla piece.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        go.AddComponent<CapsuleCollider>().center = Vector3.up;
        go.AddComponent<ZSyncAnimation>();
        Player player = go.AddComponent<Player>();
        foreach (GameObject piece in ZNetScene.instance.m_prefabs)
            if (piece.GetComponent<Piece>() != null) player.m_knownRecipes.Add(piece.GetComponent<Piece>().m_name);
        GameCamera.instance.transform.SetPositionAndRotation(position + Vector3.up * 1.6f, Quaternion.identity);
        return player;
    }

    private static void CreateContent()
    {
        Material wood = PieceMaterial("wood_mat", new Color(0.8f, 0.6f, 0.4f));
        Material stone = PieceMaterial("stone_mat", new Color(0.6f, 0.6f, 0.6f));
        Material trim = PieceMaterial("stone_trim_mat", new Color(0.4f, 0.4f, 0.45f));
        Material cloth = PieceMaterial("banner_mat", new Color(0.7f, 0.1f, 0.1f));
        Material leaves = new Material(Shader.Find("Custom/Vegetation")) { name = "leaves_mat" };
        leaves.SetColor("_Color", new Color(0.2f, 0.6f, 0.2f));
        leaves.SetFloat("_Snow", 1f);

        GameObject wall = BuildPiece("woodwall", "$piece_woodwall", Box(new Vector3(0f, 1f, 0f), new Vector3(2f, 2f, 0.2f)), wood);
        SnapPoints(wall, new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f));
        GameObject floor = BuildPiece("wood_floor", "$piece_woodfloor", Box(new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f)), wood);
        SnapPoints(floor, new Vector3(-1f, 0.2f, -1f), new Vector3(1f, 0.2f, -1f), new Vector3(-1f, 0.2f, 1f), new Vector3(1f, 0.2f, 1f));
        Mesh stoneMesh = Box(new Vector3(0f, 1f, 0f), new Vector3(4f, 2f, 0.5f), true);
        stoneMesh.UploadMeshData(true);
        GameObject stoneWall = BuildPiece("stone_wall_4x2", "$piece_stonewall", stoneMesh, stone, trim);
        SnapPoints(stoneWall, new Vector3(-2f, 0f, 0f), new Vector3(2f, 0f, 0f), new Vector3(-2f, 2f, 0f), new Vector3(2f, 2f, 0f));
        GameObject chest = BuildPiece("piece_chest_wood", "$piece_chest", Box(new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 0.6f)), wood);
        chest.AddComponent<Container>();
        GameObject door = BuildPiece("wood_door", "$piece_wooddoor", Box(new Vector3(0f, 1f, 0f), new Vector3(1.2f, 2f, 0.1f)), wood);
        door.AddComponent<Door>();
        GameObject firePit = BuildPiece("fire_pit", "$piece_firepit", Box(new Vector3(0f, 0.15f, 0f), new Vector3(1.5f, 0.3f, 1.5f)), stone);
        Fire(firePit);
        GameObject torch = BuildPiece("piece_walltorch", "$piece_walltorch", Box(new Vector3(0f, 0.5f, 0f), new Vector3(0.1f, 1f, 0.1f)), wood);
        Fire(torch);
        GameObject banner = BuildPiece("piece_banner01", "$piece_banner01", Box(new Vector3(0f, 1.5f, 0f), new Vector3(0.1f, 3f, 0.1f)), wood);
        var clothPart = new GameObject("cloth");
        clothPart.transform.SetParent(banner.transform, false);
        SkinnedMeshRenderer skinned = clothPart.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = Box(new Vector3(0.5f, 2f, 0f), new Vector3(1f, 1.5f, 0.02f));
        skinned.sharedMaterial = cloth;
        skinned.localBounds = skinned.sharedMesh.bounds;
        GameObject workbench = BuildPiece("piece_workbench", "$piece_workbench", Box(new Vector3(0f, 0.5f, 0f), new Vector3(2f, 1f, 1f)), wood);
        workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";

        GameObject tree = Networked("Beech1", LayerMask.NameToLayer("static_solid"), typeof(TreeBase), typeof(Rigidbody), typeof(StaticPhysics));
        Visual(tree, Box(new Vector3(0f, 3f, 0f), new Vector3(0.6f, 6f, 0.6f)), wood);
        CapsuleCollider trunk = tree.AddComponent<CapsuleCollider>();
        trunk.center = new Vector3(0f, 3f, 0f);
        trunk.height = 6f;
        trunk.radius = 0.3f;
        var crown = new GameObject("leaves") { layer = tree.layer };
        crown.transform.SetParent(tree.transform, false);
        Visual(crown, Box(new Vector3(0f, 6f, 0f), new Vector3(3f, 3f, 3f)), leaves);
        GameObject log = Networked("FirTree_oldLog", LayerMask.NameToLayer("static_solid"), typeof(TreeLog), typeof(StaticPhysics));
        Visual(log, Box(new Vector3(0f, 0.3f, 0f), new Vector3(4f, 0.6f, 0.6f)), wood);
        Collide(log, new Vector3(0f, 0.3f, 0f), new Vector3(4f, 0.6f, 0.6f));
        GameObject bush = Networked("RaspberryBush", LayerMask.NameToLayer("Default"), typeof(Pickable));
        bush.GetComponent<Pickable>().m_itemName = "Raspberry";
        Visual(bush, Box(new Vector3(0f, 0.5f, 0f), Vector3.one), leaves);
        Collide(bush, new Vector3(0f, 0.5f, 0f), Vector3.one);
        GameObject crop = Networked("Pickable_Carrot", LayerMask.NameToLayer("Default"), typeof(Pickable));
        crop.GetComponent<Pickable>().m_itemName = "Carrot";
        Visual(crop, Box(new Vector3(0f, 0.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f)), leaves);
        Collide(crop, new Vector3(0f, 0.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f));
        GameObject crate = Networked("CargoCrate", LayerMask.NameToLayer("Default"), typeof(Destructible));
        Visual(crate, Box(new Vector3(0f, 0.5f, 0f), Vector3.one), wood);
        Collide(crate, new Vector3(0f, 0.5f, 0f), Vector3.one);
        GameObject trader = Networked("Haldor", LayerMask.NameToLayer("Default"), typeof(Trader));
        Visual(trader, Box(new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.5f)), cloth);
        Collide(trader, new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.5f));
        Prefab("FireFlies", 0).AddComponent<ParticleSystem>();
        Collide(Networked("BelbevanInvisibleWall", 0), new Vector3(0f, 2f, 0f), new Vector3(4f, 4f, 0.2f));
        foreach (string effect in new[] { "fx_guardstone_permitted_add", "fx_guardstone_permitted_removed", "fx_drown" })
            Prefab(effect, LayerMask.NameToLayer("effect")).AddComponent<ParticleSystem>();

        PieceTable hammerTable = Table("_HammerPieceTable", wall, floor, stoneWall, chest, door, firePit, torch, banner, workbench);
        PieceTable hoeTable = Table("_HoePieceTable");
        Item("Hammer", "$item_hammer", hammerTable, "swing_hammer", wood);
        Item("Hoe", "$item_hoe", hoeTable, "swing_hoe", wood);
        Item("Wood", "$item_wood", null, "", wood);
    }

    private static Material PieceMaterial(string name, Color color)
    {
        var material = new Material(Shader.Find("Custom/Piece")) { name = name };
        material.SetColor("_Color", color);
        material.SetColor("_EmissionColor", Color.black);
        material.SetInteger("_AddSnow", 1);
        material.EnableKeyword("_ADDSNOW_ON");
        return material;
    }

    private static GameObject Prefab(string name, int layer)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(holder, false);
        ZNetScene.instance.m_prefabs.Add(go);
        return go;
    }

    private static GameObject Networked(string name, int layer, params System.Type[] components)
    {
        GameObject go = Prefab(name, layer);
        go.AddComponent<ZNetView>().m_persistent = true;
        foreach (System.Type type in components) go.AddComponent(type);
        return go;
    }

    private static GameObject BuildPiece(string name, string pieceName, Mesh mesh, params Material[] materials)
    {
        GameObject go = Networked(name, LayerMask.NameToLayer("piece"), typeof(Piece), typeof(WearNTear));
        go.GetComponent<Piece>().m_name = pieceName;
        Visual(go, mesh, materials);
        Collide(go, mesh.bounds.center, mesh.bounds.size);
        return go;
    }

    private static void Visual(GameObject go, Mesh mesh, params Material[] materials)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = materials;
    }

    private static void Collide(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
    }

    private static void SnapPoints(GameObject piece, params Vector3[] points)
    {
        foreach (Vector3 point in points)
        {
            var snap = new GameObject("_snappoint") { tag = "snappoint" };
            snap.transform.SetParent(piece.transform, false);
            snap.transform.localPosition = point;
        }
    }

    private static void Fire(GameObject go)
    {
        var flames = new GameObject("_enabled");
        flames.transform.SetParent(go.transform, false);
        flames.AddComponent<Light>();
        go.AddComponent<Fireplace>().m_enabledObject = flames;
    }

    private static PieceTable Table(string name, params GameObject[] pieces)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        PieceTable table = go.AddComponent<PieceTable>();
        table.m_pieces.AddRange(pieces);
        return table;
    }

    private static void Item(string name, string itemName, PieceTable table, string animation, Material material)
    {
        GameObject go = Networked(name, LayerMask.NameToLayer("item"), typeof(ItemDrop));
        Visual(go, Box(new Vector3(0f, 0.1f, 0f), new Vector3(0.2f, 0.2f, 0.8f)), material);
        ItemDrop.ItemData.SharedData shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = itemName;
        shared.m_buildPieces = table;
        shared.m_attack.m_attackAnimation = animation;
        ObjectDB.instance.m_items.Add(go);
    }

    /// <summary>A box of 24 vertices with normals, uvs and tangents; split puts the top and
    /// bottom faces into a second submesh stored with a base vertex, in 32-bit indices.</summary>
    public static Mesh Box(Vector3 center, Vector3 size, bool split = false)
    {
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var tangents = new List<Vector4>();
        var uvs = new List<Vector2>();
        var first = new List<int>();
        var second = new List<int>();
        Vector3[] axes = { Vector3.forward, Vector3.back, Vector3.right, Vector3.left, Vector3.up, Vector3.down };
        foreach (Vector3 normal in axes)
        {
            Vector3 u = Mathf.Abs(normal.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, normal);
            Vector3 v = Vector3.Cross(normal, u);
            int start = vertices.Count;
            for (int corner = 0; corner < 4; corner++)
            {
                float su = corner == 1 || corner == 2 ? 0.5f : -0.5f, sv = corner >= 2 ? 0.5f : -0.5f;
                Vector3 local = normal * 0.5f + u * su + v * sv;
                vertices.Add(center + Vector3.Scale(local, size));
                normals.Add(normal);
                tangents.Add(new Vector4(u.x, u.y, u.z, 1f));
                uvs.Add(new Vector2(su + 0.5f, sv + 0.5f));
            }
            bool top = split && Mathf.Abs(normal.y) > 0.5f;
            int offset = top ? start - 16 : start;
            (top ? second : first).AddRange(new[] { offset, offset + 2, offset + 1, offset, offset + 3, offset + 2 });
        }
        var mesh = new Mesh { name = split ? "box_split" : "box" };
        if (split) mesh.indexFormat = IndexFormat.UInt32;
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetTangents(tangents);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = split ? 2 : 1;
        mesh.SetTriangles(first.ToArray(), 0, true, 0);
        if (split) mesh.SetTriangles(second.ToArray(), 1, true, 16);
        mesh.RecalculateBounds();
        return mesh;
    }
}
