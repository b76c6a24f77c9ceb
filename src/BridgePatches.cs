/*
 * Hooks bridge rules into the game with Harmony. Targets are found by name, and one that is
 * missing or fails to patch is logged and skipped. The ghost postfix and place prefix both ask
 * BridgeRules.Evaluate and share blockedReason. The SetCreator and Piece.Awake postfixes attach
 * pieces to a bridge when they are placed or loaded. RemovePiece is bracketed by a prefix and
 * finalizer that set hammerRemoving, which CheckCanRemovePiece's postfix reads. UpdateSupport is
 * bracketed the same way through SupportEvaluation, which GetSupport's postfix consults.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DynamicBridges
{
    /// <summary>
    /// Narrow Harmony seams: ghost/place validation, attaching pieces placed
    /// during play, bridge removal rules, support, and damage.
    /// </summary>
    internal static class BridgePatches
    {
        /// <summary>
        /// The reflected members are cached once by Install and may stay null if the game lacks
        /// them. Each use checks for null before relying on them.
        /// </summary>
        private static MethodInfo maxSupport;
        private static FieldInfo ghostField;
        private static FieldInfo statusField;
        private static MethodInfo setGhostValid;
        private static object invalidStatus;
        /// <summary>
        /// Time before which another blocked-placement message is suppressed, so players see at
        /// most one a second.
        /// </summary>
        private static float nextBlockedMessage;
        private static string blockedReason = "";
        /// <summary>
        /// ZDO string key. A non-empty value means the piece is tied to a lift, so bridge
        /// attachment skips it until ReleaseFromLift clears the key.
        /// </summary>
        private const string LiftLinkKey = "dp_lift";

        internal static void Install(Harmony harmony)
        {
            maxSupport = AccessTools.Method(typeof(WearNTear), "GetMaxSupport");
            ghostField = AccessTools.Field(typeof(Player), "m_placementGhost");
            statusField = AccessTools.Field(typeof(Player), "m_placementStatus");
            setGhostValid = AccessTools.Method(typeof(Player), "SetPlacementGhostValid");
            // If the status type has no "Invalid" member, invalidStatus stays null and
            // GhostPostfix never vetoes a ghost.
            if (statusField != null && statusField.FieldType.IsEnum)
            {
                try
                {
                    invalidStatus = Enum.Parse(statusField.FieldType, "Invalid");
                }
                catch
                {
                    invalidStatus = null;
                }
            }

            Patch(harmony, typeof(Player), "UpdatePlacementGhost", postfix: nameof(GhostPostfix));
            // Every declared overload of both placement methods gets the same prefix, because
            // Patch below takes only the first method with a name.
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(Player))
                         .Where(m => m.Name == "TryPlacePiece" || m.Name == "PlacePiece"))
            {
                PatchMethod(harmony, method, prefix: nameof(PlacePrefix));
            }

            // Low priority runs this postfix after normal-priority postfixes from other patches.
            Patch(harmony, typeof(Piece), "SetCreator", postfix: nameof(SetCreatorPostfix), late: true);
            Patch(harmony, typeof(Piece), "Awake", postfix: nameof(PieceAwakePostfix));
            Patch(harmony, typeof(Player), "CheckCanRemovePiece", postfix: nameof(CanRemovePostfix));
            var removePiece = AccessTools.Method(typeof(Player), "RemovePiece");
            if (removePiece != null)
            {
                // The finalizer restores hammerRemoving even if RemovePiece throws.
                harmony.Patch(removePiece,
                    prefix: new HarmonyMethod(typeof(BridgePatches), nameof(HammerRemovePrefix)),
                    finalizer: new HarmonyMethod(typeof(BridgePatches), nameof(HammerRemoveFinalizer)));
            }

            Patch(harmony, typeof(WearNTear), "HaveSupport", postfix: nameof(HaveSupportPostfix));
            Patch(harmony, typeof(WearNTear), "GetSupport", postfix: nameof(GetSupportPostfix));
            var updateSupport = AccessTools.Method(typeof(WearNTear), "UpdateSupport");
            if (updateSupport != null)
            {
                harmony.Patch(updateSupport,
                    prefix: new HarmonyMethod(typeof(BridgePatches), nameof(SupportPrefix)),
                    finalizer: new HarmonyMethod(typeof(BridgePatches), nameof(SupportFinalizer)));
            }

            Patch(harmony, typeof(WearNTear), "Damage", prefix: nameof(DamagePrefix));
            Patch(harmony, typeof(WearNTear), "RPC_Remove", prefix: nameof(RemoveWhileBusyPrefix));
            Patch(harmony, typeof(Container), "Interact", prefix: nameof(ContainerInteractPrefix));
            Patch(harmony, typeof(Character), "UpdateGroundContact", postfix: nameof(GroundContactPostfix));
        }

        private static void Patch(Harmony harmony, Type type, string name, string prefix = null, string postfix = null, bool late = false)
        {
            var method = AccessTools.GetDeclaredMethods(type).FirstOrDefault(m => m.Name == name);
            if (method == null)
            {
                Jotunn.Logger.LogWarning("DynamicBridges: " + type.Name + "." + name + " not found; related bridge behaviour is disabled.");
                return;
            }

            PatchMethod(harmony, method, prefix, postfix, late);
        }

        private static void PatchMethod(Harmony harmony, MethodInfo method, string prefix = null, string postfix = null, bool late = false)
        {
            try
            {
                var prefixMethod = prefix == null ? null : new HarmonyMethod(typeof(BridgePatches), prefix);
                var postfixMethod = postfix == null ? null : new HarmonyMethod(typeof(BridgePatches), postfix);
                // The late flag only affects postfixes.
                if (late && postfixMethod != null) postfixMethod.priority = Priority.Low;
                harmony.Patch(method, prefix: prefixMethod, postfix: postfixMethod);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("DynamicBridges: could not patch " + method.DeclaringType?.Name + "." + method.Name + ": " + e.GetBaseException().Message);
            }
        }

        private static void GhostPostfix(Player __instance)
        {
            // Only the local player's ghost is checked. The reason is cleared on every update, so
            // a stale message cannot carry over.
            if (__instance != Player.m_localPlayer) return;
            blockedReason = "";
            try
            {
                var ghost = ghostField?.GetValue(__instance) as GameObject;
                if (!ghost || !ghost.activeSelf || statusField == null || invalidStatus == null) return;
                // Do not clear another mod's invalid status; only veto valid bridge pieces.
                if (Convert.ToInt32(statusField.GetValue(__instance)) != 0) return; // 0 = Valid
                var verdict = BridgeRules.Evaluate(ghost, out _, out var reason);
                if (verdict != PlacementVerdict.Blocked) return;
                blockedReason = reason;
                // The status is marked invalid and the ghost is also recoloured through
                // SetPlacementGhostValid when that method exists.
                statusField.SetValue(__instance, invalidStatus);
                setGhostValid?.Invoke(__instance, new object[] { false });
            }
            catch (Exception e)
            {
                LogOnce("placement check", e);
            }
        }

        /// <summary>
        /// Evaluates again at placement time rather than trusting the ghost status. Returning false
        /// skips the game's placement.
        /// </summary>
        private static bool PlacePrefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            var ghost = ghostField?.GetValue(__instance) as GameObject;
            if (!ghost || !ghost.activeSelf)
            {
                blockedReason = "";
                return true;
            }

            var verdict = BridgeRules.Evaluate(ghost, out _, out var reason);
            if (verdict != PlacementVerdict.Blocked)
            {
                blockedReason = "";
                return true;
            }

            blockedReason = reason;
            if (Time.time >= nextBlockedMessage)
            {
                nextBlockedMessage = Time.time + 1f;
                __instance.Message(MessageHud.MessageType.Center, blockedReason);
            }

            return false;
        }

        // Newly placed pieces: buttons auto-link, other pieces attach to the bridge they were built on.
        private static void SetCreatorPostfix(Piece __instance)
        {
            try
            {
                if (!__instance) return;
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) return;
                var frame = __instance.GetComponent<BridgeFrame>();
                var button = __instance.GetComponent<BridgeButton>();
                if (frame || button) ReleaseFromLift(__instance.gameObject, view);
                if (button)
                {
                    if (button.BridgeKey.Length == 0)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, button.AutoLink());
                    }

                    return;
                }
                if (frame || BridgeAttachment.IsLinked(view)) return;
                if (view.GetZDO().GetString(LiftLinkKey, "").Length > 0) return;
                if (BridgeRules.Evaluate(__instance.gameObject, out var bridge, out _, out var segment) != PlacementVerdict.Attach) return;
                if (bridge) BridgeAttachment.Attach(__instance.gameObject, bridge, segment);
            }
            catch (Exception e)
            {
                LogOnce("attach on placement", e);
            }
        }

        /// <summary>
        /// The lift component is matched by type name, so any component called LiftAttachment is
        /// destroyed once the key is cleared.
        /// </summary>
        private static void ReleaseFromLift(GameObject go, ZNetView view)
        {
            if (view.GetZDO().GetString(LiftLinkKey, "").Length == 0) return;
            view.GetZDO().Set(LiftLinkKey, "");
            foreach (var component in go.GetComponents<Component>())
            {
                if (component && component.GetType().Name == "LiftAttachment") UnityEngine.Object.Destroy(component);
            }
        }

        // Give a piece that is linked to a bridge its attachment component when it loads.
        private static void PieceAwakePostfix(Piece __instance)
        {
            if (!__instance || __instance.GetComponent<BridgeAttachment>()) return;
            if (BridgeAttachment.IsLinked(__instance.GetComponent<ZNetView>()))
            {
                __instance.gameObject.AddComponent<BridgeAttachment>();
            }
        }

        /// <summary>
        /// One flag for the whole class, so only the first failure from any caller is logged and
        /// later ones are silent.
        /// </summary>
        private static bool logged;
        private static void LogOnce(string what, Exception e)
        {
            if (logged) return;
            logged = true;
            Jotunn.Logger.LogWarning("DynamicBridges " + what + " failed: " + e.GetBaseException().Message);
        }

        /// <summary>
        /// A frame counts as its own bridge. Otherwise the piece's attachment supplies its bridge,
        /// and unrelated pieces give null.
        /// </summary>
        internal static BridgeFrame BridgeOf(Component component, out bool isFrame)
        {
            isFrame = false;
            if (!component) return null;
            var frame = component.GetComponent<BridgeFrame>();
            if (frame)
            {
                isFrame = true;
                return frame;
            }

            var attachment = component.GetComponent<BridgeAttachment>();
            return attachment ? attachment.Bridge : null;
        }

        private static bool hammerRemoving;

        // Bridge pieces can only be removed in build mode by someone allowed to
        // edit, while the bridge is idle; the frame itself only goes once it is empty.
        private static void CanRemovePostfix(Piece __0, ref bool __result)
        {
            var piece = __0;
            if (!__result || !piece) return;
            var bridge = BridgeOf(piece, out var isFrame);
            if (!bridge) return;
            var why = "";
            if (bridge.Dismantling) why = "This bridge is being dismantled.";
            else if (!bridge.BuildMode) why = "Turn on the bridge's build mode to remove its pieces.";
            else if (!bridge.LocalCanEdit) why = "This bridge is locked by its builder.";
            else if (bridge.Moving) why = "Wait for the bridge to stop.";
            else if (isFrame && hammerRemoving)
            {
                __result = false;
                if (bridge.Moving)
                {
                    why = "Wait for the bridge to stop before removing it.";
                }
                else if (bridge.Members.Any(m => m))
                {
                    why = "Remove all bridge pieces before removing its frame.";
                }
                else
                {
                    if (piece.CanBeRemoved())
                    {
                        bridge.Send("removeempty");
                        // Returns before the shared message code, so no message is shown when
                        // removal goes through the bridge.
                        return;
                    }

                    why = "This bridge frame is protected from removal.";
                }
            }

            if (why.Length == 0) return;
            __result = false;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, why);
        }

        /// <summary>
        /// Saves the previous flag so that nested RemovePiece calls restore it correctly.
        /// </summary>
        private static void HammerRemovePrefix(out bool __state)
        {
            __state = hammerRemoving;
            hammerRemoving = true;
        }

        private static Exception HammerRemoveFinalizer(Exception __exception, bool __state)
        {
            hammerRemoving = __state;
            return __exception;
        }

        // A piece that belongs to a bridge always counts as supported.
        private static void HaveSupportPostfix(WearNTear __instance, ref bool __result)
        {
            // Only upgrades false to true, so a piece with real support is left untouched.
            if (__result) return;
            if (BridgeOf(__instance, out _)) __result = true;
        }

        /// <summary>
        /// Enter receives the piece's bridge, or null. Its state is handed to Exit in the finalizer
        /// even if UpdateSupport throws.
        /// </summary>
        private static void SupportPrefix(WearNTear __instance, out DynamicMotionShared.SupportEvaluation.State __state)
        {
            __state = DynamicMotionShared.SupportEvaluation.Enter(BridgeOf(__instance, out _));
        }

        private static Exception SupportFinalizer(Exception __exception, DynamicMotionShared.SupportEvaluation.State __state)
        {
            DynamicMotionShared.SupportEvaluation.Exit(__state);
            return __exception;
        }

        private static void GetSupportPostfix(WearNTear __instance, ref float __result)
        {
            if (!BridgeOf(__instance, out _)) return;
            // While a support evaluation is active and SupportEvaluation reports no moving
            // assembly, bridge pieces give zero support. Otherwise they give at least the game's
            // maximum for the piece, or 1500 if that cannot be read.
            if (DynamicMotionShared.SupportEvaluation.Active && !DynamicMotionShared.SupportEvaluation.MovingAssembly)
            {
                __result = 0f;
                return;
            }

            var max = 1500f;
            try
            {
                if (maxSupport != null) max = Convert.ToSingle(maxSupport.Invoke(__instance, null));
            }
            catch
            {
                // keep the default
            }

            if (__result < max) __result = max;
        }

        // Carry characters standing on a moving bridge.
        private static void GroundContactPostfix(Character __instance)
        {
            // Runs for every character on each ground-contact update, leaving BridgeFrame to
            // decide whether the character is riding a bridge.
            BridgeFrame.UpdateRider(__instance);
        }

        // Bridge pieces only take damage in build mode while the bridge is not being dismantled.
        private static bool DamagePrefix(WearNTear __instance)
        {
            // Returning false skips the damage. Pieces outside bridges are always damaged
            // normally.
            var bridge = BridgeOf(__instance, out _);
            return !bridge || (bridge.BuildMode && !bridge.Dismantling);
        }

        private static bool ContainerInteractPrefix(Container __instance)
        {
            // FindFrom is used here, unlike BridgeOf elsewhere, so the bridge is looked up from
            // the container's game object.
            var bridge = BridgeFrame.FindFrom(__instance.gameObject);
            if (!bridge || !bridge.Dismantling) return true;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "This bridge is being dismantled.");
            return false;
        }

        // While a bridge is dismantled, keep a piece whose containers are still open.
        private static bool RemoveWhileBusyPrefix(WearNTear __instance)
        {
            var bridge = BridgeOf(__instance, out _);
            if (bridge && bridge.Dismantling)
            {
                // Returning false skips the remove RPC while any container on the piece or its
                // children is in use.
                return !__instance.GetComponentsInChildren<Container>().Any(c => c.IsInUse());
            }

            return true;
        }
    }
}
