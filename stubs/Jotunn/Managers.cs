// Small working replacement of Jotunn's managers: prefabs (custom and vanilla, held in an
// inactive container and made known to ZNetScene), pieces, items (into ObjectDB with their
// recipe) and console commands, with the events the host fires in the game's order.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        /// <summary>The inactive parent that holds custom prefabs, so they get no Awake, Start or Update.</summary>
        internal Transform Container
        {
            get
            {
                if (container == null) { container = new GameObject("_JotunnPrefabContainer"); container.SetActive(false); }
                return container.transform;
            }
        }

        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject prefab) && prefab != null) return prefab;
            GameObject vanilla = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            return vanilla != null ? vanilla : ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        }

        /// <summary>A held prefab with a ZNetView and a template cube (mesh, renderer, box collider).</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(Container, false);
            if (addZNetView) prefab.AddComponent<ZNetView>();
            prefab.AddComponent<MeshFilter>().sharedMesh = World.Box(Vector3.zero, Vector3.one);
            prefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            prefab.AddComponent<BoxCollider>();
            return prefab;
        }

        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, Container);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(GameObject prefab)
        {
            if (prefab == null || prefabs.ContainsKey(prefab.name)) return;
            prefabs.Add(prefab.name, prefab);
            if (ZNetScene.instance != null && prefab.GetComponent<ZNetView>() != null && !ZNetScene.instance.m_prefabs.Contains(prefab))
                ZNetScene.instance.m_prefabs.Add(prefab);
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        public static event Action OnPiecesRegistered;
        private readonly List<CustomPieceTable> tables = new List<CustomPieceTable>();

        public static void InvokeOnPiecesRegistered() => OnPiecesRegistered?.Invoke();

        public bool AddPieceTable(CustomPieceTable pieceTable)
        {
            if (pieceTable?.PieceTable == null || tables.Any(t => t.PieceTablePrefab.name == pieceTable.PieceTablePrefab.name)) return false;
            pieceTable.PieceTablePrefab.transform.SetParent(PrefabManager.Instance.Container, false);
            tables.Add(pieceTable);
            return true;
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly List<CustomItem> items = new List<CustomItem>();

        public static void InvokeOnItemsRegistered() => OnItemsRegistered?.Invoke();

        /// <summary>Puts the item into ObjectDB and ZNetScene and registers its recipe.</summary>
        public bool AddItem(CustomItem customItem)
        {
            // Unlike Jotunn, which queues the item and adds it to ObjectDB when the game loads it,
            // this stub writes into ObjectDB at once, so it returns false while ObjectDB.instance
            // is null and resolves the crafting station and requirements right then.
            if (customItem?.ItemDrop == null || ObjectDB.instance == null || items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name)) return false;
            items.Add(customItem);
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            PrefabManager.Instance.AddPrefab(customItem.ItemPrefab);
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + customItem.ItemPrefab.name;
            recipe.m_item = customItem.ItemDrop;
            recipe.m_craftingStation = PrefabManager.Instance.GetPrefab(customItem.ItemConfig.CraftingStation ?? "")?.GetComponent<CraftingStation>();
            recipe.m_resources = customItem.ItemConfig.Requirements.Select(r => new Piece.Requirement
                { m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(), m_amount = r.Amount }).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
            return true;
        }
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();
        private readonly List<ConsoleCommand> commands = new List<ConsoleCommand>();
        public IReadOnlyList<ConsoleCommand> CustomCommands => commands;
        public void AddConsoleCommand(ConsoleCommand command)
        {
            if (commands.All(c => c.Name != command.Name)) commands.Add(command);
        }
    }
}
