/*
 * Ties a networked building piece to a bridge frame. Attach records the bridge key, the optional
 * segment and the piece's pose relative to that segment or to the deck in the piece's ZDO. Load
 * reads those values back on every client, and TryLink finds the frame by key and registers the
 * piece with it. If the frame is not loaded yet, Update retries the lookup every half second. A
 * linked piece is moved by Apply from the stored local pose, while SaveWorldPose lets the owner
 * write the resulting world pose back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using DynamicMotionShared;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DynamicBridges
{
    public sealed class BridgeAttachment : MonoBehaviour, Hoverable
    {
        /// <summary>
        /// ZDO keys for the persisted link; Attach writes them and Load reads them, so both must
        /// use the same names.
        /// </summary>
        internal const string KBridge = "dpb_bridge";
        internal const string KLocalPos = "dpb_lpos";
        internal const string KLocalRot = "dpb_lrot";
        internal const string KSegment = "dpb_seg";

        private ZNetView nview;
        internal string BridgeKey { get; private set; } = "";
        internal BridgeFrame Bridge { get; private set; }
        internal int SegmentIndex { get; private set; }
        internal Vector3 LocalPosition => localPosition;
        /// <summary>
        /// An explicit segment of -1 means none was pinned, and ResolveSegment then derives the
        /// segment from the local z position.
        /// </summary>
        internal bool PinnedLink => explicitSegment >= 0;
        private Vector3 localPosition;
        private Quaternion localRotation = Quaternion.identity;
        private int explicitSegment = -1;
        private float nextLookup;
        private DynamicMotionShared.ColliderVisibility visibility;

        /// <summary>
        /// Checks the ZDO's bridge key directly, so it works even when no BridgeAttachment
        /// component is present.
        /// </summary>
        internal static bool IsLinked(ZNetView view) =>
            view && view.IsValid() && view.GetZDO() != null && !string.IsNullOrEmpty(view.GetZDO().GetString(KBridge, ""));

        internal static BridgeAttachment Attach(GameObject piece, BridgeFrame bridge, int segment = -1)
        {
            ZNetView view = piece.GetComponent<ZNetView>();
            // Returns null before writing anything to the ZDO when the view or the bridge is
            // unusable or the bridge is being dismantled.
            if (!view || !view.IsValid() || !bridge || !bridge.Valid || bridge.Dismantling) return null;
            ZDO zdo = view.GetZDO();
            zdo.Set("motion_root_v1", bridge.RootId);
            Transform parent = segment >= 0 ? bridge.Segment(segment) : bridge.Deck;
            zdo.Set(KBridge, bridge.Key);
            zdo.Set(KSegment, segment);
            // The pose is stored relative to the chosen parent, so Apply must later receive a
            // transform of the same kind: a segment when one was pinned, otherwise the deck.
            zdo.Set(KLocalPos, parent.InverseTransformPoint(piece.transform.position));
            zdo.Set(KLocalRot, Quaternion.Inverse(parent.rotation) * piece.transform.rotation);
            BridgeAttachment attachment = piece.GetComponent<BridgeAttachment>() ?? piece.AddComponent<BridgeAttachment>();
            // Load re-reads the values just written, because an existing component ran Awake
            // before they changed.
            attachment.Load();
            return attachment;
        }

        private void Awake() { nview = GetComponent<ZNetView>(); Load(); }
        private void Load()
        {
            // Load can run from Attach as well as from Awake, so the view may still need fetching
            // here.
            if (!nview) nview = GetComponent<ZNetView>();
            if (!nview || !nview.IsValid()) return;
            ZDO zdo = nview.GetZDO();
            BridgeKey = zdo.GetString(KBridge, "");
            explicitSegment = zdo.GetInt(KSegment, -1);
            localPosition = zdo.GetVec3(KLocalPos, Vector3.zero);
            localRotation = zdo.GetQuaternion(KLocalRot, Quaternion.identity);
            // Resetting the timer makes Update retry the lookup on its very next frame.
            nextLookup = 0f;
            Core.MarkMoving(gameObject);
            TryLink();
        }

        private void TryLink()
        {
            if (Bridge || BridgeKey.Length == 0) return;
            BridgeFrame found = BridgeFrame.Find(BridgeKey);
            if (!found) return;
            Bridge = found;
            found.AddMember(this);
            // The bridge now carries this member; this script's own lookup loop is no longer needed.
            enabled = false;
        }

        private void Update()
        {
            if (Bridge)
            {
                enabled = false;
                return;
            }
            // Throttles the lookup: a miss at Time.time 10.2 allows the next attempt at 10.7.
            if (Time.time < nextLookup) return;
            nextLookup = Time.time + 0.5f;
            TryLink();
        }

        internal void ResolveSegment(BridgeFrame bridge)
        {
            // The count is at least 1, so a zero SegmentCount still yields index 0. A pinned
            // segment 7 on a four-segment bridge clamps to 3.
            int count = Mathf.Max(1, bridge.Config.SegmentCount);
            SegmentIndex = explicitSegment >= 0 ? Mathf.Clamp(explicitSegment, 0, count - 1) :
                BridgeGeometry.SegmentAt(bridge.Config, localPosition.z);
        }

        internal void SaveWorldPose()
        {
            // Only the ZDO owner writes, and it also re-stamps the motion root id before the
            // position.
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            if (Bridge) nview.GetZDO().Set("motion_root_v1", Bridge.RootId);
            nview.GetZDO().SetPosition(transform.position);
            nview.GetZDO().SetRotation(transform.rotation);
        }

        internal void Apply(Transform segment)
        {
            Visibility.Maintain(); // a manifestation may be rebuilt beneath a persistent attachment
            // The segment passed in must be the transform the local pose was captured against.
            transform.SetPositionAndRotation(segment.TransformPoint(localPosition), segment.rotation * localRotation);
        }
        private DynamicMotionShared.ColliderVisibility Visibility => visibility ?? (visibility = new DynamicMotionShared.ColliderVisibility(gameObject));
        internal IEnumerable<Collider> SolidColliders() => Visibility.Solids();
        /// <summary>
        /// The flag is inverted for Travel: enabling collision passes false.
        /// </summary>
        internal void SetCollision(bool on) => Visibility.Travel(!on, null);
        internal void SetHidden(bool hide) => Visibility.Hide(hide);

        internal void Detach(BridgeFrame bridge)
        {
            // Calls from any other bridge are ignored. BridgeKey is kept, and re-enabling the
            // component lets Update relink the piece once the frame can be found again.
            if (Bridge != bridge) return;
            SetHidden(false);
            SetCollision(true);
            Bridge = null; enabled = true;
        }

        private void OnDestroy() { if (Bridge) Bridge.RemoveMember(this); }
        /// <summary>
        /// Returns empty text while the piece is unlinked.
        /// </summary>
        public string GetHoverText() => !Bridge ? "" : Bridge.BridgeName +
            "\n" + (Bridge.BuildMode ? "<color=orange>Build mode</color> | " : "") +
            Bridge.StateText + (Bridge.Locked ? " | locked" : "") +
            "\n" + BridgesPlugin.EditorPromptText("Bridge Editor");
        public string GetHoverName() => Bridge ? Bridge.BridgeName : "Bridge";
        public float GetHoverOffset() => 0f;
    }

}
