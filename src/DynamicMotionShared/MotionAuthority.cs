using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DynamicMotionShared
{
    /// <summary>
    /// The world owner's gate for object commands. A client sends a command for an object through
    /// Send; the server takes the player from the sender's identity, asks the route's handler, and
    /// either forwards an envelope to the object's owner or tells the sender why it refused.
    /// </summary>
    internal sealed class MotionAuthority : MonoBehaviour
    {
        private sealed class Route
        {
            internal int Prefab;
            internal Func<ZDO, long, string, ZPackage, string> Handler;
        }

        private static readonly Dictionary<string, Route> routes = new Dictionary<string, Route>();
        private static readonly MethodInfo serverPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        private static string requestRpc = "", refusalRpc = "";
        private ZRoutedRpc registered;

        /// <summary>
        /// Raised on the client when the server refuses one of its commands; the id is the object the
        /// command was for.
        /// </summary>
        internal static event Action<ZDOID, string> Refused;

        internal static long ServerId => ZRoutedRpc.instance == null || serverPeer == null ? 0L
            : (long)serverPeer.Invoke(ZRoutedRpc.instance, null);

        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        internal static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);

        /// <summary>
        /// The player id behind a peer: this host's own player, or the character a remote peer
        /// controls; 0 when the peer has no character yet.
        /// </summary>
        internal static long PlayerId(long sender)
        {
            if (ZNet.instance == null) return 0L;
            if (sender == ZNet.instance.GetUID()) return Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            ZDO character = peer == null ? null : ZDOMan.instance.GetZDO(peer.m_characterID);
            return character == null ? 0L : character.GetLong("playerID");
        }

        internal void Initialize(string pluginGuid)
        {
            requestRpc = pluginGuid + ".MotionRequest";
            refusalRpc = pluginGuid + ".MotionRefused";
        }

        /// <summary>
        /// Ties an object RPC to the prefab whose commands it carries and to the check that allows
        /// (null) or refuses (a message) each one.
        /// </summary>
        internal void AddRoute(string rpc, string prefab, Func<ZDO, long, string, ZPackage, string> handler)
        {
            routes[rpc] = new Route { Prefab = prefab.GetStableHashCode(), Handler = handler };
        }

        private void Update()
        {
            // Handlers belong to one RPC instance, so they are registered again for a new session.
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance || requestRpc.Length == 0) return;
            registered = ZRoutedRpc.instance;
            registered.Register<ZDOID, string, ZPackage>(requestRpc, OnRequest);
            registered.Register<ZDOID, string>(refusalRpc, OnRefused);
        }

        /// <summary>
        /// The package starts with the command kind and the sender's player id, then its fields.
        /// </summary>
        internal static void Send(ZNetView view, string rpc, ZPackage package)
        {
            if (!view || !view.IsValid() || ZRoutedRpc.instance == null || requestRpc.Length == 0) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, requestRpc, view.GetZDO().m_uid, rpc, package);
        }

        private void OnRequest(long sender, ZDOID id, string rpc, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string refusal;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            long player = PlayerId(sender);
            if (!routes.TryGetValue(rpc, out Route route) || zdo == null || !zdo.IsValid() || zdo.GetPrefab() != route.Prefab)
                refusal = "That object is unavailable.";
            else if (player == 0L) refusal = "Your character is not ready on the server.";
            else if (zdo.GetOwner() == 0L) refusal = "That object is not loaded by anyone. Go closer and try again.";
            else
            {
                try
                {
                    string command = package.ReadString();
                    // The written player id is skipped: the sender's identity decides who acts.
                    package.ReadLong();
                    refusal = route.Handler(zdo, player, command, package);
                    if (refusal == null)
                    {
                        ZPackage envelope = new ZPackage();
                        envelope.Write(command);
                        envelope.Write(player);
                        envelope.Write(package);
                        ZRoutedRpc.instance.InvokeRoutedRPC(zdo.GetOwner(), id, rpc, envelope);
                        return;
                    }
                }
                catch (Exception)
                {
                    refusal = "Unreadable command data.";
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, refusalRpc, id, refusal);
        }

        private void OnRefused(long sender, ZDOID id, string message)
        {
            if (sender != ServerId) return;
            Refused?.Invoke(id, message);
        }

        /// <summary>
        /// Opens an envelope that the server forwarded; anything not from the server is refused. The
        /// body is the client's whole package, starting again at its command kind.
        /// </summary>
        internal static bool Read(long sender, ZPackage envelope, out string command, out long player, out ZPackage body)
        {
            command = "";
            player = 0L;
            body = null;
            if (envelope == null || sender != ServerId) return false;
            try
            {
                command = envelope.ReadString();
                player = envelope.ReadLong();
                body = envelope.ReadPackage();
                return player != 0L;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Appends the server's recovery flag once the handler has read every field; leftover bytes
        /// mean the client sent something else, unless they are allowed.
        /// </summary>
        internal static bool StampButtonRecovery(ZPackage body, bool recovery, bool allowTrailing)
        {
            if (!allowTrailing && body.GetPos() != body.Size()) return false;
            body.SetPos(body.Size());
            body.Write(recovery);
            return true;
        }
    }
}
