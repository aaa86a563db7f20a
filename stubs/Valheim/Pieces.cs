// Plain stand-in of the game: building pieces with snap points, piece tables, wear over game time
// and the static physics that lets unsupported scenery settle.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc = 0 }
    [Flags] public enum UsageTagFlags { NoConfigurationNeeded = 1 }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public UsageTagFlags m_usage;
    public bool m_repairPiece;
    public bool m_canRotate = true;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The children tagged "snappoint".</summary>
    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.CompareTag("snappoint")) points.Add(child);
    }

    /// <summary>Placed pieces (with a valid ZNetView) within radius of point.</summary>
    public static void GetAllPiecesInRadius(Vector3 point, float radius, List<Piece> pieces)
    {
        foreach (Piece piece in FindObjectsOfType<Piece>())
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && Vector3.Distance(piece.transform.position, point) <= radius) pieces.Add(piece);
        }
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public bool m_canRemovePieces = true;
    public bool m_hideAdvancedMenu;
    public Skills.SkillType m_skill = Skills.SkillType.None;
    [NonSerialized] public List<Piece> m_availablePieces = new List<Piece>();
    private int m_selectedPiece;

    /// <summary>Makes the pieces whose names the player knows available, in table order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces = m_pieces.Where(p => p != null).Select(p => p.GetComponent<Piece>())
            .Where(p => p != null && (noPlacementCost || knownRecipies.Contains(p.m_name))).ToList();
        if (m_selectedPiece >= m_availablePieces.Count) m_selectedPiece = 0;
    }

    public void SetSelected(int index) => m_selectedPiece = index;
    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_availablePieces.Count ? m_availablePieces[m_selectedPiece] : null;
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None = 0 }
}

public class HitData
{
    public float m_damage;
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}

/// <summary>
/// This stub only loses health over time and from hits. It computes no structural support, which
/// the game's WearNTear uses to break pieces that are no longer held up.
/// </summary>
public class WearNTear : MonoBehaviour, IDestructible
{
    /// <summary>Health lost per second of game time while the piece stands in the weather.</summary>
    public float m_wearPerSecond = 1f;
    public float m_health = 100f;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Update() { if (m_nview != null && m_nview.IsValid()) UpdateWear(Time.deltaTime); }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat("health", m_health) : m_health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWear(float time) => SetHealth(GetHealth() - m_wearPerSecond * time);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => SetHealth(GetHealth() - hit.m_damage);

    private void SetHealth(float health)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("health", Mathf.Max(0f, health));
        if (health <= 0f) { Console.WriteLine("[Game] " + name + " broke"); ZNetScene.instance.Destroy(gameObject); }
    }
}

public class StaticPhysics : MonoBehaviour
{
    public float m_fallSpeed = 2f;
    private static readonly string[] Support = { "Default", "static_solid", "Default_small", "piece", "terrain" };
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    private void Update() => SUpdate();

    /// <summary>Moves the object down toward whatever lies below its lowest collider until it rests on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SUpdate()
    {
        Collider[] colliders = GetComponentsInChildren<Collider>();
        float bottom = colliders.Length > 0 ? colliders.Min(c => c.bounds.min.y) : transform.position.y;
        Vector3 from = new Vector3(transform.position.x, bottom - 0.01f, transform.position.z);
        if (!Physics.Raycast(from, Vector3.down, out RaycastHit hit, 1000f, LayerMask.GetMask(Support)) || hit.distance < 0.02f) return;
        transform.position += Vector3.down * Mathf.Min(hit.distance, m_fallSpeed * Time.deltaTime);
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().SetPosition(transform.position);
    }
}
