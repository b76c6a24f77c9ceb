// Stand-in for Valheim's Character, Humanoid and Player (ground contact, messages, hover, building as the
// local player) (the game); not part of the plugin.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    private Collider m_lastGroundCollider;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public Collider GetLastGroundCollider() => m_lastGroundCollider;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0) { }

    // The owner keeps its ZDO at the character's pose, as the game's transform sync does.
    private void Update()
    {
        if (m_nview && m_nview.IsOwner())
        {
            m_nview.GetZDO().SetPosition(transform.position);
            m_nview.GetZDO().SetRotation(transform.rotation);
        }
        UpdateGroundContact(Time.deltaTime);
    }

    // The collider under the feet: its top from 0.3 m below to 0.1 m above them, the highest such one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGroundContact(float dt)
    {
        // The game takes the ground collider from physics contacts. Here every enabled,
        // non-trigger collider in the scene is tested each frame by its axis-aligned bounds, so a
        // sloped or rotated collider counts wherever its box covers the feet.
        Vector3 feet = transform.position;
        Collider ground = null;
        foreach (Collider c in FindObjectsOfType<Collider>())
        {
            if (!c.enabled || c.isTrigger || c.transform.IsChildOf(transform)) continue;
            Bounds b = c.bounds;
            if (feet.x < b.min.x || feet.x > b.max.x || feet.z < b.min.z || feet.z > b.max.z) continue;
            if (b.max.y < feet.y - 0.3f || b.max.y > feet.y + 0.1f) continue;
            if (!ground || b.max.y > ground.bounds.max.y) ground = c;
        }
        m_lastGroundCollider = ground;
    }
}

public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal GameObject m_hovering;
    internal GameObject m_placementGhost;
    private PlacementStatus m_placementStatus;
    internal GameObject m_lastPlaced;

    private enum PlacementStatus { Valid, Invalid, PrivateZone }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public long GetPlayerID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;
    public GameObject GetHoverObject() => m_hovering;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    // The host sets the ghost's pose; here only the ward decides the status.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (!m_placementGhost) return;
        m_placementStatus = PrivateArea.CheckAccess(m_placementGhost.transform.position, 0f, flashGuardStone)
            ? PlacementStatus.Valid : PlacementStatus.PrivateZone;
        SetPlacementGhostValid(m_placementStatus == PlacementStatus.Valid);
    }

    // The game tints the ghost; nothing is drawn here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlacementGhostValid(bool valid) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool TryPlacePiece(Piece piece)
    {
        if (!m_placementGhost) return false;
        if (m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.PrivateZone ? "$msg_privatezone" : "$msg_invalidplacement");
            return false;
        }
        // Places the piece without checking for or taking the build cost, which the game's
        // TryPlacePiece does.
        PlacePiece(piece, m_placementGhost.transform.position, m_placementGhost.transform.rotation, true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        m_lastPlaced = placed;
        Piece made = placed.GetComponent<Piece>();
        if (made) made.SetCreator(GetPlayerID());
    }

    // Removes the hovered piece with the hammer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal bool RemovePiece()
    {
        Piece piece = m_hovering ? m_hovering.GetComponentInParent<Piece>() : null;
        if (!piece || !CheckCanRemovePiece(piece)) return false;
        if (!piece.CanBeRemoved())
        {
            Message(MessageHud.MessageType.Center, "$msg_cantremovenow");
            return false;
        }
        WearNTear wear = piece.GetComponent<WearNTear>();
        if (wear) wear.Remove();
        else ZNetScene.instance.Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CheckCanRemovePiece(Piece piece)
    {
        if (PrivateArea.CheckAccess(piece.transform.position)) return true;
        Message(MessageHud.MessageType.Center, "$msg_privatezone");
        return false;
    }
}
