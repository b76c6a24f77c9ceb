// Stand-in for Unity's colliders and physics queries (the host engine); not part of the plugin.
// There is no simulation: colliders report world bounds, and overlap queries compare those bounds.
using System.Linq;
using StandIn;

namespace UnityEngine;

public class Collider : Component
{
    public bool enabled = true;
    public bool isTrigger;

    protected virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.zero);
    public Bounds bounds => Renderer.WorldBounds(transform, LocalBounds);
}

public sealed class BoxCollider : Collider
{
    public Vector3 center;
    public Vector3 size = Vector3.one;
    protected override Bounds LocalBounds => new Bounds(center, size);
}

public static class Physics
{
    // Every enabled collider on an active object whose world bounds meet the box's world bounds.
    public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
    {
        Bounds query = new Bounds(center, Vector3.zero);
        for (int i = 0; i < 8; i++)
            query.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x,
                (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
        return Engine.Live.OfType<Collider>()
            .Where(c => c && c.enabled && c.gameObject.activeInHierarchy && c.bounds.Intersects(query)).ToArray();
    }
}
