// Stand-in for Valheim's building pieces and their parts (Piece, WearNTear, Container, PrivateArea, Sign,
// PieceTable, interaction interfaces) (the game); not part of the plugin.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData { }
}

public class HitData
{
    public float m_damage;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    private ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCreator(long uid)
    {
        if (m_nview && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
    public bool IsCreator() => Player.m_localPlayer && GetCreator() == Player.m_localPlayer.GetPlayerID();
    public bool CanBeRemoved() => m_canBeRemoved;
}

public class WearNTear : MonoBehaviour
{
    private static readonly List<WearNTear> s_allInstances = new();
    private const float MinSupport = 10f, SupportLoss = 10f, GroundHeight = 0.05f;
    // The game checks support and roof wear only where these are set.
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_autoCreateFragments = true;
    public float m_health = 100f;
    private ZNetView m_nview;
    private float m_support;
    private float m_updateTimer;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_support = GetMaxSupport();
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.Register<bool>("RPC_Remove", RPC_Remove);
        s_allInstances.Add(this);
    }

    private void OnDestroy() => s_allInstances.Remove(this);

    internal static void ClearAll() => s_allInstances.Clear();

    private void Update()
    {
        if (!m_nview || !m_nview.IsOwner() || !m_noSupportWear) return;
        m_updateTimer += Time.deltaTime;
        if (m_updateTimer < 0.5f) return;
        m_updateTimer = 0f;
        UpdateSupport();
        if (!HaveSupport()) Break();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveSupport() => m_support >= MinSupport;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetSupport() => m_support;

    /// <summary>
    /// The maximum is fixed at 100 here, and support drops by a flat 10 for each touching step. In
    /// the game, maximum, minimum and loss of support depend on the piece's material, and the loss
    /// is not a flat step.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetMaxSupport() => 100f;

    // Ground under the colliders gives full support; otherwise the best support of a touching piece, less a loss.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateSupport()
    {
        Bounds[] mine = Solids(this);
        if (mine.Any(b => b.min.y <= GroundHeight)) { m_support = GetMaxSupport(); return; }
        float best = 0f;
        foreach (WearNTear other in s_allInstances.ToArray())
            if (other && other != this && other.gameObject.activeInHierarchy &&
                Solids(other).Any(b => mine.Any(m => m.Intersects(b))))
                best = Mathf.Max(best, other.GetSupport());
        m_support = Mathf.Max(0f, best - SupportLoss);
    }

    private static Bounds[] Solids(WearNTear piece) => piece.GetComponentsInChildren<Collider>()
        .Where(c => c.enabled && !c.isTrigger).Select(c => { Bounds b = c.bounds; b.Expand(0.02f); return b; }).ToArray();

    /// <summary>
    /// The raw m_damage is subtracted as it is, whereas the game first weighs the hit against the
    /// piece's damage modifiers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (!m_nview || !m_nview.IsOwner()) return;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - hit.m_damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Break();
    }

    public void Remove(bool blockDrop = false)
    {
        if (m_nview && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Remove", blockDrop);
    }

    /// <summary>
    /// blockDrop is ignored and nothing drops here, while the game gives back the build resources
    /// unless drops are blocked.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender, bool blockDrop)
    {
        if (m_nview.IsValid() && m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }

    /// <summary>
    /// This only destroys the object; the game's break also spawns fragments and drops resources.
    /// </summary>
    private void Break()
    {
        if (m_nview.IsOwner()) ZNetScene.instance.Destroy(gameObject);
    }
}

public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Chest";
    private bool m_inUse;

    /// <summary>
    /// This marks the chest in use without the ward or private-chest checks and without opening an
    /// inventory, all of which the game's Container does.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        m_inUse = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;
    public string GetHoverText() => m_name;
    public string GetHoverName() => m_name;
}

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new();
    private Piece m_piece;

    private void Awake()
    {
        m_piece = GetComponent<Piece>();
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsEnabled() => m_enabled;
    public bool IsInside(Vector3 point, float radius) =>
        new Vector2(transform.position.x - point.x, transform.position.z - point.z).magnitude < m_radius + radius;
    public bool IsPermitted(long playerID) => m_permitted.Contains(playerID);

    // The local player passes a ward that it made or is permitted on.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The flash and wardCheck arguments are ignored here, whereas the game flashes a ward that
        // denies access.
        long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
        return m_allAreas.All(a => !a || !a.IsEnabled() || !a.IsInside(point, radius) ||
            (a.m_piece && a.m_piece.IsCreator()) || a.IsPermitted(player));
    }
}

public class Sign : MonoBehaviour
{
    public TextMeshPro m_textWidget;
}

public class TeleportWorld : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class Ship : MonoBehaviour { }

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
}
