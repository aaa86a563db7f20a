// Small working replacement of Jotunn's entities and configs: console commands, custom items
// cloned from a base prefab, custom piece tables, item configs with requirements, and the
// crafting station names.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public ItemConfig ItemConfig { get; }

        /// <summary>Clones the base prefab under the given name and applies the config to its item data.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(basePrefabName) ?? throw new ArgumentException("Base prefab not found: " + basePrefabName);
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemConfig = itemConfig;
            // Only the name, description and icon are applied; Jotunn's ItemConfig also turns
            // CraftingStation and Requirements into a recipe for the item, which nothing here
            // builds.
            ItemDrop.ItemData.SharedData shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Icon != null) shared.m_icons = new[] { itemConfig.Icon };
        }
    }

    public class CustomPieceTable
    {
        public GameObject PieceTablePrefab { get; }
        public PieceTable PieceTable { get; }
        public CustomPieceTable(GameObject pieceTablePrefab)
        {
            PieceTablePrefab = pieceTablePrefab;
            PieceTable = pieceTablePrefab.GetComponent<PieceTable>();
        }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public string Item { get; set; }
        public int Amount { get; set; }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public List<RequirementConfig> Requirements { get; } = new List<RequirementConfig>();
        public void AddRequirement(string item, int amount) => Requirements.Add(new RequirementConfig { Item = item, Amount = amount });
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }
}
