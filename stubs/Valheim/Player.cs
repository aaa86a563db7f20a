// Plain stand-in of the game: the local player with its build tool, hover, placement ghost,
// placement and snap search; the camera, input buttons, HUD and player messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_rightItem;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly string[] PlacementLayers = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };
    public float m_maxPlaceDistance = 5f;
    public int m_manualSnapPoint = -1;
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    private GameObject m_placementGhost;
    private PieceTable m_buildPieces;
    private Piece m_hoveringPiece;

    private void Awake() { m_localPlayer = this; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    private void Update()
    {
        UpdateHover();
        UpdatePlacement(true, Time.deltaTime);
    }

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.ShowMessage(type, msg);
    public PieceTable GetBuildTool() => m_buildPieces;
    public bool InPlaceMode() => m_buildPieces != null;
    public Piece GetHoveringPiece() => m_hoveringPiece;
    public GameObject GetPlacementGhost() => m_placementGhost;

    /// <summary>Equips an item (null unequips); a tool with a piece table opens its build menu.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        m_rightItem = item;
        m_buildPieces = item?.m_shared.m_buildPieces;
        m_buildPieces?.UpdateAvailable(m_knownRecipes, this, false, false);
        SetupPlacementGhost();
    }

    public void SetSelectedPiece(int index)
    {
        m_buildPieces?.SetSelected(index);
        SetupPlacementGhost();
    }

    public void FaceLookDirection()
    {
        if (GameCamera.instance == null) return;
        Vector3 look = GameCamera.instance.transform.forward;
        look.y = 0f;
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look);
    }

    private bool Aim(out RaycastHit hit)
    {
        hit = default;
        if (GameCamera.instance == null) return false;
        Transform eye = GameCamera.instance.transform;
        return Physics.Raycast(eye.position, eye.forward, out hit, 50f, LayerMask.GetMask(PlacementLayers));
    }

    private void UpdateHover()
    {
        m_hoveringPiece = Aim(out RaycastHit hit) && Vector3.Distance(hit.point, transform.position) <= m_maxPlaceDistance
            ? hit.collider.GetComponentInParent<Piece>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_placementGhost = null;
        Piece piece = m_buildPieces?.GetSelectedPiece();
        if (piece != null) m_placementGhost = CreateGhost(piece.gameObject);
    }

    /// <summary>A copy of the piece that gets no ZDO and sits on the ghost layer, out of the world's queries.</summary>
    public static GameObject CreateGhost(GameObject prefab)
    {
        GameObject ghost;
        ZNetView.m_forceDisableInit = true;
        try { ghost = Instantiate(prefab); }
        finally { ZNetView.m_forceDisableInit = false; }
        ghost.name = prefab.name;
        foreach (Transform t in ghost.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = LayerMask.NameToLayer("ghost");
        return ghost;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            m_placementGhost = null;
            return;
        }
        if (m_placementGhost != null)
        {
            bool onGround = Aim(out RaycastHit hit) && Vector3.Distance(hit.point, transform.position) <= m_maxPlaceDistance;
            if (onGround) m_placementGhost.transform.SetPositionAndRotation(hit.point, transform.rotation);
            m_placementGhost.SetActive(onGround);
        }
        if (!takeInput || !ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace")) return;
        Piece selected = m_buildPieces.GetSelectedPiece();
        if (selected != null) TryPlacePiece(selected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (m_placementGhost == null || !m_placementGhost.activeSelf)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Console.WriteLine("[Game] Placed " + placed.name + " at " + pos);
    }

    /// <summary>The game's snap search: the closest pair of one of the ghost's snap points and a
    /// snap point of a placed piece nearby, within maxSnapDistance. pieces receives the nearby pieces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool FindClosestSnapPoints(Transform ghost, float maxSnapDistance, out Transform a, out Transform b, List<Piece> pieces)
    {
        a = null;
        b = null;
        pieces.Clear();
        Piece ghostPiece = ghost.GetComponent<Piece>();
        if (ghostPiece == null) return false;
        var senders = new List<Transform>();
        ghostPiece.GetSnapPoints(senders);
        if (m_manualSnapPoint >= senders.Count) return false;
        Piece.GetAllPiecesInRadius(ghost.position, 10f, pieces);
        pieces.Remove(ghostPiece);
        float best = maxSnapDistance;
        var receivers = new List<Transform>();
        for (int i = 0; i < senders.Count; i++)
        {
            if (m_manualSnapPoint >= 0 && i != m_manualSnapPoint) continue;
            foreach (Piece other in pieces)
            {
                receivers.Clear();
                other.GetSnapPoints(receivers);
                foreach (Transform receiver in receivers)
                {
                    float distance = Vector3.Distance(senders[i].position, receiver.position);
                    if (distance < best) { best = distance; a = senders[i]; b = receiver; }
                }
            }
        }
        return a != null;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() { instance = this; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static void ShowMessage(MessageType type, string text) => Console.WriteLine("[Message " + type + "] " + text);
}

public class Hud : MonoBehaviour
{
    /// <summary>
    /// Both return false in this stub whatever the HUD shows. The game's Hud reports whether its
    /// piece selection menu is open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
    public static bool InRadial() => false;
}

public static class ZInput
{
    private static readonly Dictionary<string, int> pressed = new Dictionary<string, int>();
    public static bool GetButtonDown(string name) => pressed.TryGetValue(name, out int frame) && frame == Time.frameCount;
    /// <summary>Presses a button for the next frame, as one click does.</summary>
    public static void PressButton(string name) => pressed[name] = Time.frameCount + 1;
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger;
    public void SetTrigger(string name) => m_lastTrigger = name;
}
