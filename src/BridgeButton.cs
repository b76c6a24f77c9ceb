/*
 * Provides a placeable button that operates a linked bridge and can be relinked or switched
 * between three modes. A player's Link or SetMode call packs the command kind, the local player
 * id, the button's current link and a new key or mode, and sends it through MotionAuthority to the
 * "DPB_ButtonCmd" RPC. The ZNetView owner handles it in Command, checks edit rights and range
 * again against live bridges, and writes the link or mode into the button's ZDO. Authorize runs
 * the same kind of checks against saved ZDOs alone. The static Loaded list holds every valid live
 * button, so buttons per bridge can be counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DynamicMotionShared;
using Jotunn;
using UnityEngine;

namespace DynamicBridges
{
    public sealed class BridgeButton : MonoBehaviour, Hoverable, Interactable
    {
        internal const string PrefabName = "DB_BridgeButton";
        internal const string KBridge = "dpb_btn_bridge", KMode = "dpb_btn_mode";
        internal static readonly string[] ModeNames = { "Open and close", "Open only", "Close only" };
        /// <summary>
        /// Buttons join this list in Awake only when their view is valid, and leave it in
        /// OnDestroy.
        /// </summary>
        internal static readonly List<BridgeButton> Loaded = new List<BridgeButton>();
        ZNetView nview;
        /// <summary>
        /// This is the Time.time at which the sign text next refreshes; setting it to zero forces a
        /// refresh on the next frame.
        /// </summary>
        float nextText;
        /// <summary>
        /// Returns null to accept the command or an error message to reject it. The body must start
        /// with the link the sender last saw, so a stale settings window cannot overwrite a newer
        /// link.
        /// </summary>
        internal static string Authorize(ZDO button, long player, string command, ZPackage body)
        {
            var current = button.GetString(KBridge, "");
            if (body.ReadString() != current) return "This button's link changed. Reopen its settings.";
            if (!SavedMotionWorld.TryPreviousLink("DB_BridgeFrame", "dpb_key", current, "dpb_locked", "dpb_removing",
                                                  player, out var auth))
                return "The linked bridge is unavailable or locked.";
            if (command == "mode")
            {
                // A mode outside 0..2 is rejected here, whereas Command clamps it.
                var requested = body.ReadInt();
                if (requested < 0 || requested > 2) return "Invalid button mode.";
                if (!MotionAuthority.StampButtonRecovery(body, auth, false))
                    return "Unexpected button command data.";
                return null;
            }
            if (command != "link") return "Unknown button command.";
            var key = body.ReadString();
            var bridge = SavedMotionWorld.FindRoot("DB_BridgeFrame", "dpb_key", key);
            if (!SavedMotionWorld.Editable(bridge, "dpb_locked", player) || bridge.GetBool("dpb_removing"))
                return "The target bridge is unavailable or locked.";
            // The bridge pivot is its saved base plus the saved offset rotated by the starting
            // yaw. The button is then rotated into the frame at yaw plus yawoff.
            var yaw = bridge.GetFloat("dpb_yaw0");
            var pos = bridge.GetVec3("dpb_base", bridge.GetPosition()) +
                      Quaternion.Euler(0f, yaw, 0f) * bridge.GetVec3("dpb_off", Vector3.zero);
            var local = Quaternion.Inverse(Quaternion.Euler(0f, yaw + bridge.GetFloat("dpb_yawoff"), 0f)) *
                        (button.GetPosition() - pos);
            var cfg = BridgeConfig.Parse(bridge.GetString("dpb_cfg"));
            // The gap to the deck rectangle is measured in the bridge frame. For example, with
            // width 4, ZStart 0 and ZEnd 10, a button at local (3, 0, 12) gives dx 1 and dz 2, so
            // its distance is about 2.24.
            var dx = Mathf.Max(0f, Mathf.Abs(local.x) - cfg.Width * 0.5f);
            var dz = local.z < cfg.ZStart ? cfg.ZStart - local.z :
                     local.z > cfg.ZEnd ? local.z - cfg.ZEnd : 0f;
            if (!MotionAuthority.Finite(local) || Mathf.Sqrt(dx * dx + dz * dz) > BridgeLimits.ButtonRange.Value)
                return "The button is outside this bridge's linking range.";
            // This counts saved buttons already linked to the target key, leaving out the button
            // being changed.
            var count = SavedMotionWorld.ObjectsById.Values.Count(z => z != null && z.IsValid() &&
                z.m_uid != button.m_uid && z.GetPrefab() == PrefabName.GetStableHashCode() &&
                z.GetString(KBridge) == key);
            // The button limit applies only when the link moves to a different bridge, so
            // relinking the same bridge is always allowed here.
            if (key != current && count >= BridgeLimits.Int(BridgeLimits.MaxButtons))
                return "That bridge has the maximum number of saved buttons.";
            if (!MotionAuthority.StampButtonRecovery(body, auth, false))
                return "Unexpected button command data.";
            return null;
        }
        void RegisterCommands()
        {
            if (!Valid) return;
            nview.Register<ZPackage>("DPB_ButtonCmd", Command);
        }

        /// <summary>
        /// Only the owner applies changes, so two clients cannot write the ZDO in conflicting ways.
        /// Any failure to read the body is caught and logged instead of breaking the RPC handler.
        /// </summary>
        void Command(long sender, ZPackage envelope)
        {
            if (!Valid || !nview.IsOwner() || !MotionAuthority.Read(sender, envelope, out _,
                                                                    out var player, out var body)) return;
            try
            {
                var kind = body.ReadString();
                // The sender's packed player id is skipped, and the player returned by
                // MotionAuthority.Read is used instead.
                body.ReadLong();
                // A command made against an older link is dropped.
                if (body.ReadString() != BridgeKey) return;
                var mode = kind == "mode" ? body.ReadInt() : 0;
                var key = kind == "link" ? body.ReadString() : "";
                if (kind != "link" && kind != "mode") return;
                var local = body.ReadBool();
                var current = Bridge;
                // When the linked bridge is loaded, it must be editable by the player and not
                // being dismantled. When the bridge is not loaded, a linked button accepts the
                // change only if the trailing flag is set, while an unlinked button always accepts
                // it.
                if (current ? current.Dismantling || !current.CanEdit(player) :
                              BridgeKey.Length > 0 && !local) return;
                if (kind == "mode") nview.GetZDO().Set(KMode, Mathf.Clamp(mode, 0, 2));
                else
                {
                    var target = BridgeFrame.Find(key);
                    if (!target || target.Dismantling || !target.CanEdit(player) ||
                        Distance(target) > BridgeLimits.ButtonRange.Value) return;
                    nview.GetZDO().Set(KBridge, key);
                }
                // The sign text refreshes at once to show the new link or mode.
                nextText = 0f;
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogWarning("Bridge button change rejected: " + error.GetBaseException().Message);
            }
        }
        internal bool Valid => nview && nview.IsValid() && nview.GetZDO() != null;
        internal string BridgeKey => Valid ? nview.GetZDO().GetString(KBridge, "") : "";
        /// <summary>
        /// Stored modes are clamped, so ActionFor only ever sees 0, 1 or 2.
        /// </summary>
        internal int Mode => Valid ? Mathf.Clamp(nview.GetZDO().GetInt(KMode), 0, 2) : 0;
        internal BridgeFrame Bridge => BridgeFrame.Find(BridgeKey);
        /// <summary>
        /// This is true when no linked bridge is loaded, so an unlinked or orphaned button can
        /// always be configured locally.
        /// </summary>
        internal bool CanConfigure
        {
            get
            {
                var bridge = Bridge;
                return !bridge || !bridge.Dismantling && bridge.LocalCanEdit;
            }
        }

        void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (Valid) { Loaded.Add(this); RegisterCommands(); }
        }

        void OnDestroy()
        {
            Loaded.Remove(this);
        }

        void Update()
        {
            if (!Valid || Time.time < nextText) return;
            // Text is rebuilt at most twice a second instead of every frame.
            nextText = Time.time + 0.5f;
            var b = Bridge;
            PieceText.Set(gameObject, b ? b.BridgeName.ToUpperInvariant() + "\n" + b.StateText : "BRIDGE\nnot linked");
        }

        internal float Distance(BridgeFrame bridge)
        {
            // This uses the live deck transform, but its rectangle distance is the same one
            // Authorize works out from saved values.
            var local = bridge.Deck.InverseTransformPoint(transform.position);
            var dx = Mathf.Max(0f, Mathf.Abs(local.x) - bridge.Config.Width * 0.5f);
            var cfg = bridge.Config;
            var dz = local.z < cfg.ZStart ? cfg.ZStart - local.z : local.z > cfg.ZEnd ? local.z - cfg.ZEnd : 0f;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        internal int LinkedCount(BridgeFrame bridge)
        {
            // Only loaded buttons are counted, so this can be lower than the saved count that
            // Authorize checks.
            return Loaded.Count(b => b && b != this && b.BridgeKey == bridge.Key);
        }

        internal List<BridgeFrame> InRange()
        {
            // Bridges with an empty key are skipped, and the rest are sorted nearest first.
            return BridgeFrame.Loaded.Where(b => b && b.Valid && !b.Dismantling && b.Key.Length > 0 &&
                Distance(b) <= BridgeLimits.ButtonRange.Value).OrderBy(Distance).ToList();
        }

        internal string AutoLink()
        {
            if (!CanConfigure) return "The linked bridge is locked or unavailable.";
            // The button links to the nearest editable bridge that is either its current one or
            // still below the button limit.
            foreach (var bridge in InRange())
            {
                if (!bridge.LocalCanEdit) continue;
                if (bridge.Key == BridgeKey || LinkedCount(bridge) < BridgeLimits.Int(BridgeLimits.MaxButtons))
                    return Link(bridge);
            }
            return "No editable bridge in range with room for this button (" +
                   BridgeLimits.ButtonRange.Value.ToString("0") + " m).";
        }

        internal string Link(BridgeFrame bridge)
        {
            // An invalid button or a null bridge returns an empty message.
            if (!Valid || !bridge) return "";
            if (!CanConfigure || !bridge.LocalCanEdit || bridge.Dismantling)
                return "The current or target bridge is locked or unavailable.";
            if (Distance(bridge) > BridgeLimits.ButtonRange.Value) return "That bridge is out of range.";
            if (bridge.Key != BridgeKey && LinkedCount(bridge) >= BridgeLimits.Int(BridgeLimits.MaxButtons))
                return "That bridge already has the maximum number of buttons.";
            var p = new ZPackage();
            p.Write("link");
            p.Write(Core.LocalPlayerId);
            p.Write(BridgeKey);
            p.Write(bridge.Key);
            // This only requests the change; the owner's Command decides whether the link is
            // written.
            MotionAuthority.Send(nview, "DPB_ButtonCmd", p);
            nextText = 0;
            return "Link requested for " + bridge.BridgeName + ".";
        }

        internal void SetMode(int mode)
        {
            if (!Valid || !CanConfigure) return;
            var p = new ZPackage();
            p.Write("mode");
            p.Write(Core.LocalPlayerId);
            p.Write(BridgeKey);
            p.Write(Mathf.Clamp(mode, 0, 2));
            MotionAuthority.Send(nview, "DPB_ButtonCmd", p);
        }

        string ActionFor(BridgeFrame bridge, out string command)
        {
            var mode = Mode;
            // A target above 0.5 counts as open, so mode 0 opens a closed bridge and closes an
            // open one.
            var closed = !(bridge.Target > .5f);
            // Mode 1 always sends "open", mode 2 always sends "close", and mode 0 sends "toggle".
            command = mode == 1 ? "open" : mode == 2 ? "close" : "toggle";
            if (mode == 1) return "Open bridge";
            if (mode == 2) return "Close bridge";
            return closed ? "Open bridge" : "Close bridge";
        }

        public string GetHoverText()
        {
            if (!Valid) return "";
            var b = Bridge;
            if (!b) return "Bridge Button\n<color=red>Not linked</color>\n" +
                          BridgesPlugin.UsePromptText("Link to nearest bridge") +
                          (CanConfigure ? "\n" + BridgesPlugin.EditorPromptText("Button settings") : "");
            var text = "Bridge Button\n" + b.BridgeName + ": <color=orange>" + b.StateText + "</color>\n" +
                       BridgesPlugin.UsePromptText(ActionFor(b, out _));
            return CanConfigure ? text + "\n" + BridgesPlugin.EditorPromptText("Button settings") : text;
        }

        public string GetHoverName()
        {
            return "Bridge Button";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold-repeat and non-local users are ignored, so one press sends one command.
            if (hold || user != Player.m_localPlayer || !Valid) return false;
            var b = Bridge;
            if (!b)
            {
                // Using an unlinked button tries to link it to the nearest suitable bridge instead
                // of operating anything.
                user.Message(MessageHud.MessageType.Center, AutoLink());
                return true;
            }
            if (!b.LocalCanOperate(out var denial))
            {
                user.Message(MessageHud.MessageType.Center, denial);
                return true;
            }
            // Only the command string is used here; the returned label is for hover text.
            ActionFor(b, out var command);
            b.Send(command, null);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }
}
