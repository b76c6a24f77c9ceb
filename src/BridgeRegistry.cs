/*
 * Lets a player list the bridges they created in the current world and dismantle one, using routed
 * RPCs between the client, the server and the peers that own bridge objects. The client calls
 * Refresh or Dismantle, and both send a request to the server. The server copies the world's
 * object table and scans it in batches of 1024 per frame, grouping objects by their "dpb_bridge"
 * key. It then either replies with a list package or validates a deletion. A deletion is staged:
 * the server asks the root's owner to prepare (phase 0), then sends one part request at a time to
 * each piece's owner through a MotionRemovalSequence, and polls until each target disappears. List
 * and job state reset whenever the ZDOMan instance changes, and the handlers are re-registered
 * whenever the ZRoutedRpc instance changes.
 */
using HarmonyLib;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DynamicBridges;

internal sealed class BridgeRegistry : MonoBehaviour
{
    /// <summary>
    /// Route names for the catalogue exchange. Client and server register and invoke the same
    /// strings, so both sides must agree on them.
    /// </summary>
    private const string ListRequest = "DB_YourBridges_Request";
    private const string ListReply = "DB_YourBridges_Reply";
    private const string DeleteRequest = "DB_YourBridges_Delete";
    private const string Notice = "DB_YourBridges_Notice";
    /// <summary>
    /// Reflected handle to ZDOMan's private object dictionary. If it is null, BeginScan refuses
    /// every scan.
    /// </summary>
    private static readonly FieldInfo Objects = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    /// <summary>
    /// Reflected GetServerPeerID. ServerPeerId yields 0 when the RPC instance or this method is
    /// missing, and callers treat 0 as "no server connection".
    /// </summary>
    private static readonly MethodInfo ServerPeer = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
    private static long ServerPeerId => ZRoutedRpc.instance is not null && ServerPeer is not null ? (long)ServerPeer.Invoke(ZRoutedRpc.instance, null) : 0L;
    internal static BridgeRegistry Instance { get; private set; }
    /// <summary>
    /// Counter that is bumped when the list, the message or the search state changes, so a display
    /// can tell when to redraw.
    /// </summary>
    internal static int Revision { get; private set; }
    internal static bool Searching { get; private set; }
    internal static string Message { get; private set; } = "Refresh to find your bridges.";
    /// <summary>
    /// Client-side result list, replaced as a whole by each valid list reply and cleared when the
    /// world changes.
    /// </summary>
    internal static readonly List<Entry> Entries = new();
    internal sealed class Entry
    {
        internal ZDOID Id; internal string Key, Name; internal Vector3 Position;
        internal int Type, Pieces; internal bool Loaded, Ready, Building;
        /// <summary>
        /// Falls back to the first 8 characters of Key, or to the ZDOID text when Key is shorter.
        /// For example, an empty name with key "a1b2c3d4e5" gives "Bridge a1b2c3d4".
        /// </summary>
        internal string Title => Name.Length > 0 ? Name : "Bridge " + (Key.Length >= 8 ? Key.Substring(0, 8) : Id.ToString());
    }
    /// <summary>
    /// The RPC instance the handlers were registered on. Comparing against it in Update
    /// re-registers once per new instance.
    /// </summary>
    private ZRoutedRpc registered;
    private ZDOMan world;
    /// <summary>
    /// Last scan request time per sender, used for the 2-second refresh throttle in BeginScan.
    /// </summary>
    private readonly Dictionary<long, float> serverRequests = new();
    private readonly List<Scan> scans = new();
    private readonly List<Removal> removals = new();
    /// <summary>
    /// Senders owed an automatic list rescan after a removal ends. Update starts one of them only
    /// when no scan is running.
    /// </summary>
    private readonly HashSet<long> completedRefreshes = new();
    /// <summary>
    /// Owner-side preparation jobs keyed by token. Each expires 60 seconds after its last touch
    /// from the server.
    /// </summary>
    private readonly Dictionary<string, LocalRemoval> localRemovals = new();
    /// <summary>
    /// "token:ZDOID" strings for parts already removed in a job, so a repeated part request is
    /// dropped without a second removal or acknowledgement.
    /// </summary>
    private readonly HashSet<string> removedTickets = new();
    /// <summary>
    /// Tokens this peer has seen cancelled. Later begin or part requests carrying them are ignored.
    /// </summary>
    private readonly HashSet<string> cancelledJobs = new();
    private float requestTime;
    /// <summary>
    /// The single temporary map marker. Each Mark call replaces it.
    /// </summary>
    private Minimap.PinData pin;

