// Plain stand-in of the game: items with their shared data and attack, recipes, the object
// database, and the interactive world objects (containers, doors, fireplaces, pickables,
// destructibles, trees, traders), each doing its plain work.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
            public bool m_useDurability = true;
            public Attack m_attack = new Attack();
        }
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public Attack Clone() => (Attack)MemberwiseClone();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) => m_items.LastOrDefault(i => i != null && i.name == name);
}

/// <summary>Health kept in the object's ZDO; at zero the object is removed from the world.</summary>
public abstract class HealthObject : MonoBehaviour, IDestructible
{
    public float m_health = 50f;
    protected ZNetView m_nview;
    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); }
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;
    public virtual void Damage(HitData hit) => ApplyDamage(hit);
    protected void ApplyDamage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        float health = GetHealth() - hit.m_damage;
        m_nview.GetZDO().Set("health", Mathf.Max(0f, health));
        if (health <= 0f) { Console.WriteLine("[Game] " + name + " destroyed"); ZNetScene.instance.Destroy(gameObject); }
    }
}

public class Destructible : HealthObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Damage(HitData hit) => ApplyDamage(hit);
}

public class TreeBase : HealthObject { }
public class TreeLog : HealthObject { }
public class MineRock : HealthObject { }
public class MineRock5 : HealthObject { }

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Chest";
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("open", true);
        MessageHud.ShowMessage(MessageHud.MessageType.Center, "Opened " + m_name);
        return true;
    }
}

public class Door : MonoBehaviour, Interactable
{
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set("state", m_nview.GetZDO().GetInt("state") == 0 ? 1 : 0);
        return true;
    }
}

public class Fireplace : MonoBehaviour, Interactable
{
    public float m_maxFuel = 10f;
    public float m_startFuel = 3f;
    public float m_secPerFuel = 3f;
    public GameObject m_enabledObject;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("fuel", -1f) < 0f) m_nview.GetZDO().Set("fuel", m_startFuel);
    }
    private void Update() => UpdateFireplace();
    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("fuel") : 0f;
    public bool IsBurning() => GetFuel() > 0f;

    /// <summary>Burns fuel over game time; the fire goes out when it runs out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateFireplace()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("fuel", Mathf.Max(0f, GetFuel() - Time.deltaTime / m_secPerFuel));
        if (m_enabledObject != null) m_enabledObject.SetActive(IsBurning());
    }

    /// <summary>
    /// Fuel is added here without taking anything from the user's inventory. The game's Fireplace
    /// needs the fuel item to be carried.
    /// </summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || GetFuel() > m_maxFuel - 1f) return false;
        m_nview.GetZDO().Set("fuel", GetFuel() + 1f);
        return true;
    }
}

public class Pickable : MonoBehaviour, Interactable
{
    public string m_itemName = "";
    public int m_amount = 1;
    private ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public bool IsPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_nview == null || !m_nview.IsValid() || IsPicked()) return false;
        m_nview.GetZDO().Set("picked", true);
        MessageHud.ShowMessage(MessageHud.MessageType.TopLeft, "Picked " + m_amount + " " + m_itemName);
        return true;
    }
}

public class Trader : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { public string m_name = ""; }
public class Bed : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class ArmorStand : MonoBehaviour { }
public class SpawnArea : MonoBehaviour { }
public class CreatureSpawner : MonoBehaviour { }
public class HitArea : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class Incinerator : MonoBehaviour { }
public class Sign : MonoBehaviour { }
public class TeleportWorld : MonoBehaviour { }
public class PickableItem : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class Trap : MonoBehaviour { }
public class Switch : MonoBehaviour { }
public class ToggleSwitch : MonoBehaviour { }
public class MapTable : MonoBehaviour { }
public class SapCollector : MonoBehaviour { }
public class PrivateArea : MonoBehaviour { }
public class ShieldGenerator : MonoBehaviour { }
public class MaterialVariation : MonoBehaviour { }
