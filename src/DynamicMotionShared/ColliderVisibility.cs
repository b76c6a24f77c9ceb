using System.Collections.Generic;
using System.Linq;
using DynamicBridges;
using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// Switches a piece's colliders and renderers for travel and hiding, and puts back exactly what it
    /// switched. Doors, containers and triggers keep their geometry while travelling.
    /// </summary>
    internal sealed class ColliderVisibility
    {
        private readonly GameObject root;
        private readonly Dictionary<Collider, bool> colliders = new Dictionary<Collider, bool>();
        private readonly Dictionary<Renderer, bool> renderers = new Dictionary<Renderer, bool>();
        private bool travelling, hidden;

        internal ColliderVisibility(GameObject root) { this.root = root; }

        private bool Interactive => root.GetComponentInChildren<Container>(true) || Core.HasComponentNamed(root, "Door");

        /// <summary>
        /// The colliders a trip may switch off: solid ones on a piece that is neither a door nor a
        /// container.
        /// </summary>
        internal IEnumerable<Collider> Solids() => Interactive ? Enumerable.Empty<Collider>()
            : root.GetComponentsInChildren<Collider>(true).Where(c => c && !c.isTrigger);

        internal void Travel(bool travelling, ICollection<Collider> keep)
        {
            this.travelling = travelling;
            Maintain();
        }

        internal void Hide(bool hide)
        {
            hidden = hide;
            Maintain();
        }

        /// <summary>
        /// Applies the current state again, including to colliders and renderers made since. Each
        /// part's own setting is remembered when first switched and given back once nothing applies.
        /// </summary>
        internal void Maintain()
        {
            // Nothing is switched and nothing is to be given back.
            if (!hidden && !travelling && colliders.Count == 0 && renderers.Count == 0) return;
            HashSet<Collider> solids = travelling ? new HashSet<Collider>(Solids()) : null;
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                bool off = hidden || solids != null && solids.Contains(collider);
                if (!colliders.TryGetValue(collider, out bool original))
                {
                    if (!off) continue;
                    colliders[collider] = original = collider.enabled;
                }
                collider.enabled = original && !off;
            }
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!renderers.TryGetValue(renderer, out bool original))
                {
                    if (!hidden) continue;
                    renderers[renderer] = original = renderer.enabled;
                }
                renderer.enabled = original && !hidden;
            }
            if (!hidden && !travelling)
            {
                colliders.Clear();
                renderers.Clear();
            }
        }
    }
}