    private void Awake() => Instance = this;
    private void Update()
    {
        // A new ZDOMan means a new world whose ZDOIDs do not match the old ones, so all list, scan
        // and removal state is discarded.
        if (world != ZDOMan.instance)
        {
            world = ZDOMan.instance;
            Entries.Clear(); scans.Clear(); removals.Clear(); serverRequests.Clear(); completedRefreshes.Clear(); ResetRemoteRemoval();
            Searching = false; Revision++; Message = "Refresh to find your bridges."; pin = null;
        }
        if (ZRoutedRpc.instance is not null && registered != ZRoutedRpc.instance)
        {
            registered = ZRoutedRpc.instance;
            registered.Register(ListRequest, new Action<long>(OnListRequest));
            registered.Register<ZPackage>(ListReply, new Action<long, ZPackage>(OnListReply));
            registered.Register<ZDOID, int>(DeleteRequest, new Action<long, ZDOID, int>(OnDeleteRequest));
            registered.Register<string>(Notice, new Action<long, string>(OnNotice));
            RegisterRemovalRoutes();
        }
        // Clears a search whose reply or notice never arrived within 30 seconds of Refresh.
        if (Searching && Time.unscaledTime > requestTime + 30f)
        {
            Searching = false; Message = "Bridge search timed out. Try Refresh."; Revision++;
        }
        // Owner-side expiry runs on every peer, before the server-only check below, because any
        // peer can own a bridge root.
        TickLocalRemoval();
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        // Iterates a copy because finished scans are removed from the list inside the loop.
        foreach (Scan scan in scans.ToArray())
        {
            // Processes at most 1024 snapshot entries per frame. For example, 5000 objects take
            // five frames: four of 1024 and one of 904.
            int end = Math.Min(scan.Cursor + 1024, scan.Snapshot.Length);
            while (scan.Cursor < end)
            {
                ZDO zdo = scan.Snapshot[scan.Cursor++]; if (zdo is null || !zdo.IsValid()) continue;
                // Root frames are collected by prefab hash. Any object with a non-empty
                // "dpb_bridge" value, including a root if it has one, is grouped under that key.
                if (zdo.GetPrefab() == "DB_BridgeFrame".GetStableHashCode()) scan.Bridges.Add(zdo);
                string member = zdo.GetString("dpb_bridge");
                if (member.Length > 0)
                {
                    if (!scan.Members.TryGetValue(member, out List<ZDO> c)) scan.Members[member] = c = new List<ZDO>();
                    c.Add(zdo);
                }
            }
            if (scan.Cursor >= scan.Snapshot.Length)
            {
                scans.Remove(scan);
                // A ConfirmedCount of -1 marks a list scan, and any other value marks a deletion
                // check.
                if (scan.ConfirmedCount < 0) ReplyList(scan); else PrepareRemoval(scan);
            }
        }
        foreach (Removal r in removals.ToArray()) TickRemoval(r);
        // A completion refresh starts only when no scan is running, because BeginScan refuses to
        // start while one exists.
        if (scans.Count == 0 && completedRefreshes.Count > 0)
        {
            long completed = completedRefreshes.First(); completedRefreshes.Remove(completed);
            BeginScan(completed, completionRefresh: true);
        }
    }
    private static long SenderPlayer(long sender) => DynamicMotionShared.MotionAuthority.PlayerId(sender);
    /// <summary>
    /// Server side. Starts a scan for the sender's player, or tells the sender why it cannot: no
    /// spawned player, reflection unavailable, a scan already running, or a request within 2
    /// seconds of their last one. Returns null on refusal.
    /// </summary>
    private Scan BeginScan(long sender, int confirmedCount = -1, ZDOID id = default, bool completionRefresh = false)
    {
        long player = SenderPlayer(sender);
        if (player == 0)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
                Tell(sender, "Your character is not ready on the server. Wait until you have spawned, then try again.");
            return null;
        }
        if (Objects is null || world is null) return null;
        // Only one scan runs at a time across all senders, so a second request is refused instead
        // of queued.
        if (scans.Count > 0) { Tell(sender, "A bridge search is already running. Try Refresh in a moment."); return null; }
        // Completion refreshes skip the throttle, so the list still updates right after a removal
        // the sender just triggered.
        if (!completionRefresh && serverRequests.TryGetValue(sender, out float last) && Time.unscaledTime < last + 2f)
        { Tell(sender, "Wait a moment before refreshing."); return null; }
        Dictionary<ZDOID, ZDO> objects = Objects.GetValue(world) as Dictionary<ZDOID, ZDO>;
        if (objects is null) { Tell(sender, "Saved bridge catalogue is unavailable."); return null; }
        serverRequests[sender] = Time.unscaledTime;
        // Copies the values into an array so the scan can span several frames while the live
        // dictionary changes. Objects destroyed in the meantime are skipped by the IsValid check.
        Scan scan = new Scan { Sender = sender, Player = player, ConfirmedCount = confirmedCount, DeleteId = id, Snapshot = objects.Values.ToArray() };
        scans.Add(scan); return scan;
    }
    private void OnListRequest(long sender) => BeginScan(sender);
    private void OnDeleteRequest(long sender, ZDOID id, int confirmedCount)
    {
        // Negative counts are rejected because -1 is the marker for a list scan.
        if (confirmedCount < 0) return;
        BeginScan(sender, confirmedCount, id);
    }
    /// <summary>
    /// Client side. Needs a local player and a server peer. The reply or notice clears Searching,
    /// and Update times it out after 30 seconds.
    /// </summary>
    internal static void Refresh()
    {
        if (!Instance || ZRoutedRpc.instance is null || !Player.m_localPlayer) return;
        long server = ServerPeerId;
        if (server == 0)
        {
            Searching = false;
            Message = "The server connection is unavailable. Try Refresh.";
            Revision++;
            return;
        }
        Searching = true; Instance.requestTime = Time.unscaledTime; Message = "Looking for your placed bridges…";
        ZRoutedRpc.instance.InvokeRoutedRPC(server, ListRequest);
    }
    /// <summary>
    /// Sends the entry's piece count as the confirmed count. The server refuses if its fresh scan
    /// finds a different number.
    /// </summary>
    internal static void Dismantle(Entry entry)
    {
        if (!Instance || ZRoutedRpc.instance is null || entry is null) return;
        long server = ServerPeerId;
        if (server == 0)
        {
            Message = "The server connection is unavailable. Refresh before retrying.";
            Revision++;
            return;
        }
        Message = "Checking the bridge before dismantling…";
        ZRoutedRpc.instance.InvokeRoutedRPC(server, DeleteRequest, entry.Id, entry.Pieces);
    }
    /// <summary>
    /// True while the key belongs to a server-side removal or an owner-side preparation job, so it
    /// covers both roles on one peer.
    /// </summary>
    internal static bool IsDismantling(string key) => Instance && (Instance.removals.Any(r => r.Key == key) || Instance.localRemovals.Values.Any(r => r.Key == key));
    private void ReplyList(Scan scan)
    {
        // Only frames whose creator matches the requesting player are listed.
        List<ZDO> bridges = scan.Bridges.Where(z => z.IsValid() && z.GetLong(ZDOVars.s_creator) == scan.Player).ToList();
        // The write order here must match the read order in OnListReply. The "Ready" field
        // receives whether the root currently has an owner.
        ZPackage package = new();
        package.Write(bridges.Count);
        foreach (ZDO zdo in bridges)
        {
            List<ZDO> pieces = MembersOf(scan, zdo);
            // Base position is "dpb_base" (or the object position) plus "dpb_off" rotated by
            // "dpb_yaw0" about Y. For example, an offset of (2,0,0) at yaw 90 becomes (0,0,-2).
            Vector3 basePos = zdo.GetVec3("dpb_base", zdo.GetPosition()) + Quaternion.Euler(0, zdo.GetFloat("dpb_yaw0"), 0) * zdo.GetVec3("dpb_off", Vector3.zero);
            package.Write(zdo.m_uid); package.Write(zdo.GetString("dpb_key")); package.Write(zdo.GetString("dpb_name"));
            package.Write(basePos);
            package.Write((int)BridgeConfig.Parse(zdo.GetString("dpb_cfg")).Type); package.Write(pieces.Count);
            package.Write(LoadedView(zdo) != null); package.Write(zdo.GetOwner() != 0L);
            package.Write(zdo.GetBool("dpb_build", true));
        }
        registered.InvokeRoutedRPC(scan.Sender, ListReply, package);
    }
    private void OnListReply(long sender, ZPackage package)
    {
        // Only packages from the current server peer are accepted.
        if (registered is null || sender != ServerPeerId) return;
        try
        {
            // Counts outside 0..10000 abort parsing through the catch, leaving the previous
            // Entries in place.
            int count = package.ReadInt(); if (count < 0 || count > 10000) throw new InvalidOperationException("Invalid bridge count");
            List<Entry> loaded = new();
            // Type is clamped to 0..5, so a bad value cannot index past the known bridge types.
            for (int i = 0; i < count; i++) loaded.Add(new Entry {
                Id = package.ReadZDOID(), Key = package.ReadString(), Name = package.ReadString(), Position = package.ReadVector3(),
                Type = Mathf.Clamp(package.ReadInt(), 0, 5), Pieces = package.ReadInt(), Loaded = package.ReadBool(), Ready = package.ReadBool(), Building = package.ReadBool()
            });
            // Loaded is recomputed on this client, because the server's flag describes the
            // server's scene, not the local one.
            foreach (Entry entry in loaded) entry.Loaded = LoadedView(ZDOMan.instance?.GetZDO(entry.Id)) != null;
            Entries.Clear(); Entries.AddRange(loaded);
            Searching = false; Revision++; Message = count == 0 ? "You have no placed bridges in this world." : count + " of your placed bridges found.";
        }
        catch (Exception error) { Searching = false; Message = "Could not read the bridge list."; Jotunn.Logger.LogWarning("Bridge catalogue: " + error.GetBaseException().Message); }
    }
    private void OnNotice(long sender, string message)
    {
        // Server notices end a pending search, so a refusal does not wait for the 30-second
        // timeout.
        if (registered is null || sender != ServerPeerId) return;
        Message = message; Searching = false; Revision++;
    }
    private void Tell(long sender, string text) => registered?.InvokeRoutedRPC(sender, Notice, text);
    /// <summary>
    /// After a deletion scan, re-checks the root on the server: it must still exist, be a frame,
    /// and belong to the player. Its key must be unique, and its piece count must equal the
    /// client's confirmed count.
    /// </summary>
    private void PrepareRemoval(Scan scan)
    {
        ZDO root = world.GetZDO(scan.DeleteId);
        if (root is null || !root.IsValid() || root.GetPrefab() != "DB_BridgeFrame".GetStableHashCode() || root.GetLong(ZDOVars.s_creator) != scan.Player)
        { Tell(scan.Sender, "That bridge is unavailable or does not belong to you."); return; }
        List<ZDO> pieces = MembersOf(scan, root);
        string rootKey = root.GetString("dpb_key");
        // Pieces are grouped only by key, so two frames sharing a key would mix their pieces.
        // Dismantling is refused in that case.
        if (rootKey.Length > 0 && scan.Bridges.Any(z => z.m_uid != root.m_uid && z.GetString("dpb_key") == rootKey))
        { Tell(scan.Sender, "This bridge shares an identifier with another bridge. Dismantling was refused."); return; }
        if (pieces.Count != scan.ConfirmedCount) { Tell(scan.Sender, "The bridge's block count changed. Refresh and confirm again."); return; }
        StartRemoteRemoval(scan, root, pieces);
    }
    private void TickRemoval(Removal removal) => TickRemoteRemoval(removal);

    /// <summary>
    /// Client side. Removes the previous marker before adding the new one, so at most one marker
    /// from this class exists.
    /// </summary>
    internal static void Mark(Entry entry)
    {
        if (!Instance || !Minimap.instance || entry is null) return;
        if (Instance.pin is not null) Minimap.instance.RemovePin(Instance.pin);
        Instance.pin = Minimap.instance.AddPin(entry.Position, Minimap.PinType.Icon3, entry.Title, false, false);
        Message = entry.Title + " marked on your map (temporary marker).";
    }

    /// <summary>
    /// Route names for the staged dismantling protocol between the server and object owners.
    /// </summary>
    private const string BeginRemote = "DB_DismantleBegin";
    private const string PartRemote = "DB_DismantlePart";
    private const string CancelRemote = "DB_DismantleCancel";
    private const string AckRemote = "DB_DismantleAck";
    private const string TouchRemote = "DB_DismantleTouch";
    private void RegisterRemovalRoutes()
    {
        registered.Register<ZPackage>(BeginRemote, OnRemoteBegin);
        registered.Register<ZPackage>(PartRemote, OnRemotePart);
        registered.Register<string, ZDOID>(CancelRemote, OnRemoteCancel);
        registered.Register<string>(TouchRemote, OnRemoteTouch);
        registered.Register<string, int, bool, string>(AckRemote, OnRemoteAck);
    }
    private void ResetRemoteRemoval()
    {
        localRemovals.Clear();
        removedTickets.Clear();
        cancelledJobs.Clear();
    }
    /// <summary>
    /// Cancels any owner-side job whose 60-second lease ran out. The server renews leases every 5
    /// seconds through the touch route.
    /// </summary>
    private void TickLocalRemoval()
    {
        foreach (LocalRemoval removal in localRemovals.Values.ToArray())
            if (Time.unscaledTime > removal.Expires) CancelLocal(removal.Token, removal.Root);
    }
    /// <summary>
    /// Marks the token cancelled and drops its job. The frame is reverted and its stored token
    /// cleared only when this peer owns the loaded root and the stored token matches, so another
    /// job's lock is left alone.
    /// </summary>
    private void CancelLocal(string token, ZDOID rootId)
    {
        cancelledJobs.Add(token);
        localRemovals.Remove(token);
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        ZNetView view = LoadedView(root);
        BridgeFrame frame = view ? view.GetComponent<BridgeFrame>() : null;
        if (frame && view.IsOwner() && root.GetString("dpb_remove_ticket") == token)
        {
            frame.CancelDismantling();
            root.Set("dpb_remove_ticket", "");
        }
        // Forgets the per-part entries of this job, which all begin with the token followed by a
        // colon.
        removedTickets.RemoveWhere(ticket => ticket.StartsWith(token + ":", StringComparison.Ordinal));
    }
    private void OnRemoteCancel(long sender, string token, ZDOID rootId)
    {
        // Only cancellations from the server peer are honoured.
        if (sender == DynamicMotionShared.MotionAuthority.ServerId) CancelLocal(token, rootId);
    }
    private void OnRemoteTouch(long sender, string token)
    {
        if (sender == DynamicMotionShared.MotionAuthority.ServerId && localRemovals.TryGetValue(token, out LocalRemoval removal))
            removal.Expires = Time.unscaledTime + 60f;
    }
    /// <summary>
    /// Reports a phase result to the server. Phase 0 is preparation, and phases of 1 or more are
    /// single parts.
    /// </summary>
    private void Ack(string token, int phase, bool ok, string message)
        => registered?.InvokeRoutedRPC(DynamicMotionShared.MotionAuthority.ServerId, AckRemote, token, phase, ok, message);
    private sealed class LocalRemoval { internal ZDOID Root; internal string Token, Key; internal float Expires; }
    /// <summary>
    /// Returns an empty list when the frame's key was not seen in the scan.
    /// </summary>
    private static List<ZDO> MembersOf(Scan scan, ZDO bridge) => scan.Members.TryGetValue(bridge.GetString("dpb_key"), out List<ZDO> pieces) ? pieces : new List<ZDO>();
    /// <summary>
    /// Null when there is no scene or the object is not instantiated on this peer.
    /// </summary>
    private static ZNetView LoadedView(ZDO zdo) => zdo is not null && ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo) : null;
    private static bool CanDismantle(Piece piece) => DynamicMotionShared.MotionDismantle.CanRemove(piece);
    /// <summary>
    /// Owner side of phase 0. It checks that the loaded bridge matches the server's list exactly
    /// and that every block is removable. It then locks the root by storing the token and starting
    /// dismantling, and acknowledges the result.
    /// </summary>
    private void OnRemoteBegin(long sender, ZPackage package)
    {
        if (sender == 0 || sender != DynamicMotionShared.MotionAuthority.ServerId || package is null || package.Size() > 64 * 1024) return;
        string token = "";
        try
        {
            token = package.ReadString(); long player = package.ReadLong(); ZDOID id = package.ReadZDOID(); int count = package.ReadInt();
            // The token must be a 32-digit GUID in "N" form, and the listed count must be between
            // 0 and 3000.
            if (!Guid.TryParseExact(token, "N", out _) || player == 0 || count < 0 || count > 3000) return;
            if (cancelledJobs.Contains(token)) return;
            HashSet<ZDOID> confirmed = new();
            // A repeated ID in the confirmed list fails the whole request, so the set size always
            // equals count.
            for (int i = 0; i < count; i++) if (!confirmed.Add(package.ReadZDOID())) { Ack(token, 0, false, "Invalid bridge membership. Nothing was removed."); return; }
            ZDO rootZdo = ZDOMan.instance?.GetZDO(id);
            ZNetView rootView = LoadedView(rootZdo);
            BridgeFrame frame = rootView ? rootView.GetComponent<BridgeFrame>() : null;
            // This peer must own the loaded root, the creator must match, and the frame must be
            // neither moving nor already dismantling.
            if (!frame || !rootView.IsOwner() || rootZdo.GetPrefab() != "DB_BridgeFrame".GetStableHashCode() || frame.Creator != player || frame.Moving || frame.Dismantling)
            { Ack(token, 0, false, "Visit your bridge and wait for it to stop before dismantling."); return; }
            ZNetView[] views = frame.Members.Where(m => m).Select(m => m.GetComponent<ZNetView>()).ToArray();
            // Every member must be loaded and valid, and the members must be exactly the confirmed
            // set, with no extras and none missing.
            if (views.Any(v => !v || !v.IsValid()) || views.Length != count || !confirmed.SetEquals(views.Select(v => v.GetZDO().m_uid)))
            { Ack(token, 0, false, "Visit the complete bridge; all confirmed blocks must be loaded before dismantling."); return; }
            // Checks each member and the root. The continue skips the failure line only when the
            // block has a Piece and a WearNTear, can be removed, and has no container in use.
            foreach (ZNetView view in views.Concat(new[] { rootView }))
            {
                Piece piece = view.GetComponent<Piece>();
                if (piece && view.GetComponent<WearNTear>() && CanDismantle(piece))
                {
                    if (!view.GetComponentsInChildren<Container>().Any(c => c.IsInUse())) continue;
                }
                Ack(token, 0, false, "Close the containers and check every block is removable. Nothing was removed."); return;
            }
            // The job is registered before the acknowledgement, so touches and part requests
            // arriving afterwards find it.
            localRemovals[token] = new LocalRemoval { Token = token, Key = frame.Key, Root = id, Expires = Time.unscaledTime + 60f };
            rootZdo.Set("dpb_remove_ticket", token); frame.BeginDismantling(); Ack(token, 0, true, "");
        }
        catch (Exception error) { if (token.Length > 0) Ack(token, 0, false, "The bridge could not be prepared. Nothing was removed."); Jotunn.Logger.LogWarning("Bridge dismantling preparation: " + error.GetBaseException().Message); }
    }
    /// <summary>
    /// Owner side of one part. It removes a single block after re-checking the lock, the owners,
    /// the membership and the protection.
    /// </summary>
    private void OnRemotePart(long sender, ZPackage package)
    {
        if (sender == 0 || sender != DynamicMotionShared.MotionAuthority.ServerId || package is null || package.Size() > 1024) return;
        string token = ""; int phase = -1;
        try
        {
            token = package.ReadString(); phase = package.ReadInt(); long player = package.ReadLong();
            long rootOwner = package.ReadLong(); ZDOID rootId = package.ReadZDOID(); ZDOID id = package.ReadZDOID();
            // Phase 0 is reserved for preparation, so part phases start at 1.
            if (!Guid.TryParseExact(token, "N", out _) || phase < 1 || player == 0 || rootOwner == 0) return;
            if (cancelledJobs.Contains(token)) return;
            ZDO rootZdo = ZDOMan.instance?.GetZDO(rootId), zdo = ZDOMan.instance?.GetZDO(id);
            ZNetView rootView = LoadedView(rootZdo), view = LoadedView(zdo);
            BridgeFrame frame = rootView ? rootView.GetComponent<BridgeFrame>() : null;
            // The stored token on the root must equal this job's token, and the root owner must be
            // the one the server recorded. A lock from another job or an ownership change refuses
            // the part.
            if (!frame || !view || !view.IsOwner() || !view.IsValid() || rootZdo.GetOwner() != rootOwner || frame.Creator != player || frame.Moving || !frame.Dismantling || rootZdo.GetString("dpb_remove_ticket") != token)
            { Ack(token, phase, false, "A piece or its owner became unavailable. Remaining blocks were kept."); return; }
            // For the root, any surviving member blocks its removal, so the base goes last. For a
            // piece, it must still carry the frame's key.
            bool membershipChanged = id == rootId ? frame.Members.Any(m => m)
                : zdo.GetString("dpb_bridge") != frame.Key;
            if (membershipChanged)
            { Ack(token, phase, false, "The bridge's attached blocks changed. Remaining blocks and base were kept."); return; }
            Piece piece = view.GetComponent<Piece>(); WearNTear wear = view.GetComponent<WearNTear>();
            if (!piece || !wear || !CanDismantle(piece) || view.GetComponentsInChildren<Container>().Any(c => c.IsInUse()))
            { Ack(token, phase, false, "A block is protected or its container is open. Remaining blocks were kept."); return; }
            // A second request for the same part in the same job returns with no acknowledgement,
            // so the server's deadline handles it.
            string ticket = token + ":" + id.ToString(); if (!removedTickets.Add(ticket)) return;
            wear.Remove(false); Ack(token, phase, true, "");
        }
        catch (Exception error) { if (token.Length > 0 && phase >= 1) Ack(token, phase, false, "Native removal did not complete. Remaining blocks were kept."); Jotunn.Logger.LogWarning("Bridge owner removal: " + error.GetBaseException().Message); }
    }
    /// <summary>
    /// Server side. Only replies that the sequence accepts for the current sender, token and phase
    /// are acted on.
    /// </summary>
    private void OnRemoteAck(long sender, string token, int phase, bool ok, string reason)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
        Removal removal = removals.FirstOrDefault(r => r.Sequence.Token == token); if (removal is null || !removal.Sequence.AcceptReply(sender, token, phase)) return;
        // A refusal stops the job. The owner's reason is relayed only if it is non-empty and at
        // most 500 characters.
        if (!ok) { StopRemoval(removal, !string.IsNullOrEmpty(reason) && reason.Length <= 500 ? reason : "The owner refused dismantling; remaining blocks were kept."); return; }
        // Only a successful phase 0 changes state here. Part progress is detected in
        // TickRemoteRemoval by the target vanishing from the world.
        if (phase == 0) removal.Sequence.BeginAcknowledged(sender, token, phase);
    }
    /// <summary>
    /// Server side. Refuses a root that has no key, no owner or a running job, more than 3000
    /// pieces, or any block outside the player's ward access. Otherwise it builds the sequence and
    /// sends the confirmed ID list to the root owner.
    /// </summary>
    private void StartRemoteRemoval(Scan scan, ZDO root, List<ZDO> members)
    {
        if (string.IsNullOrEmpty(root.GetString("dpb_key"))) { Tell(scan.Sender, "The bridge is still initializing. Wait a moment, then refresh."); return; }
        if (root.GetOwner() == 0) { Tell(scan.Sender, "Visit the bridge so its owner can prepare dismantling."); return; }
        if (removals.Any(r => r.Id == root.m_uid)) { Tell(scan.Sender, "This bridge is already being dismantled."); return; }
        if (members.Count > 3000) { Tell(scan.Sender, "This bridge exceeds the supported dismantling count. No blocks were removed."); return; }
        foreach (ZDO zdo in members.Concat(new[] { root })) if (!DynamicMotionShared.SavedMotionWorld.WardAllows(zdo.GetPosition(), scan.Player)) { Tell(scan.Sender, "You need ward access to every block and the bridge base before dismantling."); return; }
        DynamicMotionShared.MotionRemovalSequence sequence = new(Guid.NewGuid().ToString("N"), root.GetOwner(), root.m_uid, members.Select(z => z.m_uid));
        Removal removal = new() { Sender = scan.Sender, Player = scan.Player, Id = root.m_uid, Key = root.GetString("dpb_key"), Pieces = members.Select(z => z.m_uid).ToList(), Sequence = sequence };
        // The owner has 15 seconds to confirm preparation before TickRemoteRemoval stops the job.
        removals.Add(removal); sequence.Schedule(root.GetOwner()); removal.Deadline = Time.unscaledTime + 15f;
        ZPackage prepare = new(); prepare.Write(sequence.Token); prepare.Write(scan.Player); prepare.Write(root.m_uid); prepare.Write(members.Count);
        foreach (ZDO zdo in members) prepare.Write(zdo.m_uid);
        Tell(scan.Sender, "Checking the loaded bridge with its owner before dismantling…");
        registered.InvokeRoutedRPC(root.GetOwner(), BeginRemote, prepare);
    }
    /// <summary>
    /// Advances one job per frame. It finishes when the root is gone with no pieces left, waits for
    /// the phase 0 confirmation and the saved lock, polls a pending part until it vanishes, and
    /// otherwise re-validates before sending the next part.
    /// </summary>
    private void TickRemoteRemoval(Removal removal)
    {
        DynamicMotionShared.MotionRemovalSequence seq = removal.Sequence;
        ZDO root = world.GetZDO(removal.Id);
        if (root is null || !root.IsValid())
        {
            // The root is removed last, so a missing root with surviving pieces counts as a
            // failure, not a success.
            if (removal.Pieces.Any(id => world.GetZDO(id)?.IsValid() ?? false)) { StopRemoval(removal, "The base disappeared before all blocks were removed. Remaining blocks were kept."); return; }
            // On success the owner is still sent a cancel, which drops its local job, and the
            // sender gets a fresh list.
            removals.Remove(removal); completedRefreshes.Add(removal.Sender); registered.InvokeRoutedRPC(seq.RootOwner, CancelRemote, seq.Token, removal.Id);
            Tell(removal.Sender, "Bridge dismantled. Updating your bridges…"); return;
        }
        if (root.GetLong(ZDOVars.s_creator) != removal.Player || !seq.CheckOwner(root.GetOwner())) { StopRemoval(removal, "The bridge owner changed. Remaining blocks and base were kept; refresh before retrying."); return; }
        // Renews the owner's 60-second lease every 5 seconds for as long as the job runs.
        if (Time.unscaledTime > removal.NextTouch) { removal.NextTouch = Time.unscaledTime + 5f; registered.InvokeRoutedRPC(seq.RootOwner, TouchRemote, seq.Token); }
        if (!seq.Begun) { if (Time.unscaledTime > removal.Deadline) StopRemoval(removal, "The bridge owner did not confirm readiness. No removal was retried."); return; }
        // The root must show "dpb_removing" set and this job's token, which the owner writes in
        // OnRemoteBegin.
        if (!root.GetBool("dpb_removing") || root.GetString("dpb_remove_ticket") != seq.Token) { if (Time.unscaledTime > removal.Deadline) StopRemoval(removal, "The dismantling lock was not saved. Remaining blocks were kept."); return; }
        ZDO target = world.GetZDO(seq.Current);
        if (seq.Waiting)
        {
            // The pending target is gone, so it is recorded as removed and the next part gets a
            // fresh 15-second deadline.
            if (target is null || !target.IsValid()) { seq.ObserveRemoved(seq.Current); removal.Deadline = Time.unscaledTime + 15f; return; }
            if (Time.unscaledTime > removal.Deadline) StopRemoval(removal, "A block did not finish dismantling. Remaining blocks and base were kept; no removal was retried.");
            return;
        }
        Dictionary<ZDOID, ZDO> live = DynamicMotionShared.SavedMotionWorld.ObjectsById;
        // The set of valid live objects still carrying the bridge key must equal the sequence's
        // remaining IDs. Any added or lost block stops the job.
        if (live is null || !seq.MatchesRemaining(live.Values.Where(z => z is not null && z.IsValid() && z.GetString("dpb_bridge") == removal.Key).Select(z => z.m_uid)))
        { StopRemoval(removal, "The bridge's saved blocks changed. Remaining blocks and base were kept."); return; }
        if (target is null || !target.IsValid()) { StopRemoval(removal, "A block disappeared before its removal was scheduled. Refresh before retrying."); return; }
        if (!DynamicMotionShared.SavedMotionWorld.WardAllows(root.GetPosition(), removal.Player) || !DynamicMotionShared.SavedMotionWorld.WardAllows(target.GetPosition(), removal.Player)) { StopRemoval(removal, "Ward access changed. Remaining blocks and base were kept."); return; }
        // A false result from Schedule stops the job.
        if (!seq.Schedule(target.GetOwner())) { StopRemoval(removal, "A piece owner is unavailable. Remaining blocks were kept."); return; }
        ZPackage package = new();
        package.Write(seq.Token); package.Write(seq.Phase); package.Write(removal.Player); package.Write(seq.RootOwner); package.Write(root.m_uid); package.Write(target.m_uid);
        removal.Deadline = Time.unscaledTime + 15f;
        registered.InvokeRoutedRPC(target.GetOwner(), PartRemote, package);
    }
    private void StopRemoval(Removal removal, string reason)
    {
        removals.Remove(removal); CancelRemoteRemoval(removal); Tell(removal.Sender, reason);
    }
    /// <summary>
    /// Stops the sequence and sends a cancel to the recorded root owner. It also sends one to the
    /// current root owner if that is a different, non-zero peer, then queues a list refresh for the
    /// sender.
    /// </summary>
    private void CancelRemoteRemoval(Removal removal)
    {
        removal.Sequence.Stop(); registered.InvokeRoutedRPC(removal.Sequence.RootOwner, CancelRemote, removal.Sequence.Token, removal.Id);
        ZDO root = world.GetZDO(removal.Id);
        if (root is not null && root.IsValid() && root.GetOwner() != removal.Sequence.RootOwner && root.GetOwner() != 0)
            registered.InvokeRoutedRPC(root.GetOwner(), CancelRemote, removal.Sequence.Token, removal.Id);
        completedRefreshes.Add(removal.Sender);
    }
    /// <summary>
    /// State for one multi-frame scan. Cursor indexes Snapshot, and ConfirmedCount keeps -1 for
    /// list requests.
    /// </summary>
    private sealed class Scan { internal long Sender, Player; internal int Cursor, ConfirmedCount = -1; internal ZDOID DeleteId; internal ZDO[] Snapshot; internal readonly List<ZDO> Bridges = new(); internal readonly Dictionary<string, List<ZDO>> Members = new(); }
    /// <summary>
    /// Server-side dismantling job. Deadline bounds each wait, and NextTouch paces the lease
    /// renewals.
    /// </summary>
    private sealed class Removal { internal long Sender, Player; internal ZDOID Id; internal string Key; internal List<ZDOID> Pieces; internal DynamicMotionShared.MotionRemovalSequence Sequence; internal float Deadline, NextTouch; }
}
