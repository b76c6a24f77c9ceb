/*
 * Keeps one bridge on its frame object. The state all players share lives in named fields of the
 * frame's ZDO, and each Update reads it to lay out one transform per link under a deck, rebuild
 * the build-mode blueprint when the structure changes, and pose links and attached pieces from a
 * progress value computed on network time. During a trip it can swap the pieces' collision for
 * simplified boxes. Changes arrive as commands: Send packs kind, player id and fields into an RPC.
 * On the owner, Command checks them again with Authorize against the saved ZDO, rewinds the
 * package and lets Apply write the ZDO, which every client then picks up through its string
 * signatures. Characters standing on a link are carried by that link's change of pose between
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicMotionShared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DynamicBridges
{
    /// <summary>
    /// The bridge itself, on the Bridge Frame piece: its saved state, the deck and its links, the
    /// build-mode blueprint, the pieces attached to it, its motion, its commands and its simplified
    /// collision while moving. Everything that all players must agree on is saved on the frame's ZDO;
    /// hidden links and the collision view are this client's own.
    /// </summary>
    public sealed class BridgeFrame : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// RPC name registered in Awake and sent to by Send; both ends use this one constant.
        /// </summary>
        private const string Rpc = "DPB_Cmd";
        /// <summary>
        /// ZDO field names for the shared state. KSurface is a prefix: link i's profile is stored
        /// under it with the index appended, e.g. dpb_surf0 and dpb_surf1 for the first two links.
        /// </summary>
        private const string KKey = "dpb_key", KConfig = "dpb_cfg", KName = "dpb_name", KBuild = "dpb_build",
            KLocked = "dpb_locked", KRemoving = "dpb_removing", KBase = "dpb_base", KYaw0 = "dpb_yaw0",
            KOffset = "dpb_off", KYawOffset = "dpb_yawoff", KAccess = "dpb_access", KTarget = "dpb_target",
            KFrom = "dpb_from", KStart = "dpb_t0", KHold = "dpb_hold", KSurface = "dpb_surf";
        /// <summary>
        /// Refusal texts shared by several cases of Authorize.
        /// </summary>
        private const string LockedText = "This bridge is locked by its builder.";
        private const string WaitText = "Wait for the bridge to stop.";

        /// <summary>
        /// Frames whose Awake found a valid view, added there and removed in OnDestroy. Entries may
        /// be destroyed objects, so every scan tests each entry before use.
        /// </summary>
        internal static readonly List<BridgeFrame> Loaded = new List<BridgeFrame>();
        /// <summary>
        /// Indexed by the saved access value: 0 lets everyone operate, 1 needs ward access, 2
        /// allows the builder only. Access clamps to this range, and the access command refuses
        /// values outside it.
        /// </summary>
        internal static readonly string[] AccessNames = { "Everyone", "Ward access", "Builder only" };
        /// <summary>
        /// Feedback for the player about a bridge, such as a refused command.
        /// </summary>
        internal static event Action<BridgeFrame, string> OnMessage;

        /// <summary>
        /// Client-local: draws every bridge's simplified collision boxes.
        /// </summary>
        internal static bool ShowCollision { get; set; }

        /// <summary>
        /// Per character: the link it last stood on and that link's local-to-world matrix at the
        /// time, so UpdateRider applies only the change since then. It is shared by all frames, so
        /// a character that moves from one bridge to another simply starts being tracked again.
        /// </summary>
        private static readonly Dictionary<Character, KeyValuePair<Transform, Matrix4x4>> riders =
            new Dictionary<Character, KeyValuePair<Transform, Matrix4x4>>();
        /// <summary>
        /// Created on first use by Tint and shared by all frames; the arrow reuses anchorMaterial.
        /// </summary>
        private static Material blueprintMaterial, hingeMaterial, anchorMaterial, guideMaterial, collisionMaterial;

        /// <summary>
        /// Routes refusals from MotionAuthority to OnMessage, with the loaded frame whose ZDO id
        /// matches, or null when no such frame is loaded here.
        /// </summary>
        static BridgeFrame()
        {
            MotionAuthority.Refused += (id, text) =>
                OnMessage?.Invoke(Loaded.FirstOrDefault(f => f && f.Valid && f.RootId == id), text);
        }

        private ZNetView nview;
        private Transform deck;
        /// <summary>
        /// One child transform per link under deck. Rebuild keeps collisionRoots and blueprints
        /// index-parallel to this list.
        /// </summary>
        private readonly List<Transform> segments = new List<Transform>();
        private readonly List<GameObject> blueprints = new List<GameObject>();
        private readonly List<Transform> collisionRoots = new List<Transform>();
        /// <summary>
        /// The blueprint board colliders, so OwnsCollider can recognise them.
        /// </summary>
        private readonly HashSet<Collider> boards = new HashSet<Collider>();
        private readonly List<Collider> collisionBoxes = new List<Collider>();
        private readonly List<BridgeAttachment> members = new List<BridgeAttachment>();
        /// <summary>
        /// Indices of links this client chose to hide. They are not saved and may include indices
        /// past the current link count, which HiddenLinkCount ignores.
        /// </summary>
        private readonly HashSet<int> hiddenLinks = new HashSet<int>();
        private GameObject anchorMarker, arrow, guide;
        /// <summary>
        /// Reused buffer for BridgeGeometry.FillPoses, grown only when there are more links than
        /// slots.
        /// </summary>
        private SegmentPose[] poses = new SegmentPose[0];
        /// <summary>
        /// What was last parsed, built or applied. Update compares freshly made strings against
        /// these and redoes work only on a change; setting one to null forces a redo.
        /// </summary>
        private string configText, structureSignature, collisionSignature, viewSignature, deckSignature, posedConfig;
        private BridgeConfig config;
        /// <summary>
        /// NaN never equals a progress value, so assigning it forces the next Update to pose.
        /// </summary>
        private float appliedProgress = float.NaN;
        /// <summary>
        /// Time.time before which a far, moving bridge isn't posed again.
        /// </summary>
        private float nextSlowPose;
        /// <summary>
        /// BuildMode as of the last Update, used to spot the switch from building to finished.
        /// </summary>
        private bool wasBuilding;

        private ZDO Zdo => nview.GetZDO();
        /// <summary>
        /// False before the view has a ZDO or after it is gone; the accessors then return neutral
        /// values instead of touching Zdo.
        /// </summary>
        internal bool Valid => nview && nview.IsValid() && nview.GetZDO() != null;
        internal string Key => Valid ? Zdo.GetString(KKey) : "";
        internal ZDOID RootId => Valid ? Zdo.m_uid : ZDOID.None;

        /// <summary>
        /// Parses the saved text only when it differs from the last text parsed, so repeated reads
        /// in a frame cost one string comparison.
        /// </summary>
        internal BridgeConfig Config
        {
            get
            {
                string text = Valid ? Zdo.GetString(KConfig) : "";
                if (text != configText)
                {
                    configText = text;
                    config = BridgeConfig.Parse(text);
                }
                return config;
            }
        }

        internal string BridgeName
        {
            get
            {
                string name = Valid ? Zdo.GetString(KName) : "";
                // An empty saved name shows as Bridge.
                return name.Length > 0 ? name : "Bridge";
            }
        }

        internal long Creator => Valid ? Zdo.GetLong(ZDOVars.s_creator) : 0L;
        internal bool Locked => Valid && Zdo.GetBool(KLocked);
        /// <summary>
        /// Clamped, so a saved value outside 0..2 reads as the nearest setting.
        /// </summary>
        internal int Access => Valid ? Mathf.Clamp(Zdo.GetInt(KAccess), 0, AccessNames.Length - 1) : 0;
        /// <summary>
        /// A missing build flag reads as true, the state a new frame starts in.
        /// </summary>
        internal bool BuildMode => Valid && Zdo.GetBool(KBuild, true);
        internal bool Dismantling => Valid && Zdo.GetBool(KRemoving);
        internal IReadOnlyList<BridgeAttachment> Members => members;
        internal Transform Deck => deck;
        internal int SegmentCount => segments.Count;
        /// <summary>
        /// Clamps the index, so -1 or a stale index past the end gives the first or last link; this
        /// expects at least one link.
        /// </summary>
        internal Transform Segment(int index) => segments[Mathf.Clamp(index, 0, segments.Count - 1)];
        /// <summary>
        /// Snap points made by the last Rebuild, capped at PlatformGrid.MaxSnapPoints across all
        /// links together.
        /// </summary>
        internal int SnapCount { get; private set; }

        internal bool CanEdit(long player) => Valid && SavedMotionWorld.Editable(Zdo, KLocked, player);
        internal bool LocalCanEdit => CanEdit(Core.LocalPlayerId);
        internal bool LocalIsCreator => Creator != 0L && Creator == Core.LocalPlayerId;

        /// <summary>
        /// An empty reason means allowed; an invalid frame gets its own message.
        /// </summary>
        internal bool LocalCanOperate(out string reason)
        {
            reason = Valid ? OperateDenial(Zdo, Core.LocalPlayerId) ?? "" : "This bridge is unavailable.";
            return reason.Length == 0;
        }

        /// <summary>
        /// Null when the player may open and close the bridge. The builder always may; otherwise
        /// the access setting decides.
        /// </summary>
        private static string OperateDenial(ZDO frame, long player)
        {
            // Dismantling refuses everyone, the builder included.
            if (frame.GetBool(KRemoving)) return "This bridge is being dismantled.";
            // Player 0 never counts as the builder, so an unset id can't match a frame that has no
            // creator.
            if (player != 0L && frame.GetLong(ZDOVars.s_creator) == player) return null;
            switch (frame.GetInt(KAccess))
            {
                // Ward access allows the player when the ward check at the frame's position
                // passes.
                case 1:
                    return SavedMotionWorld.WardAllows(frame.GetPosition(), player) ? null
                        : "You need access to a ward covering this bridge to use it.";
                case 2: return "Only the bridge's builder can use it.";
                // 0 and any other unlisted value allow everyone; the saved value is not clamped
                // here.
                default: return null;
            }
        }

        // --- Lookup ---------------------------------------------------------------------

        internal static BridgeFrame Find(string key) => string.IsNullOrEmpty(key) ? null
            : Loaded.FirstOrDefault(f => f && f.Valid && f.Key == key);

        /// <summary>
        /// The bridge an object belongs to: the frame or its blueprint, or a piece attached to it.
        /// </summary>
        internal static BridgeFrame FindFrom(GameObject go)
        {
            if (!go) return null;
            // The frame is looked up first, so the frame's own parts and its blueprint resolve
            // directly; otherwise the bridge comes through the attachment.
            BridgeFrame frame = go.GetComponentInParent<BridgeFrame>();
            if (frame) return frame;
            BridgeAttachment attachment = go.GetComponentInParent<BridgeAttachment>();
            return attachment ? attachment.Bridge : null;
        }

        // --- Motion ---------------------------------------------------------------------

        /// <summary>
        /// Progress runs from the saved start value toward the target at the rate of one full trip
        /// per Duration, on network time, so every client computes the same pose.
        /// </summary>
        private static float ProgressOf(ZDO frame, BridgeConfig c)
        {
            // Worked example: from 0 toward 1 with a 10 s Duration, 4 s after the saved start the
            // step is 0.4 and progress is 0.4; after 12 s the step is 1.2 and MoveTowards stops at
            // 1.
            float target = Mathf.Clamp01(frame.GetFloat(KTarget));
            // KStart is saved in milliseconds of network time, while Core.Now is in seconds.
            double elapsed = Core.Now - frame.GetLong(KStart) / 1000.0;
            // A clock that reads earlier than the start gives a step of zero rather than moving
            // backwards.
            float step = (float)Math.Max(0.0, elapsed / BridgeGeometry.Duration(c));
            return Mathf.MoveTowards(Mathf.Clamp01(frame.GetFloat(KFrom)), target, step);
        }

        /// <summary>
        /// The exact float compare works because MoveTowards returns the target itself once the
        /// step reaches it.
        /// </summary>
        private static bool MovingOf(ZDO frame, BridgeConfig c) =>
            ProgressOf(frame, c) != Mathf.Clamp01(frame.GetFloat(KTarget));

        internal float Target => Valid ? Mathf.Clamp01(Zdo.GetFloat(KTarget)) : 0f;
        internal float Progress => Valid ? ProgressOf(Zdo, Config) : 0f;
        internal bool Moving => Valid && MovingOf(Zdo, Config);
        /// <summary>
        /// A trip toward zero does not count as closed until it has ended.
        /// </summary>
        internal bool Closed => !Moving && Target <= 0f;
        /// <summary>
        /// Held still part-way or fully open, so new pieces attach to the link they are built on.
        /// </summary>
        internal bool Posed => !Moving && Progress > 0f;
        /// <summary>
        /// e.g. target 1, progress 0.25 and an 8 s Duration give 6 s.
        /// </summary>
        internal float SecondsLeft => Mathf.Abs(Target - Progress) * BridgeGeometry.Duration(Config);

        internal string StateText
        {
            get
            {
                float progress = Progress;
                string percent = Mathf.RoundToInt(progress * 100f) + "%";
                // The direction is read from the target against the current progress, so a trip
                // reversed part-way shows its new direction.
                if (Moving) return (Target > progress ? "Opening " : "Closing ") + percent;
                if (progress <= 0f) return "Closed";
                // e.g. a bridge at rest at 0.5 reads "Held at 50% open".
                return progress >= 1f ? "Open" : "Held at " + percent + " open";
            }
        }

        /// <summary>
        /// Restarts the trip from wherever the bridge is now, so reversing mid-trip continues from
        /// the current pose instead of jumping. It writes the ZDO, so Apply and Update call it only
        /// on the owner. hold marks a build pose that auto close leaves alone.
        /// </summary>
        private void StartMove(float target, bool hold)
        {
            float progress = Progress;
            Zdo.Set(KFrom, progress);
            Zdo.Set(KTarget, target);
            // Stored as whole milliseconds in a long, matching the division in ProgressOf.
            Zdo.Set(KStart, (long)(Core.Now * 1000.0));
            Zdo.Set(KHold, hold);
        }

        // --- Deck and blueprint --------------------------------------------------------

        internal Vector3 PositionOffset => Valid ? Zdo.GetVec3(KOffset, Vector3.zero) : Vector3.zero;
        internal float YawOffset => Valid ? Zdo.GetFloat(KYawOffset) : 0f;

        /// <summary>
        /// The yaw offset that turns the deck to run away from the local player. With the anchor at the
        /// far end the deck runs toward -z, so it is turned the other way round.
        /// </summary>
        internal float AwayYawOffset()
        {
            // Direction from the player to the deck on the ground plane. When the player stands
            // within 0.1 m of it, the player's facing is used instead.
            if (!Valid || !Player.m_localPlayer) return YawOffset;
            Vector3 away = deck.position - Player.m_localPlayer.transform.position;
            if (new Vector2(away.x, away.z).sqrMagnitude < 0.01f) away = Player.m_localPlayer.transform.forward;
            // Atan2(x, z) gives the yaw of that direction, with 0 along +z; anchor setting 2 adds
            // 180 degrees.
            float yaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg + (Config.Anchor == 2 ? 180f : 0f);
            // Made relative to the frame's saved yaw and wrapped to -180..180, e.g. a yaw of 350
            // with a saved yaw of 10 gives -20.
            return Mathf.DeltaAngle(0f, yaw - Zdo.GetFloat(KYaw0));
        }

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (!Valid) return;
            // Only the owner seeds a frame whose key is still empty, so the defaults are written
            // once and later loads keep the saved state.
            if (nview.IsOwner() && Zdo.GetString(KKey).Length == 0)
            {
                // A new frame: the deck starts on the floor's top at its centre, along its facing.
                Zdo.Set(KKey, Guid.NewGuid().ToString("N"));
                Zdo.Set(KConfig, BridgeConfig.Default.Serialize());
                Zdo.Set(KName, "Bridge");
                Zdo.Set(KBuild, true);
                // The base is saved as a world point on the floor's top; Layout places the deck
                // from it rather than from the frame's transform.
                Zdo.Set(KBase, transform.TransformPoint(new Vector3(Core.VanillaCentre.x, Core.VanillaTop, Core.VanillaCentre.y)));
                Zdo.Set(KYaw0, transform.eulerAngles.y);
            }
            // Registered on every client; Command itself returns unless this client owns the view.
            nview.Register<ZPackage>(Rpc, Command);
            // The deck is a child of the frame, so it goes with it, but Layout sets the deck's
            // world pose directly.
            deck = new GameObject("DB_Deck").transform;
            deck.SetParent(transform, false);
            Loaded.Add(this);
            // Laid out and shown at once, so pieces loading in the same frame attach to real links.
            Update();
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
            // Iterates a copy, so the loop still works if Detach changes the list.
            foreach (BridgeAttachment member in members.ToArray()) if (member) member.Detach(this);
            members.Clear();
        }

        private void Update()
        {
            if (!Valid) return;
            BridgeConfig c = Config;
            // Layout runs first, so the links exist and the deck is placed before the view,
            // collision and pose steps index into segments.
            Layout(c);
            bool building = BuildMode;
            // Finishing build mode shows every link again.
            if (wasBuilding && !building) ShowAllLinks();
            wasBuilding = building;
            // e.g. build mode on with links 3 and 1 hidden gives True|1,3. Sorting makes the
            // string independent of the set's order.
            string view = building + "|" + string.Join(",", hiddenLinks.OrderBy(i => i));
            if (view != viewSignature) ApplyView(view, building);
            float progress = Progress;
            // moving comes from the same progress value, so every check below agrees within this
            // call.
            bool moving = progress != Target;
            string collision = CollisionText(moving);
            if (collision != collisionSignature) BuildCollision(c, moving, collision);
            // A config change since the last pose forces a repose, even when progress is
            // unchanged.
            if (configText != posedConfig) appliedProgress = float.NaN;
            // The pose is applied when the bridge is at rest, within the full-rate distance, or
            // once the 0.25 s wait is over; otherwise a far, moving bridge skips this call.
            if (progress != appliedProgress && (!moving || FullRate() || Time.time >= nextSlowPose))
            {
                nextSlowPose = Time.time + 0.25f;
                Pose(c, progress);
                // The owner saves where the pieces came to rest, for streaming and other clients.
                if (!moving && nview.IsOwner()) foreach (BridgeAttachment member in members) if (member) member.SaveWorldPose();
            }
            // Auto close counts from the moment the bridge arrived fully open; held build poses stay.
            double arrived = Zdo.GetLong(KStart) / 1000.0 + Mathf.Abs(Target - Zdo.GetFloat(KFrom)) * BridgeGeometry.Duration(c);
            // arrived is the start time plus the trip's length in seconds. e.g. a trip from 0 to 1
            // starting at 100 s with a 10 s Duration arrives at 110 s, and with AutoClose 30 the
            // owner starts closing at 140 s. Hold-flagged build poses and an AutoClose of 0 never
            // close this way.
            if (nview.IsOwner() && !moving && Target >= 1f && c.AutoClose > 0f && !Zdo.GetBool(KHold) && Core.Now >= arrived + c.AutoClose)
                StartMove(0f, false);
        }

        // The links for the current structure, and the deck where the saved base and offsets put it.
        private void Layout(BridgeConfig c)
        {
            // Hinge height is part of the key because Rebuild places the hinge lines from it.
            string structure = c.StructureSignature + "|" + c.HingeHeight;
            if (structure != structureSignature) Rebuild(c, structure);
            // The saved base, or the ZDO's position when none was saved.
            Vector3 origin = Zdo.GetVec3(KBase, Zdo.GetPosition());
            float yaw = Zdo.GetFloat(KYaw0);
            // The deck is moved only when the base, the saved yaw or either offset changes.
            string deckPose = origin + "|" + yaw + "|" + PositionOffset + "|" + YawOffset;
            if (deckPose == deckSignature) return;
            deckSignature = deckPose;
            // The offset is turned by the saved yaw alone, so it is measured in the frame's
            // original facing, while the deck's own yaw also adds YawOffset.
            deck.SetPositionAndRotation(origin + Quaternion.Euler(0f, yaw, 0f) * PositionOffset, Quaternion.Euler(0f, yaw + YawOffset, 0f));
            // Moving the deck forces a repose on the next check.
            appliedProgress = float.NaN;
        }

        // Beyond the full-rate distance a moving bridge is posed four times a second.
        private bool FullRate() => !Player.m_localPlayer ||
            Vector3.Distance(Player.m_localPlayer.transform.position, deck.position) <= BridgeLimits.FullRateDistance.Value;

        private void Pose(BridgeConfig c, float progress)
        {
            // Grows the buffer only; slots past the link count are ignored.
            if (poses.Length < segments.Count) poses = new SegmentPose[segments.Count];
            BridgeGeometry.FillPoses(c, progress, poses);
            for (int i = 0; i < segments.Count; i++)
            {
                segments[i].localPosition = poses[i].Position;
                segments[i].localRotation = poses[i].Rotation;
            }
            // Each member follows its link; Segment clamps a stale index.
            foreach (BridgeAttachment member in members) if (member) member.Apply(Segment(member.SegmentIndex));
            appliedProgress = progress;
            // Records which config this pose belongs to, for the repose check in Update.
            posedConfig = configText;
        }

        private static Material Tint(ref Material cached, Color colour)
        {
            // Each cache slot is made once and reused by every later call, whatever colour those
            // later calls pass.
            if (!cached) cached = new Material(Shader.Find("Sprites/Default")) { color = colour };
            return cached;
        }

        private static GameObject Box(string name, Transform parent, Vector3 centre, Vector3 size, Quaternion rotation, Material material, bool solid)
        {
            GameObject box = GameObject.CreatePrimitive(PrimitiveType.Cube);
            box.name = name;
            // Decorative boxes lose their collider at once, so they don't collide;
            // DestroyImmediate makes that take effect before the box is returned.
            if (!solid) Object.DestroyImmediate(box.GetComponent<Collider>());
            box.transform.SetParent(parent, false);
            box.transform.localPosition = centre;
            box.transform.localRotation = rotation;
            box.transform.localScale = size;
            // sharedMaterial points every box at the cached material instead of giving each box
            // its own instance.
            box.GetComponent<MeshRenderer>().sharedMaterial = material;
            return box;
        }

        /// <summary>
        /// Lays out one transform per link and, in build mode, the blueprint: a board per link with
        /// colliders to build on, snap points every grid step, the hinge lines, the anchor marker and
        /// the faint build-space guide.
        /// </summary>
        private void Rebuild(BridgeConfig c, string signature)
        {
            structureSignature = signature;
            int count = c.SegmentCount;
            // Adds link transforms, each with a collision root and an empty blueprint slot, so the
            // three lists stay the same length.
            while (segments.Count < count)
            {
                Transform segment = new GameObject("DB_Segment" + segments.Count).transform;
                segment.SetParent(deck, false);
                segments.Add(segment);
                Transform collision = new GameObject("DB_Collision").transform;
                collision.SetParent(segment, false);
                collisionRoots.Add(collision);
                blueprints.Add(null);
            }
            // Destroying the last link's transform also destroys its collision root and blueprint,
            // which are its children.
            while (segments.Count > count)
            {
                Object.Destroy(segments[segments.Count - 1].gameObject);
                segments.RemoveAt(segments.Count - 1);
                collisionRoots.RemoveAt(collisionRoots.Count - 1);
                blueprints.RemoveAt(blueprints.Count - 1);
            }
            // Board colliders and the snap count are rebuilt from scratch for all links.
            boards.Clear();
            SnapCount = 0;
            float thickness = Core.SlabThickness;
            for (int i = 0; i < count; i++)
            {
                // Every blueprint is remade, since widths, ranges or grid spacing may differ even
                // when the link count is unchanged.
                if (blueprints[i]) Object.DestroyImmediate(blueprints[i]);
                GameObject blueprint = blueprints[i] = new GameObject("DB_Blueprint");
                blueprint.transform.SetParent(segments[i], false);
                BridgeGeometry.SegmentRange(c, i, out float z0, out float z1);
                float width = c.LinkWidth(i);
                // The board's top lies at the link's local y = 0 and spans its z range, e.g. a
                // link from z0 = 2 to z1 = 5 gives a board 3 m long centred at z = 3.5.
                boards.Add(Box("DB_Board", blueprint.transform, new Vector3(0f, -thickness * 0.5f, (z0 + z1) * 0.5f),
                    new Vector3(width, thickness, z1 - z0), Quaternion.identity, Tint(ref blueprintMaterial, new Color(0.35f, 0.65f, 1f, 0.45f)), true).GetComponent<Collider>());
                // Only links for which HingeLine reports a hinge get the orange line, 0.2 m wider
                // than the link.
                if (BridgeGeometry.HingeLine(c, i, out float hinge))
                    Box("DB_Hinge", blueprint.transform, new Vector3(0f, c.HingeHeight, hinge), new Vector3(width + 0.2f, 0.06f, 0.06f),
                        Quaternion.identity, Tint(ref hingeMaterial, new Color(1f, 0.55f, 0.1f, 1f)), false);
                float step = c.GridSpacing;
                // The 0.001 slack keeps the far edges from being lost to float rounding, e.g.
                // width 2 and a step of 0.5 give x = -1, -0.5, 0, 0.5 and 1.
                for (float z = z0; z <= z1 + 0.001f; z += step)
                    for (float x = -width * 0.5f; x <= width * 0.5f + 0.001f; x += step)
                    {
                        // The break leaves only the inner x loop; the outer loops keep running but
                        // add nothing once the cap is reached.
                        if (SnapCount >= PlatformGrid.MaxSnapPoints) break;
                        // Empty children tagged snappoint, parented to the blueprint, so they are
                        // shown and hidden with it.
                        GameObject snap = new GameObject("_snappoint") { tag = "snappoint" };
                        snap.transform.SetParent(blueprint.transform, false);
                        snap.transform.localPosition = new Vector3(x, 0f, z);
                        SnapCount++;
                    }
            }
            // Marker, arrow and guide are replaced on each rebuild because the anchor side and the
            // extents may have changed.
            if (anchorMarker) Object.DestroyImmediate(anchorMarker);
            anchorMarker = Box("DB_Anchor", deck, new Vector3(0f, 0.05f, 0f), new Vector3(0.3f, 0.1f, 0.3f), Quaternion.Euler(0f, 45f, 0f),
                Tint(ref anchorMaterial, new Color(1f, 0.8f, 0.2f, 1f)), false);
            // The arrow lies beside the anchor on the side the deck grows to: End B, or End A with
            // the anchor at the far end.
            if (arrow) Object.DestroyImmediate(arrow);
            // Anchor setting 2 puts the arrow 0.6 m toward -z, any other setting 0.6 m toward +z.
            arrow = Box("DB_Arrow", deck, new Vector3(0f, 0.05f, c.Anchor == 2 ? -0.6f : 0.6f), new Vector3(0.1f, 0.1f, 0.6f), Quaternion.identity,
                anchorMaterial, false);
            if (guide) Object.DestroyImmediate(guide);
            // The guide is as wide as the widest link plus the side margin on each side.
            float widest = Enumerable.Range(0, count).Max(c.LinkWidth);
            // Centred between BelowDepth below and AboveHeight above the deck, e.g. AboveHeight 4
            // and BelowDepth 2 give a 6 m tall box centred at y = 1.
            guide = Box("DB_Guide", deck, new Vector3(0f, (c.AboveHeight - c.BelowDepth) * 0.5f, (c.ZStart + c.ZEnd) * 0.5f),
                new Vector3(widest + 2f * c.SideMargin, c.AboveHeight + c.BelowDepth, c.Length + 2f * c.SideMargin),
                Quaternion.identity, Tint(ref guideMaterial, new Color(0.6f, 0.8f, 1f, 0.08f)), false);
            // Members look up their link again, since the link count or ranges may have changed.
            foreach (BridgeAttachment member in members) if (member) member.ResolveSegment(this);
            // Clearing these makes the following Update reapply the view, rebuild collision and
            // repose against the new links.
            viewSignature = null;
            collisionSignature = null;
            appliedProgress = float.NaN;
        }

        // Shows the blueprint only in build mode, and hides the links this player chose to hide.
        private void ApplyView(string signature, bool building)
        {
            viewSignature = signature;
            // The frame's own visual is shown only while building.
            Transform visual = transform.Find(Core.VisualName);
            if (visual) visual.gameObject.SetActive(building);
            if (anchorMarker) anchorMarker.SetActive(building);
            if (arrow) arrow.SetActive(building);
            if (guide) guide.SetActive(building);
            // Blueprints show only in build mode and only for links that aren't hidden. Members
            // are hidden by link whatever the mode; the set is emptied when build mode ends.
            for (int i = 0; i < blueprints.Count; i++) if (blueprints[i]) blueprints[i].SetActive(building && !LinkHidden(i));
            foreach (BridgeAttachment member in members) if (member) member.SetHidden(LinkHidden(member.SegmentIndex));
        }

        // --- Links hidden on this client ----------------------------------------------

        internal bool LinkHidden(int index) => hiddenLinks.Contains(index);
        /// <summary>
        /// Indices past the current link count, e.g. left over after links were removed, don't
        /// count.
        /// </summary>
        internal int HiddenLinkCount => hiddenLinks.Count(i => i < SegmentCount);

        /// <summary>
        /// The change shows on the next Update, since the view signature includes the set.
        /// </summary>
        internal void SetLinkHidden(int index, bool hide)
        {
            if (hide) hiddenLinks.Add(index);
            else hiddenLinks.Remove(index);
        }

        internal void SoloLink(int index)
        {
            // Hides every other link, e.g. index 2 of 4 leaves only link 2 visible.
            for (int i = 0; i < SegmentCount; i++) SetLinkHidden(i, i != index);
        }

        internal void ShowAllLinks() => hiddenLinks.Clear();

        // --- Members --------------------------------------------------------------------

        internal void AddMember(BridgeAttachment member)
        {
            // Null and repeated adds are ignored. A new member is placed on its link and given its
            // hidden state at once, rather than waiting for Update.
            if (!member || members.Contains(member)) return;
            members.Add(member);
            member.ResolveSegment(this);
            member.Apply(Segment(member.SegmentIndex));
            member.SetHidden(LinkHidden(member.SegmentIndex));
            // Collision is rebuilt on the next Update, so the new piece gets the right collision
            // state.
            collisionSignature = null;
        }

        internal void RemoveMember(BridgeAttachment member)
        {
            members.Remove(member);
            // The next Update rebuilds collision without this piece.
            collisionSignature = null;
        }

        /// <summary>
        /// Pieces whose saved link names this bridge, loaded here or not.
        /// </summary>
        private static int SavedMembers(string key)
        {
            // Counts every saved object in the world, loaded or not, whose saved bridge key
            // matches; no world data counts as zero.
            Dictionary<ZDOID, ZDO> saved = SavedMotionWorld.ObjectsById;
            return saved == null ? 0 : saved.Values.Count(z => z != null && z.IsValid() && z.GetString(BridgeAttachment.KBridge) == key);
        }

        // --- Placement geometry -------------------------------------------------------

        internal bool OwnsCollider(Collider collider)
        {
            // Board colliders belong to this bridge directly; other colliders belong when their
            // attachment names this bridge.
            if (!collider) return false;
            if (boards.Contains(collider)) return true;
            BridgeAttachment member = collider.GetComponentInParent<BridgeAttachment>();
            return member && member.Bridge == this;
        }

        /// <summary>
        /// The link nearest the point in its current pose.
        /// </summary>
        internal int SegmentFor(Vector3 point)
        {
            BridgeConfig c = Config;
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < segments.Count; i++)
            {
                Vector3 local = segments[i].InverseTransformPoint(point);
                BridgeGeometry.SegmentRange(c, i, out float z0, out float z1);
                // Distance outside the link's box along each axis, zero inside its range. e.g. a
                // point 1 m past z1 and 0.5 m beyond the half width gives 1 + 0.25 = 1.25.
                float dz = local.z < z0 ? z0 - local.z : local.z > z1 ? local.z - z1 : 0f;
                float dx = Mathf.Max(0f, Mathf.Abs(local.x) - c.LinkWidth(i) * 0.5f);
                float dy = local.y > c.AboveHeight ? local.y - c.AboveHeight : local.y < -c.BelowDepth ? -c.BelowDepth - local.y : 0f;
                // The squared distance is enough for comparing. Ties keep the lower index, and -1
                // comes back only when there are no links.
                float distance = dx * dx + dy * dy + dz * dz;
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// The link under the point along the closed deck.
        /// </summary>
        internal int LinkAt(Vector3 point) => BridgeGeometry.SegmentAt(Config, deck.InverseTransformPoint(point).z);

        /// <summary>
        /// Whether the bounds stay in the build space: within the link's width plus the side margin,
        /// the deck's length plus the side margin, AboveHeight above and BelowDepth below the deck,
        /// measured on the given link in its pose or, for -1, on the closed deck.
        /// </summary>
        internal bool BoundsInside(Bounds bounds, float tolerance, int segment)
        {
            BridgeConfig c = Config;
            // With -1 the bounds are measured against the deck, and the link is picked from the
            // centre's z, so the width check uses that link's width.
            Transform space = segment >= 0 ? Segment(segment) : deck;
            int link = segment >= 0 ? segment : BridgeGeometry.SegmentAt(c, space.InverseTransformPoint(bounds.center).z);
            float halfWidth = c.LinkWidth(link) * 0.5f + c.SideMargin + tolerance;
            // Tests all eight corners in turn. The bits of i choose min or max on x, y and z, e.g.
            // i = 5 is max x, min y and max z.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = space.InverseTransformPoint(new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z));
                // Length is checked against the whole deck's z range plus the side margin, even
                // when measuring in one link's space.
                if (Mathf.Abs(corner.x) > halfWidth || corner.y > c.AboveHeight + tolerance || corner.y < -c.BelowDepth - tolerance ||
                    corner.z < c.ZStart - c.SideMargin - tolerance || corner.z > c.ZEnd + c.SideMargin + tolerance)
                    return false;
            }
            return true;
        }

        // --- Riders ---------------------------------------------------------------------

        /// <summary>
        /// Carries a character standing on a link by that link's motion since it was last seen there.
        /// </summary>
        internal static void UpdateRider(Character character)
        {
            if (!character) return;
            // The link comes from the collider the character last stood on.
            Transform link = LinkUnder(character.GetLastGroundCollider());
            // Off every bridge, tracking is dropped, so a later return doesn't apply stale motion.
            if (!link)
            {
                riders.Remove(character);
                return;
            }
            Matrix4x4 now = link.localToWorldMatrix;
            if (riders.TryGetValue(character, out KeyValuePair<Transform, Matrix4x4> seen) && seen.Key == link)
            {
                // The current matrix times the inverse of the old one is the link's world motion
                // since last seen. Applied to the position, it carries the rider along, e.g. a
                // link that rose 0.1 m lifts the rider 0.1 m.
                Matrix4x4 moved = now * seen.Value.inverse;
                character.transform.position = moved.MultiplyPoint3x4(character.transform.position);
                // Only the yaw part of that motion turns the character, so a tilting link doesn't
                // tip them.
                float turn = moved.rotation.eulerAngles.y;
                if (Mathf.Abs(Mathf.DeltaAngle(0f, turn)) > 0.001f) character.transform.rotation = Quaternion.Euler(0f, turn, 0f) * character.transform.rotation;
            }
            // Stored on every call, so the next call measures only the next step's motion. A
            // change of link restarts tracking without a jump.
            riders[character] = new KeyValuePair<Transform, Matrix4x4>(link, now);
        }

        private static Transform LinkUnder(Collider ground)
        {
            if (!ground) return null;
            // Colliders under a link transform, such as its board or collision boxes, are found by
            // parentage; otherwise the ground's attachment gives the bridge and the link.
            foreach (BridgeFrame frame in Loaded)
                if (frame)
                    foreach (Transform segment in frame.segments)
                        if (ground.transform.IsChildOf(segment)) return segment;
            BridgeAttachment member = ground.GetComponentInParent<BridgeAttachment>();
            return member && member.Bridge ? member.Bridge.Segment(member.SegmentIndex) : null;
        }

        // --- Simplified collision -------------------------------------------------------

        private string Geometry(int link) => Config.StructureSignature + "#" + link;

        /// <summary>
        /// Read gets the saved text together with the link's geometry key, the structure signature
        /// plus # and the index, the same key Measure builds with.
        /// </summary>
        private SurfaceProfile Measured(int link) => SurfaceProfile.Read(Zdo.GetString(KSurface + link), Geometry(link));

        private string CollisionText(bool moving)
        {
            // A change in collision settings, the shown flag, motion, the ghost setting or any
            // link's saved profile changes this text, and Update then calls BuildCollision.
            string text = Config.CollisionSignature + "|" + ShowCollision + "|" + moving + "|" + BridgeLimits.GhostWhileMoving;
            for (int i = 0; i < segments.Count; i++) text += "|" + Zdo.GetString(KSurface + i);
            return text;
        }

        /// <summary>
        /// The boxes that stand in for a link's pieces during a trip, in the link's own space: Auto
        /// takes the link's measured profile, Manual builds a floor and the chosen side walls. Null
        /// when Auto has no usable measurement, so that link keeps its full collision.
        /// </summary>
        private List<SurfaceBox> BoxesFor(BridgeConfig c, int link)
        {
            // Auto copies the saved profile's boxes; a missing profile gives null.
            if (c.CollisionAuto) return Measured(link)?.Boxes.ToList();
            BridgeGeometry.SegmentRange(c, link, out float z0, out float z1);
            float width = c.LinkWidth(link), middle = (z0 + z1) * 0.5f;
            // The floor box runs from FloorDepth below to FloorTop above the link's top, widened
            // by the overhang on each side. e.g. FloorTop 0.2 and FloorDepth 0.3 give a 0.5 m tall
            // box centred at y = -0.05. Walls run from FloorTop up to WallHeight, with their outer
            // faces WallInset inside the link's edge.
            List<SurfaceBox> boxes = new List<SurfaceBox>
            {
                new SurfaceBox { Center = new Vector3(0f, (c.FloorTop - c.FloorDepth) * 0.5f, middle),
                    Size = new Vector3(width + 2f * c.FloorOverhang, c.FloorTop + c.FloorDepth, z1 - z0), Kind = 0 }
            };
            // Left and right as seen from End A looking along the deck.
            foreach (float side in new[] { c.WallLeft ? -1f : 0f, c.WallRight ? 1f : 0f })
                if (side != 0f)
                    boxes.Add(new SurfaceBox
                    {
                        Center = new Vector3(side * (width * 0.5f - c.WallInset - c.WallThickness * 0.5f), (c.FloorTop + c.WallHeight) * 0.5f, middle),
                        Size = new Vector3(c.WallThickness, c.WallHeight - c.FloorTop, z1 - z0), Kind = 1
                    });
            return boxes;
        }

        // Makes each link's boxes: solid only during a trip with simplified collision, drawn when shown.
        private void BuildCollision(BridgeConfig c, bool moving, string signature)
        {
            // All boxes are destroyed and remade on each change; DestroyImmediate keeps the old
            // ones from lingering for the rest of the frame.
            collisionSignature = signature;
            foreach (Collider box in collisionBoxes) if (box) Object.DestroyImmediate(box.gameObject);
            collisionBoxes.Clear();
            // Boxes are solid only while moving with GhostWhileMoving on; at other times they
            // exist only to be drawn.
            bool ghost = moving && BridgeLimits.GhostWhileMoving;
            for (int i = 0; i < segments.Count; i++)
            {
                List<SurfaceBox> boxes = BoxesFor(c, i);
                // A link without boxes leaves its pieces' collision as it is.
                if (boxes == null) continue;
                foreach (SurfaceBox surface in boxes)
                {
                    GameObject box = Box("DB_CollisionBox", collisionRoots[i], surface.Center, surface.Size, Quaternion.Euler(0f, surface.Yaw, 0f),
                        Tint(ref collisionMaterial, new Color(1f, 0.3f, 0.9f, 0.35f)), true);
                    box.GetComponent<Collider>().enabled = ghost;
                    box.GetComponent<Renderer>().enabled = ShowCollision;
                    collisionBoxes.Add(box.GetComponent<Collider>());
                }
            }
            // Pieces keep their collision unless ghosting is on and the link's boxes stand in for
            // them.
            foreach (BridgeAttachment member in members) if (member) member.SetCollision(!ghost || !Replaced(c, member));
        }

        /// <summary>
        /// Whether the link's boxes stand in for this piece: always with Manual boxes; with Auto only
        /// when the measurement covers each of its solids.
        /// </summary>
        private bool Replaced(BridgeConfig c, BridgeAttachment member)
        {
            int link = member.SegmentIndex;
            if (!c.CollisionAuto) return true;
            SurfaceProfile profile = Measured(link);
            if (profile == null) return false;
            // Each solid is turned into a box in the link's space and must be covered by the
            // profile. A solid that can't be read as a box fails the whole piece.
            Matrix4x4 toLink = Segment(link).worldToLocalMatrix;
            foreach (Collider solid in member.SolidColliders())
                if (!SurfaceProfile.TryBox(solid, toLink * solid.transform.localToWorldMatrix, out SurfaceBox box) || !profile.Covers(box))
                    return false;
            return true;
        }

        /// <summary>
        /// Saves each link's surface profile from the box colliders of its pieces. A link with a
        /// solid that isn't a plain box gets no profile, so it keeps full collision in Auto.
        /// </summary>
        private void Measure()
        {
            for (int i = 0; i < segments.Count; i++)
            {
                List<SurfaceBox> inputs = new List<SurfaceBox>();
                bool supported = true;
                Matrix4x4 toLink = segments[i].worldToLocalMatrix;
                // Only the members on link i count, with their solids taken in that link's current
                // pose. Measure runs on the owner through the build and measure commands, which
                // are refused while moving.
                foreach (BridgeAttachment member in members)
                {
                    if (!member || member.SegmentIndex != i) continue;
                    foreach (Collider solid in member.SolidColliders())
                    {
                        if (SurfaceProfile.TryBox(solid, toLink * solid.transform.localToWorldMatrix, out SurfaceBox box)) inputs.Add(box);
                        else supported = false;
                    }
                }
                // A link with no members still passes an empty list to Build; a link with an
                // unreadable solid saves an empty string.
                SurfaceProfile profile = supported ? SurfaceProfile.Build(Geometry(i), inputs) : null;
                // Saved per link on the ZDO, so every client builds the same boxes from it.
                Zdo.Set(KSurface + i, profile == null ? "" : profile.Serialize());
            }
        }

        // --- Commands -------------------------------------------------------------------

        internal void Send(string command) => Send(command, null);

        /// <summary>
        /// Asks the world owner to apply a command: kind, this player's id, then the fields.
        /// </summary>
        internal void Send(string command, Action<ZPackage> write)
        {
            if (!Valid) return;
            ZPackage package = new ZPackage();
            package.Write(command);
            package.Write(Core.LocalPlayerId);
            // The fields follow the two header values, and Command skips past those to read them.
            write?.Invoke(package);
            MotionAuthority.Send(nview, Rpc, package);
        }

        /// <summary>
        /// The world owner's check of a bridge command against the saved frame; null allows it, a
        /// message refuses it. The owner checks again before applying.
        /// </summary>
        internal static string Authorize(ZDO frame, long player, string command, ZPackage body)
        {
            if (frame.GetBool(KRemoving)) return "This bridge is being dismantled.";
            bool editor = SavedMotionWorld.Editable(frame, KLocked, player);
            bool builder = frame.GetLong(ZDOVars.s_creator) == player;
            bool building = frame.GetBool(KBuild, true);
            // Parsed fresh from the saved text, since this static check works on the ZDO it is
            // given rather than on a frame's cache.
            BridgeConfig current = BridgeConfig.Parse(frame.GetString(KConfig));
            bool moving = MovingOf(frame, current);
            bool closed = !moving && frame.GetFloat(KTarget) <= 0f;
            string key = frame.GetString(KKey);
            // Each case reads its fields in the same order Apply does, so both see the same
            // values.
            switch (command)
            {
                case "toggle":
                case "open":
                case "close":
                    return OperateDenial(frame, player);
                case "moveto":
                    float stop = body.ReadSingle();
                    // A build pose needs edit rights, build mode and a finite value; Apply clamps
                    // it to 0..1.
                    return !editor ? LockedText : !building ? "Build poses need build mode." : !MotionAuthority.Finite(stop) ? "Invalid build pose." : null;
                case "build":
                    bool on = body.ReadBool();
                    // Finishing build mode needs at least one saved piece for this bridge; turning
                    // it on has no such check.
                    return !editor ? LockedText : !on && SavedMembers(key) == 0 ? "Build at least one piece on the blueprint before finishing." : null;
                case "name":
                    // The length is checked after trimming, matching what Apply saves.
                    return !editor ? LockedText : body.ReadString().Trim().Length > 32 ? "Bridge names are up to 32 characters." : null;
                case "access":
                    int access = body.ReadInt();
                    // Only the builder may change access, and only to 0..2.
                    return !builder ? "Only the bridge's builder can change who uses it." : access < 0 || access >= AccessNames.Length ? "Unknown access setting." : null;
                case "lock":
                    // The value is read only to move past it; anyone but the builder is refused
                    // either way.
                    body.ReadBool();
                    return builder ? null : "Only the bridge's builder can lock it.";
                case "config":
                    string expected = body.ReadString();
                    // Both configs are clamped before comparing, so limits and signatures are
                    // judged on what would actually be saved.
                    BridgeConfig next = BridgeConfig.Parse(body.ReadString()).Clamped(true), previous = current.Clamped(true);
                    if (!editor) return LockedText;
                    // The sender passes the config text it edited from; a different saved text
                    // means the settings changed in the meantime, and the edit is refused rather
                    // than overwriting them.
                    if (expected != frame.GetString(KConfig)) return "The bridge's settings changed. Reopen this page before editing.";
                    if (!next.WithinChangedLimits(previous)) return "That change goes past the server's bridge limits.";
                    // Structural changes need build mode and a closed bridge, pose changes need a
                    // closed bridge, and any other change waits for the bridge to stop.
                    if (next.StructureSignature != previous.StructureSignature && !(building && closed))
                        return "Type, size and links change only in build mode while the bridge is closed.";
                    if (next.PoseSignature != previous.PoseSignature && !closed) return "Close the bridge to change how far it opens.";
                    return moving ? WaitText : null;
                case "offset":
                    Vector3 offset = body.ReadVector3();
                    float yaw = body.ReadSingle();
                    // The offset is rotated by minus the sent yaw before the 8 m check on each
                    // axis; the extra 0.001 allows float error at the limit.
                    Vector3 facing = Quaternion.Euler(0f, -yaw, 0f) * offset;
                    if (!editor) return LockedText;
                    if (!building) return "Turn on build mode to move or rotate the bridge.";
                    if (!MotionAuthority.Finite(facing) || !MotionAuthority.Finite(yaw) || Mathf.Abs(yaw) > 180f ||
                        Mathf.Abs(facing.x) > 8.001f || Mathf.Abs(facing.y) > 8.001f || Mathf.Abs(facing.z) > 8.001f)
                        return "The anchor moves at most 8 m each way.";
                    return moving ? WaitText : null;
                case "measure":
                    return !editor ? LockedText : moving ? WaitText : null;
                case "removeempty":
                    return !editor ? LockedText : !building ? "Turn on the bridge's build mode to remove its frame."
                        : moving ? WaitText : SavedMembers(key) > 0 ? "Remove all bridge pieces before removing its frame." : null;
                default:
                    return "Unknown bridge command.";
            }
        }

        private void Command(long sender, ZPackage envelope)
        {
            // Only the owner applies commands; MotionAuthority.Read unwraps the envelope into the
            // player id and body used below.
            if (!Valid || !nview.IsOwner() || !MotionAuthority.Read(sender, envelope, out _, out long player, out ZPackage body)) return;
            try
            {
                string kind = body.ReadString();
                // The player id the sender wrote is skipped; the one from Read is used instead.
                body.ReadLong();
                // The position of the first field, so the package can be rewound after Authorize
                // reads the fields.
                int fields = body.GetPos();
                // Things may have changed since the server checked; a command that no longer holds is dropped.
                if (Authorize(Zdo, player, kind, body) != null) return;
                body.SetPos(fields);
                Apply(kind, body);
            }
            catch (Exception error)
            {
                // A malformed package that throws while being read is logged instead of escaping
                // the RPC handler.
                Jotunn.Logger.LogWarning("Bridge command rejected: " + error.GetBaseException().Message);
            }
        }

        private void Apply(string kind, ZPackage body)
        {
            switch (kind)
            {
                // Toggle closes when the target is past halfway and opens otherwise, so a trip
                // reversed mid-way follows its target rather than its position.
                case "toggle": StartMove(Target > 0.5f ? 0f : 1f, false); break;
                case "open": StartMove(1f, false); break;
                case "close": StartMove(0f, false); break;
                case "moveto": StartMove(Mathf.Clamp01(body.ReadSingle()), true); break;
                case "build":
                    bool on = body.ReadBool();
                    Zdo.Set(KBuild, on);
                    // Finishing build mode measures every link's surface profile.
                    if (!on) Measure();
                    break;
                case "name": Zdo.Set(KName, body.ReadString().Trim()); break;
                case "access": Zdo.Set(KAccess, body.ReadInt()); break;
                case "lock": Zdo.Set(KLocked, body.ReadBool()); break;
                case "config":
                    body.ReadString();
                    // The expected text is skipped; the clamped config is what gets saved, so
                    // stored values stay within limits.
                    Zdo.Set(KConfig, BridgeConfig.Parse(body.ReadString()).Clamped(true).Serialize());
                    break;
                case "offset":
                    Zdo.Set(KOffset, body.ReadVector3());
                    Zdo.Set(KYawOffset, body.ReadSingle());
                    break;
                case "measure": Measure(); break;
                // The frame is removed through its WearNTear.
                case "removeempty": GetComponent<WearNTear>().Remove(); break;
            }
        }

        // --- Dismantling ----------------------------------------------------------------

        internal void BeginDismantling()
        {
            // Only the owner writes the flag; while it is set, OperateDenial and Authorize refuse
            // every command.
            if (Valid && nview.IsOwner()) Zdo.Set(KRemoving, true);
        }

        internal void CancelDismantling()
        {
            if (Valid && nview.IsOwner()) Zdo.Set(KRemoving, false);
        }

        // --- Hover ----------------------------------------------------------------------

        public string GetHoverText() => !Valid ? "" : "Bridge Frame: " + BridgeName + "\n" +
            (BuildMode ? "<color=orange>Build mode</color> | " : "") + members.Count + " pieces | " + StateText +
            "\n" + BridgesPlugin.EditorPromptText("Bridge Editor");

        public string GetHoverName() => "Bridge Frame";
    }
}
