/*
 * Runs the in-game window for editing one bridge frame, configuring one bridge button, or listing
 * the player's bridges, and keeps that window in step with the world each frame. Update either
 * opens the window on the editor or management key, or, while it is open, sends queued edits
 * through FlushPending, rebuilds the page when PageSignature changes, and runs the per-frame
 * refresher closures that the page builders registered. Build destroys and recreates the whole
 * panel; each page builder stacks rows through Row, which advances rowY. Slider and choice edits
 * change only the local draft and set a pending flag, so the drawn deck updates at once while
 * sending is throttled. A sent config is held in awaitedConfig until the bridge reports the same
 * text back, or the draft is abandoned. The nested Schematic draws a side view of the draft at any
 * progress.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DynamicMotionShared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DynamicBridges
{
    /// <summary>
    /// A single window component: Awake publishes it as Instance, and all window state lives in
    /// instance fields that Close resets, so one bridge or button is edited at a time.
    /// </summary>
    public sealed class BridgeEditor : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recently created component wins; the static OpenRegistry
        /// entry point reaches the window through it.
        /// </summary>
        internal static BridgeEditor Instance { get; private set; }
        /// <summary>
        /// True only when a component exists and still holds a live panel; Unity's overloaded bool
        /// test makes a destroyed panel count as closed, so IsOpen turns false the moment Close or
        /// a rebuild destroys it.
        /// </summary>
        internal static bool IsOpen => Instance && Instance.panel;

        // Set the instant the window closes, so clicking its own close button doesn't also
        // fire build/place on the bridge or world object underneath this frame.
        internal static int ClosedFrame = -1;

        /// <summary>
        /// Tab ids. The switch in Build sends every id it doesn't list to BuildBridge, so
        /// PageBridge is also the fallback page. PageButton stands apart from the bridge tabs
        /// because a button window never shows them.
        /// </summary>
        private const int PageBridge = 0, PageShape = 1, PageMotion = 2, PageSettings = 3,
                          PageHelp = 4, PageYours = 5, PageCollision = 6, PageButton = 10;

        /// <summary>
        /// Gold outlines the icon frame, the confirmation box and the highlighted action buttons;
        /// Warning colours caution text.
        /// </summary>
        private static readonly Color Gold = new Color(0.72f, 0.52f, 0.24f, 0.96f);
        private static readonly Color Beige = new Color(0.9f, 0.88f, 0.84f, 1f);
        private static readonly Color Amber = new Color(1f, 0.83f, 0.49f, 1f);
        private static readonly Color Warning = new Color(1f, 0.62f, 0.38f, 1f);
        /// <summary>
        /// LinkA and LinkB alternate by link index in LinkRow, so neighbouring links always get
        /// different colour swatches.
        /// </summary>
        private static readonly Color LinkA = new Color(0.30f, 0.58f, 1f, 1f);
        private static readonly Color LinkB = new Color(0.20f, 0.80f, 0.86f, 1f);

        // Side view of the deck at a given progress, with the fully open pose drawn faintly
        // behind it, so the sliders are concrete instead of abstract.
        private sealed class Schematic
        {
            /// <summary>
            /// Root rectangle of the drawing; every strip is parented to it, and Draw returns early
            /// once it has been destroyed along with its page.
            /// </summary>
            private readonly RectTransform area;
            /// <summary>
            /// Pixel size of the drawing, used to fit the whole sweep inside it with a 20 px margin
            /// on each side.
            /// </summary>
            private readonly float width;
            private readonly float height;
            private static readonly Color Deck = new Color(0.55f, 0.8f, 1f, 1f);
            private static readonly Color Ghost = new Color(0.55f, 0.8f, 1f, 0.28f);
            private static readonly Color HingeColour = new Color(1f, 0.62f, 0.18f, 1f);
            private static readonly Color ArrowColour = new Color(1f, 0.78f, 0.35f, 0.95f);

            /// <summary>
            /// Thin strip that Draw moves up or down so it always sits just under the bridge's
            /// local height of zero.
            /// </summary>
            private RectTransform ground;
            private Text legend;
            /// <summary>
            /// Strip pools grow to the largest segment count ever drawn and never shrink; Draw
            /// hides the surplus, so switching between configs with different link counts reuses
            /// objects instead of creating new ones every frame.
            /// </summary>
            private readonly List<RectTransform> bars = new List<RectTransform>();
            private readonly List<RectTransform> ghosts = new List<RectTransform>();
            private readonly List<RectTransform> dots = new List<RectTransform>();
            private readonly List<RectTransform> shafts = new List<RectTransform>();
            /// <summary>
            /// Each arrow has two head strokes, so headA and headB always grow together and share
            /// indices with shafts.
            /// </summary>
            private readonly List<RectTransform> headA = new List<RectTransform>();
            private readonly List<RectTransform> headB = new List<RectTransform>();

            /// <summary>
            /// Every image it creates has raycastTarget off, so the drawing never swallows clicks
            /// meant for the rows around it. The legend is pinned near the bottom edge: with a
            /// height of 146 it sits at -73 + 9 = -64.
            /// </summary>
            internal Schematic(Transform parent, Vector2 position, float width, float height)
            {
                this.width = width; this.height = height;
                // Dark backing block the size of the drawing; all later strips are children of it.
                GameObject panel = UiFactory.Block("BridgeSchematic", parent, position, width, height, new Color(0.03f, 0.05f, 0.08f, 0.92f));
                panel.GetComponent<Image>().raycastTarget = false;
                area = panel.GetComponent<RectTransform>();
                ground = UiFactory.Block("Ground", panel.transform, Vector2.zero, width - 20f, 2f, new Color(0.45f, 0.75f, 1f, 0.35f)).GetComponent<RectTransform>();
                ground.GetComponent<Image>().raycastTarget = false;
                legend = UiFactory.Label("faint = fully open   gold arrow = opening direction", panel.transform,
                    new Vector2(0f, -height * 0.5f + 9f), width - 12f, 16f, 11, TextAnchor.MiddleRight,
                    new Color(0.7f, 0.78f, 0.86f, 0.8f), false);
                legend.raycastTarget = false;
            }

            /// <summary>
            /// Creates a strip 10 px long with the given thickness; Place later sets its real
            /// length, position and angle.
            /// </summary>
            private RectTransform NewBar(string name, Color colour, float thickness)
            {
                RectTransform bar = UiFactory.Block(name, area, Vector2.zero, 10f, thickness, colour).GetComponent<RectTransform>();
                bar.GetComponent<Image>().raycastTarget = false;
                return bar;
            }

            /// <summary>
            /// Stretches a strip between two points: centred on their midpoint, as long as their
            /// distance (at least 2 px, so a zero-length span still shows) and rotated by atan2.
            /// For a = (0, 0) and b = (30, 40) the strip is centred at (15, 20), 50 px long and
            /// turned about 53°.
            /// </summary>
            private static void Place(RectTransform bar, Vector2 a, Vector2 b)
            {
                Vector2 d = b - a;
                bar.anchoredPosition = (a + b) * 0.5f;
                bar.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(2f, d.magnitude));
                bar.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            }

            // The end(s) of the deck that move the most, so the arrows point somewhere:
            // a lift its deck, a double bridge each leaf's meeting end, the others their
            // outer end.
            private static List<KeyValuePair<int, float>> Tips(BridgeConfig c)
            {
                // Returns pairs of segment index and local z on that segment. A vertical lift has
                // one tip at z = 0 on the segment SegmentAt finds there; a double drawbridge has
                // two, the far end of the last link before the split and the near end of the first
                // link after it; other types use the outer end of the last link when Sign is
                // positive, otherwise the start of link 0.
                List<KeyValuePair<int, float>> tips = new List<KeyValuePair<int, float>>();
                int n = c.SegmentCount;
                if (c.Type == BridgeType.VerticalLift)
                {
                    tips.Add(new KeyValuePair<int, float>(BridgeGeometry.SegmentAt(c, 0f), 0f));
                    return tips;
                }
                if (c.Type == BridgeType.DrawDouble)
                {
                    // Relies on SplitAfter being at least 1 and below the link count; SetLinkCount
                    // clamps it to 1 .. Segments - 1 whenever the count changes.
                    BridgeGeometry.SegmentRange(c, c.SplitAfter - 1, out float from, out float to);
                    tips.Add(new KeyValuePair<int, float>(c.SplitAfter - 1, to));
                    BridgeGeometry.SegmentRange(c, c.SplitAfter, out from, out to);
                    tips.Add(new KeyValuePair<int, float>(c.SplitAfter, from));
                    return tips;
                }
                int far = c.Sign > 0f ? n - 1 : 0;
                BridgeGeometry.SegmentRange(c, far, out float f, out float t);
                tips.Add(new KeyValuePair<int, float>(far, c.Sign > 0f ? t : f));
                return tips;
            }

            /// <summary>
            /// Redraws every strip for config c at progress, where 1 is the fully open pose used
            /// for the faint copies. Called every frame by a refresher, so all work is
            /// repositioning pooled strips.
            /// </summary>
            internal void Draw(BridgeConfig c, float progress)
            {
                // The refresher that calls this can run after the page's objects are destroyed;
                // Unity's bool test on area stops that.
                if (!area) return;
                int n = c.SegmentCount;
                while (ghosts.Count < n) ghosts.Add(NewBar("OpenGhost", Ghost, 4f));
                while (bars.Count < n) bars.Add(NewBar("Segment", Deck, 6f));
                while (dots.Count < n) dots.Add(NewBar("Hinge", HingeColour, 8f));
                // Loops over the whole pool, not just n, so strips left over from a config with
                // more links are hidden.
                for (int i = 0; i < bars.Count; i++)
                {
                    bool active = i < n;
                    bars[i].gameObject.SetActive(active);
                    ghosts[i].gameObject.SetActive(active);
                    dots[i].gameObject.SetActive(active);
                }

                // Bounds of the whole sweep, so the frame never clips and stays still.
                float minZ = c.ZStart, maxZ = c.ZEnd, minY = -0.5f, maxY = 0.5f;
                // Samples both ends of every segment at five progress values and widens the bounds
                // to hold them. Because the bounds depend on the config alone, the scale and
                // centre stay fixed while progress changes, and the drawing doesn't jump as the
                // bridge moves.
                foreach (float q in new[] { 0f, 0.25f, 0.5f, 0.75f, 1f })
                    for (int i = 0; i < n; i++)
                    {
                        BridgeGeometry.SegmentRange(c, i, out float f, out float t);
                        SegmentPose p = BridgeGeometry.Pose(c, i, q);
                        foreach (float end in new[] { f, t })
                        {
                            // Only z and y of the posed point are used: the side view plots
                            // distance along the bridge horizontally and height vertically,
                            // ignoring sideways x.
                            Vector3 s = p.Apply(new Vector3(0f, 0f, end));
                            minZ = Mathf.Min(minZ, s.z); maxZ = Mathf.Max(maxZ, s.z);
                            minY = Mathf.Min(minY, s.y); maxY = Mathf.Max(maxY, s.y);
                        }
                    }
                // One uniform scale fits the sweep into the drawing minus 40 px each way; Max(0.1)
                // avoids dividing by zero. For a 400 × 146 drawing with 10 m of span and 2 m of
                // height: 360 / 10 = 36 and 106 / 2 = 53 px per metre, so 36 is used.
                float scale = Mathf.Min((width - 40f) / Mathf.Max(0.1f, maxZ - minZ), (height - 40f) / Mathf.Max(0.1f, maxY - minY));
                Vector2 centre = new Vector2((minZ + maxZ) * 0.5f, (minY + maxY) * 0.5f);
                // Places the bounds' centre at the drawing's centre and lifts everything 6 px,
                // leaving room for the legend underneath.
                Func<Vector3, Vector2> map = p => new Vector2((p.z - centre.x) * scale, (p.y - centre.y) * scale + 6f);
                // The ground strip goes 4 px below where the bridge's local origin maps to.
                if (ground) ground.anchoredPosition = new Vector2(0f, map(Vector3.zero).y - 4f);

                for (int i = 0; i < n; i++)
                {
                    BridgeGeometry.SegmentRange(c, i, out float f, out float t);
                    // The faint open pose is placed before the current pose, each from the same
                    // segment end points.
                    SegmentPose open = BridgeGeometry.Pose(c, i, 1f);
                    Place(ghosts[i], map(open.Apply(new Vector3(0f, 0f, f))), map(open.Apply(new Vector3(0f, 0f, t))));
                    SegmentPose now = BridgeGeometry.Pose(c, i, progress);
                    Vector2 a = map(now.Apply(new Vector3(0f, 0f, f)));
                    Vector2 b = map(now.Apply(new Vector3(0f, 0f, t)));
                    Place(bars[i], a, b);
                    // HingeLine says whether this segment has a hinge and where along z; without
                    // one the dot is hidden, so the fallback position a is never seen.
                    bool hinged = BridgeGeometry.HingeLine(c, i, out float at);
                    dots[i].anchoredPosition = hinged ? map(now.Apply(new Vector3(0f, 0f, at))) : a;
                    // NewBar made the dot 10 × 8; forcing width 8 and no rotation keeps it an
                    // upright square, since Place isn't used for dots.
                    dots[i].SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 8f);
                    dots[i].localRotation = Quaternion.identity;
                    dots[i].gameObject.SetActive(hinged);
                }

                // Which way it opens. Each arrow starts at the tip of the opening (at a real
                // pose, so fold types show their arc) and points out to where it ends up.
                List<KeyValuePair<int, float>> tips = Tips(c);
                while (shafts.Count < tips.Count) shafts.Add(NewBar("ArrowShaft", ArrowColour, 3f));
                while (headA.Count < tips.Count) { headA.Add(NewBar("ArrowHeadA", ArrowColour, 3f)); headB.Add(NewBar("ArrowHeadB", ArrowColour, 3f)); }
                for (int i = 0; i < shafts.Count; i++)
                {
                    bool shown = i < tips.Count;
                    shafts[i].gameObject.SetActive(shown);
                    headA[i].gameObject.SetActive(shown);
                    headB[i].gameObject.SetActive(shown);
                }
                for (int k = 0; k < tips.Count; k++)
                {
                    int i = tips[k].Key;
                    Vector3 at = new Vector3(0f, 0f, tips[k].Value);
                    // Sets the stretch of the trip each arrow measures. A retractable bridge with
                    // a drop above 0.01 measures from 0.35 to 0.8 progress; everything else from
                    // 0.04 to 0.49. The point is posed at both ends of the window and the arrow
                    // points from the first position to the second.
                    float from = c.Type == BridgeType.Retractable && c.Drop > 0.01f ? 0.35f : 0.04f;
                    float to = Mathf.Min(1f, from + 0.45f);
                    Vector2 origin = map(BridgeGeometry.Pose(c, i, from).Apply(at));
                    Vector2 delta = map(BridgeGeometry.Pose(c, i, to).Apply(at)) - origin;
                    // If the tip travels less than 2 px in that window (squared length below 4)
                    // the direction would be meaningless, so this arrow is hidden.
                    if (delta.sqrMagnitude < 4f) { shafts[k].gameObject.SetActive(false); headA[k].gameObject.SetActive(false); headB[k].gameObject.SetActive(false); continue; }
                    Vector2 dir = delta.normalized;
                    Vector2 start = origin + dir * 6f;
                    // The arrow starts 6 px off the tip and is 26 to 46 px long whatever the real
                    // travel, so it shows direction, not distance.
                    Vector2 end = start + dir * Mathf.Clamp(delta.magnitude, 26f, 46f);
                    Place(shafts[k], start, end);
                    // The head strokes run 9 px back from the point, rotated 35° either side of
                    // the shaft.
                    Vector2 back = -dir * 9f;
                    Place(headA[k], end, end + (Vector2)(Quaternion.Euler(0f, 0f, 35f) * back));
                    Place(headB[k], end, end + (Vector2)(Quaternion.Euler(0f, 0f, -35f) * back));
                    // Above the leaf, below the labels and the legend.
                    shafts[k].SetAsLastSibling(); headA[k].SetAsLastSibling(); headB[k].SetAsLastSibling();
                }
            }
        }

        /// <summary>
        /// Closures that page builders register to update their widgets; Update runs them every
        /// frame. They capture widgets of the current panel, so Build and Close clear the list
        /// before that panel goes.
        /// </summary>
        private readonly List<Action> refreshers = new List<Action>();

        private GameObject panel;
        private GameObject opacityChrome;
        /// <summary>
        /// Current tab id, one of the Page constants.
        /// </summary>
        private int page;
        /// <summary>
        /// True when the window was opened on a BridgeButton; decides the tab set, the title and
        /// how PageSignature is built.
        /// </summary>
        private bool buttonMode;
        /// <summary>
        /// The PageSignature the current page was built from; Update rebuilds when they differ, and
        /// FlushPending clears it to force a rebuild.
        /// </summary>
        private string pageSignature = "";
        private BridgeFrame bridge;
        private BridgeButton button;
        private RectTransform content;
        private ScrollRect pageScroll;
        private Text status;
        private Text summary;
        /// <summary>
        /// Dismantle confirmation overlay; while it exists Update handles only Escape for it and
        /// skips refreshing and sending.
        /// </summary>
        private GameObject confirmation;
        /// <summary>
        /// Running top offset inside the scroll content: Build resets it, Row reads it and moves it
        /// past each row, and the final value sets the content height.
        /// </summary>
        private float rowY;
        /// <summary>
        /// Marks that Open blocked game input and changed the cursor, so Close undoes that only
        /// once.
        /// </summary>
        private bool inputBlocked;
        private bool cursorWasVisible;
        private CursorLockMode cursorWasLocked;

        // Draft of the numeric settings: edited live (the deck redraws at once) and sent
        // while it stays still. Anything the player does not touch stays untouched.
        private BridgeConfig draft;
        /// <summary>
        /// Set by every config edit; FlushPending clears it when it sends the draft.
        /// </summary>
        private bool pendingConfig;
        /// <summary>
        /// Set by move, turn and rotate edits; FlushPending clears it when it sends moveOffset and
        /// moveYaw.
        /// </summary>
        private bool pendingOffset;
        // The config this draft was built from, and the text the server confirmed most
        // recently: stale responses to earlier clicks are ignored rather than reverting
        // the player's next change.
        private string draftBaseText = "";
        /// <summary>
        /// Serialized config last sent and not yet seen on the bridge; null when nothing is
        /// outstanding. While set, Build keeps the draft instead of reloading it from the bridge.
        /// </summary>
        private string awaitedConfig;
        /// <summary>
        /// Unscaled time after which an unconfirmed send is given up; FlushPending sets it 5 s
        /// after sending.
        /// </summary>
        private float configDeadline;
        /// <summary>
        /// Anchor offset and yaw being edited on the SHAPE page, in the bridge's parent axes;
        /// BuildShape reloads them from the bridge unless an unsent change is waiting.
        /// </summary>
        private Vector3 moveOffset;
        private float moveYaw;
        /// <summary>
        /// Earliest unscaled time for the next non-forced send, 0.2 s after the last.
        /// </summary>
        private float nextSend;
        /// <summary>
        /// Progress shown by the MOTION preview when it isn't following the bridge; previewLive
        /// chooses between this and the bridge's own progress.
        /// </summary>
        private float previewProgress = 1f;
        private bool previewLive = true;

        private void Awake()
        {
            // Also subscribes to bridge messages; OnDestroy removes the handler so the event
            // doesn't hold a destroyed component.
            Instance = this;
            BridgeFrame.OnMessage += ShowMessage;
        }

        private void OnDestroy()
        {
            // Close also restores the cursor and game input if the component goes while the window
            // is open.
            BridgeFrame.OnMessage -= ShowMessage;
            Close();
        }

        // Feedback lands in this window instead of vanishing under it, whatever tab the
        // player is on or whether the window has just been rebuilt.
        private void ShowMessage(BridgeFrame from, string text)
        {
            // Shows the message in the status line only when it comes from the bridge being edited
            // and the window exists; anything else goes to the centre of the screen.
            if (panel && status && from == bridge) status.text = text;
            else Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }

        /// <summary>
        /// True when the hovered object is a bridge button or belongs to a bridge frame, but never
        /// for something MotionEditorInput treats as a storage target.
        /// </summary>
        internal static bool Claims(GameObject hover) => hover && !DynamicMotionShared.MotionEditorInput.StorageTarget(hover)
            && (hover.GetComponentInParent<BridgeButton>() || BridgeFrame.FindFrom(hover));

        private void Update()
        {
            // A headless instance has no GUI, so nothing here runs there.
            if (GUIManager.IsHeadless()) return;

            // The management hot key may arrive while another Platforms window is open. It
            // is still a separate entry point, so closing that window is intentional.
            if (BridgesPlugin.ManagementAction?.Consume() == true)
            {
                // Consume returns a nullable bool, so "== true" also covers a missing action.
                // Other shared editor windows are closed first, then the registry opens only if
                // nothing else is busy and the game isn't paused or showing another screen.
                DynamicMotionShared.MotionEditorInput.CloseConfigurationManager();
                if (!DynamicMotionShared.MotionEditorInput.PlatformWindowBusy && Player.m_localPlayer
                    && Time.timeScale > 0f && !InventoryGui.IsVisible() && !Menu.IsVisible()
                    && !TextInput.IsVisible() && !Console.IsVisible() && GUIManager.CustomGUIFront)
                    OpenRegistry();
                else Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    "Close the current window, then check Open Your Bridges again.");
                // Returning here keeps the same frame from also treating the editor key below.
                return;
            }

            if (panel)
            {
                // Escape with a confirmation open closes only the confirmation; the return stops
                // the same key press from closing the whole window too.
                if (confirmation && Input.GetKeyDown(KeyCode.Escape)) { Destroy(confirmation); confirmation = null; return; }
                // While a text field has focus the editor key is typed into it rather than closing
                // the window.
                bool typing = panel.GetComponentsInChildren<InputField>().Any(f => f.isFocused);
                // Registry, settings and help pages stay open without a target; every other page
                // needs its bridge or button to stay valid, so the window closes by itself when
                // the target unloads or is removed.
                bool editing = (page == PageYours || page == PageSettings || page == PageHelp) || (buttonMode ? (button && button.Valid) : (bridge && bridge.Valid));
                if (!editing || !Player.m_localPlayer || Input.GetKeyDown(KeyCode.Escape)
                    || (!typing && Input.GetKeyDown(BridgesPlugin.EditorKey)))
                {
                    Close();
                    return;
                }
                // Nothing is sent, rebuilt or refreshed while the confirmation overlay is up.
                if (confirmation) return;
                FlushPending();
                // Rebuilding is held back while typing or while the mouse button is down, so a
                // text entry or slider drag isn't destroyed mid-edit; the rebuild keeps the scroll
                // position.
                if (!typing && !Input.GetMouseButton(0) && PageSignature() != pageSignature)
                {
                    Build(true);
                    return;
                }
                // Refreshers run after FlushPending, so widgets show the state after any send this
                // frame.
                foreach (Action refresh in refreshers) refresh();
                RefreshSummary();
                return;
            }

            // Opening needs the editor key on a frame with a local player, no other shared window
            // busy, the game unpaused and none of the game's own screens in front.
            if (!Input.GetKeyDown(BridgesPlugin.EditorKey) || DynamicMotionShared.MotionEditorInput.PlatformWindowBusy
                || !Player.m_localPlayer || Time.timeScale <= 0f || InventoryGui.IsVisible() || Menu.IsVisible()
                || TextInput.IsVisible() || Console.IsVisible() || !GUIManager.CustomGUIFront)
                return;
            GameObject hover = Player.m_localPlayer.GetHoverObject();
            if (!hover || DynamicMotionShared.MotionEditorInput.StorageTarget(hover)) return;
            // A hovered bridge button is checked before the frame, so looking at a button opens
            // the button page rather than its bridge.
            BridgeButton linked = hover.GetComponentInParent<BridgeButton>();
            if (linked && linked.Valid)
            {
                // A button that the player may not configure only shows a centre message.
                if (linked.CanConfigure) Open(null, linked, PageButton);
                else Player.m_localPlayer.Message(MessageHud.MessageType.Center, "This bridge is locked by its builder.");
                return;
            }
            BridgeFrame target = BridgeFrame.FindFrom(hover);
            if (target && target.Valid) Open(target, null, PageBridge);
        }

        // Opens the window with the list of bridges shown, for the management button: there
        // is no bridge (or necessarily any hover) to aim at.
        internal static void OpenRegistry()
        {
            // Does nothing when the component is missing or a window is already open.
            if (!Instance || IsOpen) return;
            Instance.Open(null, null, PageYours);
        }

        // The window was reached from outside any bridge or button.
        private bool RegistryMode => !buttonMode && !bridge;

        private void Open(BridgeFrame targetBridge, BridgeButton targetButton, int startPage)
        {
            bridge = targetBridge;
            button = targetButton;
            // Unity's implicit bool conversion makes buttonMode true only for a live button.
            buttonMode = targetButton;
            page = startPage;
            // The draft is loaded only for a bridge; previewProgress and previewLive are reset so
            // the MOTION preview starts out following the bridge.
            if (bridge)
            {
                draft = bridge.Config.Clamped();
                previewProgress = 1f;
                previewLive = true;
            }
            if (page == PageYours) BridgeRegistry.Refresh();
            // The cursor state is saved before it is freed, so Close can put it back as it was.
            cursorWasVisible = Cursor.visible;
            cursorWasLocked = Cursor.lockState;
            GUIManager.BlockInput(true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            inputBlocked = true;
            // If building the page throws, the error is logged and Close releases the input block,
            // so the game isn't left with a freed cursor and no window.
            try { Build(); }
            catch (Exception error)
            {
                Jotunn.Logger.LogError("Bridge Editor failed to open: " + error);
                Close();
            }
        }

        private void Close()
        {
            // ClosedFrame is set only when a window actually existed.
            if (panel) ClosedFrame = Time.frameCount;
            // Forced flush happens while bridge is still set, so queued edits are sent before the
            // references are cleared.
            FlushPending(true);
            if (panel) { panel.SetActive(false); Destroy(panel); }
            if (inputBlocked)
            {
                GUIManager.BlockInput(false);
                Cursor.visible = cursorWasVisible;
                Cursor.lockState = cursorWasLocked;
                inputBlocked = false;
            }
            // Resetting awaitedConfig and both pending flags means the next Open starts by
            // reloading the draft from the bridge. imageAlpha is cleared because its images
            // belonged to the destroyed panel.
            panel = null; confirmation = null; bridge = null; button = null; awaitedConfig = null;
            pendingConfig = pendingOffset = false; refreshers.Clear(); imageAlpha.Clear();
        }

        // Type, size and segments change only in build mode while the bridge is closed.
        private bool StructureEditable => bridge && bridge.BuildMode && bridge.Closed && bridge.LocalCanEdit;

        // The open pose changes only while the bridge is closed.
        private bool PoseEditable => bridge && bridge.Closed && bridge.LocalCanEdit;

        // The tab plus everything that decides its contents, so the page is rebuilt when
        // any of it changes.
        private string PageSignature()
        {
            // The registry page depends only on the registry's revision and how the window was
            // reached.
            if (page == PageYours)
                return "yours|" + BridgeRegistry.Revision + "|" + RegistryMode + "|" + buttonMode;
            if (buttonMode)
            {
                BridgeFrame linked = button ? button.Bridge : null;
                // Button pages also change with the number of loaded frames, since that changes
                // which bridges the dropdown offers.
                return page + "|" + (button ? button.BridgeKey + button.Mode : "") + "|" + BridgeFrame.Loaded.Count
                    + "|" + (linked ? linked.BridgeName + linked.Locked : "") + "|" + (button && button.CanConfigure) + "|" + PlatformLimits.CanEdit;
            }
            // Registry, settings or help tabs with no target only change with the tab and the
            // editing permission.
            if (!bridge) return page + "|" + PlatformLimits.CanEdit;
            // For a bridge, the draft's type, retract mode, segment count, equal-links flag and
            // walls decide which rows exist or are enabled, and the serialized config makes any
            // change arriving from the bridge rebuild the page. The wall flags are concatenated as
            // text, for example "TrueFalse".
            return page + "|" + (int)draft.Type + "|" + draft.RetractMode + "|" + bridge.BuildMode + "|" + bridge.Closed + "|" + bridge.Moving + "|" + bridge.BridgeName
                + "|" + bridge.LocalCanEdit + "|" + bridge.LocalIsCreator + "|" + bridge.Access
                + "|" + (bridge.Members.Count > 0) + "|" + PlatformLimits.CanEdit + "|" + bridge.Config.SegmentCount + "|" + draft.Segments
                + "|" + draft.EqualLinks + "|" + bridge.Config.Serialize() + "|" + draft.WallLeft + draft.WallRight;
        }

        // Rebuilding destroys the scroll view, so a scroll the player gave the list would
        // snap back to the top after every confirmation.
        private void Build(bool preserveScroll = false)
        {
            // Scroll offset is read before the old content is destroyed and is never negative.
            float keptScroll = preserveScroll && content ? Mathf.Max(0f, content.anchoredPosition.y) : 0f;
            // The panel's position is carried into the new panel so a rebuild doesn't move the
            // window.
            Vector2 keptPosition = panel ? panel.GetComponent<RectTransform>().anchoredPosition : Vector2.zero;
            if (panel) { panel.SetActive(false); Destroy(panel); } // immediate remove; Destroy alone leaves a ghost panel
            // Closures from the old page must not run against the new one.
            refreshers.Clear();
            // The draft is reloaded from the bridge only when nothing is queued or awaiting
            // confirmation, so unconfirmed edits survive a rebuild. draftBaseText records the text
            // that reload came from; FlushPending sends it as the expected current config.
            if (bridge && !pendingConfig && awaitedConfig == null) { draft = bridge.Config.Clamped(); draftBaseText = bridge.Config.Serialize(); }
            // The signature is taken after the draft may have been reloaded, so it matches what
            // the page shows.
            pageSignature = PageSignature();

            panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, 1000, 710);
            panel.name = "DynamicBridgesBridgeEditor";
            panel.GetComponent<RectTransform>().anchoredPosition = keptPosition;
            panel.transform.localScale = Vector3.one;

            GameObject iconFrame = UiFactory.OutlineBox("DynamicBridgesIconFrame", panel.transform,
                new Vector2(-430f, 269f), 92f, 92f, Gold, 2f);
            UiFactory.Block("DynamicBridgesIconBack", iconFrame.transform, Vector2.zero, 88f, 88f,
                new Color(0.06f, 0.065f, 0.075f, 0.95f)).GetComponent<Image>().raycastTarget = false;
            Image editorIcon = UiFactory.Block("DynamicBridgesEditorIcon", iconFrame.transform, Vector2.zero,
                84f, 84f, Color.white).GetComponent<Image>();
            // When no branding image is applied, the empty icon is removed and a text glyph is
            // drawn in its place.
            if (!DynamicMotionShared.EditorBranding.Apply(editorIcon))
            {
                Destroy(editorIcon.gameObject);
                UiFactory.Label(buttonMode ? "●" : "⌒\n▬", iconFrame.transform, Vector2.zero, 88f, 88f,
                    28, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange).raycastTarget = false;
            }
            string title = buttonMode ? "Bridge Button" : (bridge ? bridge.BridgeName : "Your Bridges");
            UiFactory.Label("DYNAMICPLATFORMS BRIDGES", panel.transform, new Vector2(-95f, 301f), 540f, 32f,
                20, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange);
            UiFactory.Label(title, panel.transform, new Vector2(-155f, 267f), 440f, 46f,
                32, TextAnchor.MiddleLeft, Color.white);
            UiFactory.Label("Changes apply and save automatically on this " + (buttonMode ? "button." : "bridge."), panel.transform,
                new Vector2(-105f, 237f), 540f, 28f, 16, TextAnchor.MiddleLeft, new Color(0.82f, 0.83f, 0.84f), false);
            UiFactory.Button("×", panel.transform, new Vector2(455f, 302f), 46f, 42f, Close);

            string[] tabNames;
            int[] tabPages;
            if (buttonMode) { tabNames = new[] { "BUTTON", "YOUR BRIDGES", "SETTINGS", "HELP" }; tabPages = new[] { PageButton, PageYours, PageSettings, PageHelp }; }
            else if (RegistryMode) { tabNames = new[] { "YOUR BRIDGES", "SETTINGS", "HELP" }; tabPages = new[] { PageYours, PageSettings, PageHelp }; }
            else { tabNames = new[] { "BRIDGE", "SHAPE", "MOTION", "COLLISION", "BRIDGES", "SETTINGS", "HELP" }; tabPages = new[] { PageBridge, PageShape, PageMotion, PageCollision, PageYours, PageSettings, PageHelp }; }
            // Tab width shrinks as the count grows: seven tabs get 126 px (step 134, row 938 px
            // wide), six get 146, five 172, and three or four 198.
            float tabWidth = tabNames.Length > 6 ? 126f : tabNames.Length > 5 ? 146f : tabNames.Length > 4 ? 172f : 198f;
            float tabStep = tabWidth + 8f;
            GameObject tabRow = UiFactory.Empty("DynamicBridgesTabs", panel.transform, new Vector2(0f, 372f), tabStep * tabNames.Length, 44f);
            for (int t = 0; t < tabNames.Length; t++)
            {
                int target = tabPages[t];
                // Tabs are centred on the row: with seven tabs and a 134 px step, tab 0 sits at -3
                // × 134 = -402 and tab 6 at +402.
                Button tab = UiFactory.CleanTab(tabNames[t], tabRow.transform,
                    new Vector2((t - (tabNames.Length - 1) * 0.5f) * tabStep, 0f), tabWidth, 42f,
                    () => { FlushPending(true); page = target; if (target == PageYours) BridgeRegistry.Refresh(); Build(); });
                SetTabState(tab, page == target);
            }

            summary = UiFactory.Label("", panel.transform, new Vector2(-230f, 195f), 440f, 48f,
                15, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimBeige, false);

            GameObject scroll = UiFactory.CleanScrollView(
                UiFactory.Block("DynamicBridgesPage", panel.transform, new Vector2(0f, -75f), 920f, 486f,
                    new Color(0.045f, 0.05f, 0.06f, 0.65f)).transform, Vector2.zero, 908f, 470f, 500f);
            pageScroll = scroll.GetComponent<ScrollRect>();
            // Page builders add rows under this content object.
            content = scroll.transform.Find("Viewport/Content") as RectTransform;
            // Each page starts 12 px below the top of the content.
            rowY = 12f;
            switch (page)
            {
                case PageShape: BuildShape(); break;
                case PageMotion: BuildMotion(); break;
                case PageSettings: BuildSettings(); break;
                case PageHelp: BuildHelp(); break;
                case PageButton: BuildButton(); break;
                case PageYours: BuildYours(); break;
                case PageCollision: BuildCollision(); break;
                default: BuildBridge(); break;
            }
            // Content is at least 454 px tall, otherwise 16 px past the last row.
            content.sizeDelta = new Vector2(0f, Mathf.Max(454f, rowY + 16f));
            if (preserveScroll && pageScroll)
            {
                // Forcing a canvas update gives the new content its real height before the kept
                // offset is clamped to the new scroll range.
                Canvas.ForceUpdateCanvases();
                pageScroll.StopMovement();
                float max = Mathf.Max(0f, content.rect.height - pageScroll.viewport.rect.height);
                content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Min(keptScroll, max));
            }

            status = UiFactory.Label("", panel.transform, new Vector2(0f, -335f), 900f, 36f,
                15, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false);
            // Built after the page and status line, so the opacity snapshot includes every image
            // the page created.
            BuildOpacityChrome();
            RefreshSummary();
        }

        private void RefreshSummary()
        {
            if (!summary) return;
            // The registry line is also used for the button-free, bridge-free window, whatever tab
            // it is on.
            if (page == PageYours || RegistryMode)
            {
                summary.text = "Your bridges in this world | " + BridgeRegistry.Entries.Count + " found";
                return;
            }
            if (buttonMode)
            {
                BridgeFrame linked = button ? button.Bridge : null;
                // An unlinked button or one whose bridge isn't loaded shows "not linked".
                summary.text = "Bridge button | " + (linked ? linked.BridgeName + " | " + button.Distance(linked).ToString("0") + " m from its deck" : "not linked");
                return;
            }
            if (!bridge) return;
            // Built from the bridge's confirmed config, not the draft, so the header shows what is
            // actually applied.
            summary.text = BridgeConfig.TypeNames[(int)bridge.Config.Type] + " | "
                + (bridge.BuildMode ? "BUILD MODE | " : "") + bridge.StateText + " | "
                + bridge.Members.Count + "/" + BridgeLimits.Int(BridgeLimits.MaxPieces) + " pieces"
                + (bridge.LocalCanEdit ? "" : " | read only");
        }

        // --- Bridge page ---------------------------------------------------------------

        private void BuildBridge()
        {
            // Six types fit exactly across the row: tiles are 131 px wide every 137 px, spanning
            // -342.5 to 342.5.
            Heading("Bridge type");
            bool structural = StructureEditable;
            GameObject tiles = Row(104f);
            List<Button> typeTiles = new List<Button>();
            for (int i = 0; i < BridgeConfig.TypeNames.Length; i++)
            {
                int type = i;
                Button tile = UiFactory.CleanChoiceTile(BridgeConfig.TypeNames[i], BridgeConfig.TypeDescriptions[i],
                    tiles.transform, new Vector2(-342.5f + i * 137, 0f), 131f, 100f,
                    () => { draft = draft.WithType((BridgeType)type); pendingConfig = true; }, 11);
                tile.interactable = structural;
                typeTiles.Add(tile);
                refreshers.Add(() => SetChoiceState(tile, (int)draft.Type == type));
            }
            StructureNote(structural);

            rowY += 4;
            Heading("Frame management");
            // Enabled only in build mode, stopped, editable and with no members. It is evaluated
            // at build time; PageSignature includes whether members exist, so the page rebuilds
            // when that changes.
            UiFactory.CleanButton("Remove empty frame", Row(40f).transform, Vector2.zero, 300f, 34f, () => bridge.Send("removeempty"))
                .interactable = bridge.BuildMode && !bridge.Moving && bridge.LocalCanEdit && bridge.Members.Count == 0;
            Help("Only empty frames can be removed here. The server checks saved pieces, including unloaded ones, and preserves populated frames.", 36f);

            Heading("Preview and status");
            GameObject preview = Row(150f);
            UiFactory.Block("StatusCard", preview.transform, new Vector2(-205f, 0f), 390f, 146f,
                new Color(0.07f, 0.075f, 0.085f, 0.9f)).GetComponent<Image>().raycastTarget = false;
            Text state = UiFactory.Label("", preview.transform, new Vector2(-205f, 42f), 360f, 40f, 26, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange);
            state.raycastTarget = false;
            Image bar = Bar(preview.transform, new Vector2(-205f, 6f), 360f);
            Text detail = UiFactory.Label("", preview.transform, new Vector2(-205f, -38f), 360f, 52f, 14, TextAnchor.MiddleLeft, Beige, false);
            detail.raycastTarget = false;
            Schematic live = new Schematic(preview.transform, new Vector2(200f, 0f), 400f, 146f);
            // Updates the status card every frame. The schematic draws the draft at the bridge's
            // real progress, so unsent edits already show on the live deck.
            refreshers.Add(() =>
            {
                if (!bridge) return;
                if (state) state.text = bridge.StateText;
                SetBar(bar, 360f, bridge.Progress);
                if (detail)
                {
                    string timing = bridge.Moving ? bridge.SecondsLeft.ToString("0.0") + " s to go" : "Full trip " + BridgeGeometry.Duration(bridge.Config).ToString("0.0") + " s";
                    string auto = bridge.Config.AutoClose > 0f ? " | closes itself after " + bridge.Config.AutoClose.ToString("0") + " s" : "";
                    detail.text = BridgeConfig.TypeNames[(int)bridge.Config.Type] + " | " + timing + auto;
                }
                live.Draw(draft.Clamped(), bridge.Progress);
            });

            GameObject actionRow = Row(64f);
            // Operating permission is checked locally first so the refusal reason shows in the
            // status line instead of a send.
            TuningButton("Open bridge", "Same as the bridge buttons", actionRow.transform, new Vector2(-205f, 0f), 390f,
                () => { string reason; if (!bridge.LocalCanOperate(out reason)) { status.text = reason; return; } bridge.Send("toggle"); }, out Text openTitle);
            // The build request sends the inverse of BuildMode as read at click time, so one
            // button both enters and leaves build mode.
            Button build = TuningButton(bridge.BuildMode ? "Finish building" : "Enter build mode",
                bridge.BuildMode ? "Hide the blueprint and lock the pieces" : "Show the blueprint and attach new pieces",
                actionRow.transform, new Vector2(205f, 0f), 390f,
                () => bridge.Send("build", p => p.Write(!bridge.BuildMode)), out Text buildTitle);
            refreshers.Add(() =>
            {
                if (!bridge) return;
                if (openTitle) openTitle.text = bridge.Target > 0.5f ? (bridge.Moving ? "Reverse: close" : "Close bridge") : (bridge.Moving ? "Reverse: open" : "Open bridge");
                // Finishing is disabled while the bridge is in build mode with no pieces, matching
                // the warning shown below.
                if (build) build.interactable = bridge.LocalCanEdit && (!bridge.BuildMode || bridge.Members.Count > 0);
            });
            if (bridge.BuildMode)
            {
                GameObject poseRow = Row();
                UiFactory.Label("Build pose", poseRow.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, Color.white);
                float[] stops = { 0f, 0.25f, 0.5f, 0.75f, 1f };
                string[] names = { "Closed", "25%", "50%", "75%", "Open" };
                // Five pose buttons share 480 px, so each step is 96 px; their centres fall at
                // -37, 59, 155, 251 and 347.
                float poseStep = 480f / stops.Length;
                for (int i = 0; i < stops.Length; i++)
                {
                    float stop = stops[i];
                    // stop is copied per iteration so each button sends its own progress value.
                    Button pose = UiFactory.CleanButton(names[i], poseRow.transform, new Vector2(-145f + poseStep * 0.5f + i * poseStep + 60f, 0f), poseStep - 8f, 34f, () => bridge.Send("moveto", p => p.Write(stop)));
                    // A pose button is highlighted when the bridge's target is within 0.01 of its
                    // stop.
                    refreshers.Add(() => { if (pose && bridge) { pose.interactable = bridge.LocalCanEdit; SetChoiceState(pose, Mathf.Abs(bridge.Target - stop) < 0.01f); } });
                }
                Help("Hold the bridge part-open to build on it in that pose: stand a drawbridge upright and build its outer face, or open a folding bridge to reach between segments. New pieces attach to the segment you build on and stay with it.", 48f);
            }
            if (bridge.BuildMode && bridge.Members.Count == 0)
                Warn("Build at least one piece on the blueprint before finishing. The blueprint hides when you finish, so an empty bridge would be invisible.", 40f);
            Help(bridge.BuildMode ? "Build mode: build on the blue deck or on pieces attached to it. You can open and close the bridge to test it, and build whenever it's stopped. The orange line marks the hinge."
                : "In use: the blueprint is hidden and the pieces are protected. Anything you build now is a normal world piece, so you can build abutments and walls tight against the bridge.", 48f);

            rowY += 8f;
            Heading("Name");
            GameObject nameRow = Row();
            InputField name = UiFactory.InputField(nameRow.transform, new Vector2(-110f, 0f), 460f, "Bridge");
            name.characterLimit = 32;
            // The default name is left out of the field so its placeholder shows instead.
            if (bridge.BridgeName != "Bridge") name.SetTextWithoutNotify(bridge.BridgeName);
            name.interactable = bridge.LocalCanEdit;
            // Sends on every end of editing, unchanged or not; a null value goes as an empty
            // string.
            name.onEndEdit.AddListener(v => bridge.Send("name", p => p.Write(v ?? "")));
            UiFactory.Label("Shown on its buttons and hover text.", nameRow.transform,
                new Vector2(270f, 0f), 260f, 34f, 13, TextAnchor.MiddleLeft, Beige, false).raycastTarget = false;

            rowY += 8f;
            Heading("Who can use it");
            bool creator = bridge.LocalIsCreator;
            // Only the bridge's creator may change access; other players see the choice disabled.
            ChoiceRow("Open and close", BridgeFrame.AccessNames, () => bridge.Access, v => bridge.Send("access", p => p.Write(v)), creator);
            Toggle locked = UiFactory.CleanToggle("Lock bridge changes (only you can edit it)", Row(42f).transform, Vector2.zero, 790f,
                bridge.Locked, v => bridge.Send("lock", p => p.Write(v)));
            locked.interactable = creator;
            // Keeps the toggle showing the bridge's actual lock state, including changes that came
            // from elsewhere.
            refreshers.Add(() => { if (locked && bridge) locked.SetIsOnWithoutNotify(bridge.Locked); });
            Help(creator ? "Ward access uses Valheim's wards: players permitted on a ward covering the bridge can operate it. Locking stops others changing the bridge; it doesn't stop them opening it."
                : "Only the bridge's builder can change who uses it or lock it.", 48f);

            Text counts = UiFactory.Label("", Row(26f).transform, Vector2.zero, 790f, 24f, 14, TextAnchor.MiddleLeft, Amber, false);
            refreshers.Add(() =>
            {
                if (!counts || !bridge) return;
                // Counts only buttons currently loaded whose key matches this bridge.
                int buttons = BridgeButton.Loaded.Count(b => b && b.BridgeKey == bridge.Key);
                counts.text = bridge.Members.Count + " / " + BridgeLimits.Int(BridgeLimits.MaxPieces) + " pieces | "
                    + buttons + " button" + (buttons == 1 ? "" : "s") + " linked | " + bridge.SnapCount + " snap points";
            });
        }

        private void StructureNote(bool structural)
        {
            // Shows nothing when structure is editable; a locked bridge gets a plain warning,
            // otherwise one button that performs the missing step, entering build mode or closing
            // the bridge.
            if (structural || !bridge) return;
            if (!bridge.LocalCanEdit) { Warn("This bridge is locked by its builder.", 30f); return; }
            GameObject row = Row(40f);
            UiFactory.Label(!bridge.BuildMode ? "Type, size and segments change in build mode." : "Close the bridge to change its type, size or segments.", row.transform,
                new Vector2(-150f, 0f), 480f, 34f, 14, TextAnchor.MiddleLeft, Warning, false).raycastTarget = false;
            Button fix = UiFactory.CleanButton(!bridge.BuildMode ? "Enter build mode" : "Close bridge", row.transform, new Vector2(270f, 0f), 230f, 34f,
                () => { if (!bridge.BuildMode) bridge.Send("build", p => p.Write(true)); else bridge.Send("close"); });
            BorderButton(fix, Gold);
            // The shortcut button is disabled while the bridge moves.
            refreshers.Add(() => { if (fix && bridge) fix.interactable = !bridge.Moving; });
        }

        // --- Shape page ----------------------------------------------------------------

        private void BuildShape()
        {
            bool structural = StructureEditable;
            StructureNote(structural);
            bool poseEditable = PoseEditable;
            // The smallest allowed link count depends on both type and retract style, so switching
            // style can change the slider range.
            int minLinks = BridgeConfig.MinLinks(draft.Type, draft.RetractMode);
            bool links = draft.HasLinks;

            Heading(links ? "Deck and links" : "Deck");
            if (links)
            {
                // The link count is snapped to whole numbers by SetLinkCount; resetting goes to
                // the larger of the minimum and 3.
                FloatRow("Number of links", () => draft.Segments, v => SetLinkCount(Mathf.RoundToInt(v)), minLinks, BridgeLimits.MaxSegments.Value, Mathf.Max(minLinks, 3), 1f, structural, "0");
                UiFactory.CleanToggle("All links the same size", Row(42f).transform, Vector2.zero, 790f, draft.EqualLinks,
                    v => { draft = draft.WithEqualLinks(v); pendingConfig = true; }).interactable = structural;
            }
            FloatRow(links ? "Overall length (m)" : "Length (m)", () => draft.Length, SetOverallLength, 1f, BridgeLimits.MaxLength.Value, 8f, 0.25f, structural, "0.00");
            FloatRow(links ? "Overall width (m)" : "Width (m)", () => draft.Width, SetOverallWidth, 1f, BridgeLimits.MaxWidth.Value, 4f, 0.25f, structural, "0.00");
            // Only shown with more than two links; the slider runs from 1 to one less than the
            // link count and resets to half of it.
            if (draft.Type == BridgeType.DrawDouble && draft.Segments > 2)
                FloatRow("Leaves meet after link", () => draft.SplitAfter, v => { draft.SplitAfter = Mathf.RoundToInt(v); pendingConfig = true; }, 1f, draft.Segments - 1, Mathf.Max(1, draft.Segments / 2), 1f, structural, "0");
            if (draft.HasFixedEnd)
                ChoiceRow(draft.Type == BridgeType.Retractable ? "Retracts towards" : draft.Chain ? "Folds towards" : "Hinge at",
                    new[] { "End A", "End B" }, () => draft.FixedEnd, v => { draft.FixedEnd = v; pendingConfig = true; }, structural);
            // Hinge height and fold gap follow PoseEditable rather than StructureEditable, so they
            // need only a closed, editable bridge, not build mode.
            if (draft.Rotational) FloatRow("Hinge height (m)", () => draft.HingeHeight, v => { draft.HingeHeight = v; pendingConfig = true; }, -3f, 3f, 0f, 0.05f, poseEditable, "0.00");
            if (draft.Chain) FloatRow("Space between folded links (m)", () => draft.FoldGap, v => { draft.FoldGap = v; pendingConfig = true; }, 0f, 6f, 1f, 0.05f, poseEditable, "0.00");
            BuiltPiecesWarning();
            Text size = UiFactory.Label("", Row(26f).transform, Vector2.zero, 790f, 24f, 14, TextAnchor.MiddleLeft, Amber, false);
            refreshers.Add(() =>
            {
                if (!size) return;
                BridgeConfig now = draft.Clamped();
                // With equal links the text reports one link length: 8 m over 4 links shows "of 2
                // m".
                size.text = "Deck " + now.Length.ToString("0.##") + " m long, up to " + now.Width.ToString("0.##") + " m wide | " + now.SegmentCount + " link" + (now.SegmentCount == 1 ? "" : "s") + (now.EqualLinks ? " of " + (now.Length / now.SegmentCount).ToString("0.##") + " m" : ", custom sizes");
            });
            Help(draft.Chain ? "Folded links stack this far apart, so they never pass through each other. Set it to at least twice the height of railings that fold face to face (or of trusses that fold underneath). The orange line on each link is its hinge."
                : "End A is the anchor end, where you placed the bridge from; End B the far end. The orange line marks the hinge. Double drawbridges, telescopes, rolling and fold-up bridges are built from links.", 48f);

            if (links)
            {
                rowY += 8f;
                Heading("Links");
                GameObject lengthHeading = Row(22f);
                UiFactory.Label("Length (m)", lengthHeading.transform, new Vector2(-185f, 0f), 200f, 20f, 12, TextAnchor.MiddleCenter, Beige, false).raycastTarget = false;
                UiFactory.Label("Width (m)", lengthHeading.transform, new Vector2(75f, 0f), 150f, 20f, 12, TextAnchor.MiddleCenter, Beige, false).raycastTarget = false;
                UiFactory.Label("On your screen", lengthHeading.transform, new Vector2(310f, 0f), 180f, 20f, 12, TextAnchor.MiddleCenter, Beige, false).raycastTarget = false;
                // Per-link sliders are usable only while structure is editable and links differ;
                // equal links are sized by the overall sliders.
                for (int i = 0; i < draft.SegmentCount; i++) LinkRow(i, structural && !draft.EqualLinks);
                GameObject linkActions = Row(40f);
                Button all = UiFactory.CleanButton("Show all links", linkActions.transform, new Vector2(-140f, 0f), 260f, 34f, () => bridge.ShowAllLinks());
                Text hiddenCount = UiFactory.Label("", linkActions.transform, new Vector2(170f, 0f), 300f, 30f, 14, TextAnchor.MiddleLeft, Amber, false);
                refreshers.Add(() =>
                {
                    if (!bridge) return;
                    if (all) all.interactable = bridge.BuildMode && bridge.HiddenLinkCount > 0;
                    if (hiddenCount) hiddenCount.text = bridge.HiddenLinkCount == 0 ? "All links visible" : bridge.HiddenLinkCount + " hidden on your screen";
                });
                Help(draft.EqualLinks
                    ? "Turn off \"All links the same size\" to set each link's length and width. Hide or Solo links while building so you can't snap onto the next link by accident; it only affects your screen, and everything shows again when you finish building."
                    : "Each link keeps its own length and width; the overall sliders scale or set them all. Hide or Solo links while building so you can't snap onto the next link by accident; it only affects your screen.", 48f);
            }

            rowY += 8f;
            Heading("Build space");
            FloatRow("Height above the deck (m)", () => draft.AboveHeight, v => { draft.AboveHeight = v; pendingConfig = true; }, 1f, BridgeLimits.MaxBuildAbove.Value, 4f, 0.25f, structural, "0.00");
            FloatRow("Depth below the deck (m)", () => draft.BelowDepth, v => { draft.BelowDepth = v; pendingConfig = true; }, 0f, 10f, 2f, 0.25f, structural, "0.00");
            FloatRow("Overhang past the edges (m)", () => draft.SideMargin, v => { draft.SideMargin = v; pendingConfig = true; }, 0f, 4f, 1f, 0.25f, structural, "0.00");
            FloatRow("Snap grid spacing (m)", () => draft.GridSpacing, v => { draft.GridSpacing = v; pendingConfig = true; }, 0.5f, 4f, 2f, 0.25f, structural, "0.00");
            Help("The faint guide box shows where bridge pieces may go: railings and towers above, trusses below, and a little overhang for edge trim. 2 m grid spacing matches Valheim floors.", 48f);

            rowY += 8f;
            Heading("Anchor and position");
            // The offset is reloaded from the bridge only when no change is waiting, so a rebuild
            // doesn't overwrite an unsent move.
            if (!pendingOffset) { moveOffset = bridge.PositionOffset; moveYaw = bridge.YawOffset; }
            bool editable = bridge.BuildMode && bridge.LocalCanEdit;
            // The anchor end can change only while the structure is editable and nothing is built
            // on the bridge.
            bool anchorFixed = structural && bridge.Members.Count == 0;
            ChoiceRow("Anchor (stays put)", BridgeConfig.AnchorNames, () => draft.Anchor, v => { draft.Anchor = v; pendingConfig = true; }, anchorFixed);
            GameObject turns = Row(40f);
            Button left = UiFactory.CleanButton("Turn left 90°", turns.transform, new Vector2(-306f, 0f), 196f, 34f, () => Turn(-90f));
            Button right = UiFactory.CleanButton("Turn right 90°", turns.transform, new Vector2(-102f, 0f), 196f, 34f, () => Turn(90f));
            Button around = UiFactory.CleanButton("Turn 180°", turns.transform, new Vector2(102f, 0f), 196f, 34f, () => Turn(180f));
            // The away yaw comes from the bridge and is queued like any other rotation.
            Button away = UiFactory.CleanButton("Point away from me", turns.transform, new Vector2(306f, 0f), 196f, 34f, () => { moveYaw = bridge.AwayYawOffset(); pendingOffset = true; });
            BorderButton(away, Gold);
            left.interactable = right.interactable = around.interactable = away.interactable = editable;
            // Move sliders range ±8 m; the help text shows the same value.
            float reach = 8f;
            // These sliders read and write the offset in the bridge's own facing, via Facing and
            // SetFacing, so "forward" stays along the deck after turning.
            LiveFloatRow("Move anchor left / right (m)", () => Facing(moveOffset).x, v => SetFacing(0, v), -reach, reach, 0f, 0.05f, editable, "0.00");
            LiveFloatRow("Move anchor forward / back (m)", () => Facing(moveOffset).z, v => SetFacing(2, v), -reach, reach, 0f, 0.05f, editable, "0.00");
            LiveFloatRow("Raise / lower (m)", () => moveOffset.y, v => SetFacing(1, v), -reach, reach, 0f, 0.05f, editable, "0.00");
            LiveFloatRow("Rotation around the anchor (°)", () => moveYaw, v => { moveYaw = v; pendingOffset = true; }, -180f, 180f, 0f, 0.5f, editable, "0.0");
            Help(editable
                ? "Place the frame where the bridge starts, on your side. The gold diamond on the blueprint is the anchor and the gold arrow shows which way the deck grows: changing the length, width or links never moves the anchor. Turning rotates around the anchor; the move sliders follow the bridge's current facing (up to " + reach.ToString("0") + " m). " + (anchorFixed ? "" : "The anchor end can only change while nothing is built on the bridge.")
                : "Turn on build mode to move or rotate the bridge.", 66f);
        }

        // Slider axes follow the bridge's own facing; rotating the offset means restating
        // it in that frame, so the sliders keep following the bridge as it turns.
        private Vector3 Facing(Vector3 offset)
            => Quaternion.Euler(0f, -moveYaw, 0f) * offset;

        private void SetFacing(int axis, float value)
        {
            // Restates the offset in the bridge's facing, changes one axis (0 = x, 1 = y, 2 = z),
            // then turns it back by moveYaw. With moveYaw at 90 and only x set to 1, Euler(0, 90,
            // 0) × (1, 0, 0) gives a stored offset of (0, 0, -1).
            Vector3 offset = Facing(moveOffset);
            offset[axis] = value;
            moveOffset = Quaternion.Euler(0f, moveYaw, 0f) * offset;
            pendingOffset = true;
        }

        private void Turn(float degrees)
        {
            // Wraps the yaw into -180 .. 180: from 90, turning right 90 gives Repeat(360, 360) -
            // 180 = -180.
            moveYaw = Mathf.Repeat(moveYaw + degrees + 180f, 360f) - 180f;
            pendingOffset = true;
        }

        /// <summary>
        /// Same layout as FloatRow, plus a refresher that pulls the slider back to the stored value
        /// whenever something else changes it, such as a turn moving the facing-relative offsets.
        /// </summary>
        private void LiveFloatRow(string label, Func<float> get, Action<float> set, float min, float max, float rewind, float step, bool editable, string format)
        {
            GameObject row = Row();
            UiFactory.Label(label, row.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, editable ? Color.white : new Color(0.6f, 0.6f, 0.62f));
            Text value = UiFactory.Label(get().ToString(format), row.transform, new Vector2(285f, 0f), 70f, 30f, 16, TextAnchor.MiddleCenter, null, false);
            Slider slider = UiFactory.CleanSlider(row.transform, new Vector2(38f, 0f), 365f, min, max, Mathf.Clamp(get(), min, max), false, v =>
            {
                // Snaps to the step, measured from zero: with a step of 0.05, 1.237 becomes 1.25,
                // then clamped to the range.
                v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
                set(v);
                value.text = v.ToString(format);
            });
            slider.interactable = editable;
            UiFactory.CleanButton("↶", row.transform, new Vector2(365f, 0f), 42f, 30f, () => slider.value = Mathf.Clamp(rewind, min, max)).interactable = editable;
            refreshers.Add(() =>
            {
                // Skipped while the mouse button is down so the refresher doesn't fight a drag; a
                // change smaller than half a step is ignored.
                if (!slider || Input.GetMouseButton(0)) return;
                float current = Mathf.Clamp(get(), min, max);
                if (Mathf.Abs(slider.value - current) > step * 0.5f) { slider.SetValueWithoutNotify(current); value.text = current.ToString(format); }
            });
        }

        private void BuiltPiecesWarning()
        {
            // Predicts what the current draft would do to pieces already built, without moving
            // anything.
            Text warning = UiFactory.Label("", Row(30f).transform, Vector2.zero, 790f, 28f, 14, TextAnchor.MiddleLeft, Warning, false);
            warning.raycastTarget = false;
            refreshers.Add(() =>
            {
                if (!warning || !bridge) return;
                // With nothing built there is nothing to warn about.
                if (bridge.Members.Count == 0) { warning.text = ""; return; }
                BridgeConfig now = draft.Clamped();
                BridgeConfig old = bridge.Config;
                // When the structure signature is unchanged the deck layout is the same, so no
                // piece can change link or fall outside it.
                if (now.StructureSignature == old.StructureSignature)
                {
                    warning.text = bridge.Members.Count + " pieces built: they stay where they are when you change the deck.";
                    warning.color = Beige;
                    return;
                }
                int moved = 0, exposed = 0;
                foreach (BridgeAttachment member in bridge.Members)
                {
                    if (!member) continue;
                    Vector3 at = member.LocalPosition;
                    int link = BridgeGeometry.SegmentAt(now, at.z);
                    // A piece counts as exposed when its local z lies beyond either end plus the
                    // overhang, or its sideways distance exceeds half its link's width plus the
                    // overhang: with a 4 m link and 1 m overhang, |x| above 3 m.
                    if (at.z < now.ZStart - now.SideMargin || at.z > now.ZEnd + now.SideMargin || Mathf.Abs(at.x) > now.LinkWidth(link) * 0.5f + now.SideMargin)
                        exposed++;
                    else if (now.HasLinks && !member.PinnedLink && link != member.SegmentIndex)
                        moved++;
                }
                // Otherwise a linked bridge counts a piece as moved when it isn't pinned and the
                // link at its z differs from the one it is on now.
                warning.color = moved + exposed > 0 ? Warning : Beige;
                warning.text = moved + exposed == 0 ? "Built pieces stay where they are and keep their links."
                    : "With these settings: " + (moved > 0 ? moved + " piece" + (moved == 1 ? "" : "s") + " would move to another link" : "")
                      + (moved > 0 && exposed > 0 ? " and " : "") + (exposed > 0 ? exposed + " would end up past the deck" : "") + ". Pieces themselves don't move.";
            });
        }

        private void SetLinkCount(int count)
        {
            draft.Segments = count;
            draft = draft.Clamped();
            // The split is clamped after the count is, so it stays valid: with 5 links split after
            // 4, dropping to 3 links leaves it at 2.
            if (draft.Type == BridgeType.DrawDouble) draft.SplitAfter = Mathf.Clamp(draft.SplitAfter, 1, draft.Segments - 1);
            pendingConfig = true;
        }

        // The overall sliders scale lengths when links differ (keeping their mix), instead
        // of flattening them the way setting an equal length does.
        private void SetOverallLength(float length)
        {
            // Equal links just take the new overall length; unequal links are all scaled by one
            // factor, keeping their proportions.
            if (draft.EqualLinks) draft.Length = length;
            else
            {
                BridgeConfig now = draft.Clamped();
                // Max(0.1) avoids dividing by zero. Links of 2, 3 and 3 m (8 m) set to 12 m give a
                // factor of 1.5: 3, 4.5 and 4.5 m.
                float scale = length / Mathf.Max(0.1f, now.Length);
                for (int i = 0; i < now.LinkLengths.Length; i++) now.LinkLengths[i] *= scale;
                draft = now;
            }
            pendingConfig = true;
        }

        private void SetOverallWidth(float width)
        {
            // Unlike length, width isn't scaled: every link gets the new width.
            if (draft.EqualLinks) draft.Width = width;
            else
            {
                BridgeConfig now = draft.Clamped();
                for (int i = 0; i < now.LinkWidths.Length; i++) now.LinkWidths[i] = width;
                draft = now;
            }
            pendingConfig = true;
        }

        private void SetLink(int index, float length, float width)
        {
            BridgeConfig now = draft.Clamped();
            // An index outside the clamped link count is ignored. A length or width of zero or
            // less leaves that value alone, which is how LinkRow changes one of the two.
            if (index < 0 || index >= now.SegmentCount) return;
            if (length > 0f) now.LinkLengths[index] = length;
            if (width > 0f) now.LinkWidths[index] = width;
            draft = now;
            pendingConfig = true;
        }

        private void LinkRow(int index, bool sizeEditable)
        {
            GameObject row = Row(40f);
            UiFactory.Block("LinkColour", row.transform, new Vector2(-404f, 0f), 8f, 28f, index % 2 == 0 ? LinkA : LinkB).GetComponent<Image>().raycastTarget = false;
            UiFactory.Label("Link " + (index + 1), row.transform, new Vector2(-352f, 0f), 90f, 30f, 15, TextAnchor.MiddleLeft, Color.white).raycastTarget = false;
            float maxLength = BridgeLimits.MaxLength.Value, maxWidth = BridgeLimits.MaxWidth.Value;
            Text lengthValue = UiFactory.Label(draft.LinkLength(index).ToString("0.00"), row.transform, new Vector2(-55f, 0f), 52f, 28f, 14, TextAnchor.MiddleCenter, null, false);
            // Link length snaps to quarter metres between 0.5 m and the server maximum: 2.37
            // becomes Round(9.48) / 4 = 2.25.
            UiFactory.CleanSlider(row.transform, new Vector2(-185f, 0f), 200f, 0.5f, maxLength, Mathf.Clamp(draft.LinkLength(index), 0.5f, maxLength), false, v =>
            {
                v = Mathf.Clamp(Mathf.Round(v * 4f) / 4f, 0.5f, maxLength);
                lengthValue.text = v.ToString("0.00");
                SetLink(index, v, 0f);
            }).interactable = sizeEditable;
            Text widthValue = UiFactory.Label(draft.LinkWidth(index).ToString("0.00"), row.transform, new Vector2(180f, 0f), 52f, 28f, 14, TextAnchor.MiddleCenter, null, false);
            // Link width snaps the same way, with a minimum of 1 m.
            UiFactory.CleanSlider(row.transform, new Vector2(75f, 0f), 150f, 1f, maxWidth, Mathf.Clamp(draft.LinkWidth(index), 1f, maxWidth), false, v =>
            {
                v = Mathf.Clamp(Mathf.Round(v * 4f) / 4f, 1f, maxWidth);
                widthValue.text = v.ToString("0.00");
                SetLink(index, 0f, v);
            }).interactable = sizeEditable;
            // Hiding and solo change only this client's view of the links, as the page's help
            // says.
            Button visible = UiFactory.CleanButton("Shown", row.transform, new Vector2(262f, 0f), 84f, 32f, () => bridge.SetLinkHidden(index, !bridge.LinkHidden(index)));
            Text visibleLabel = visible.GetComponentInChildren<Text>();
            Button solo = UiFactory.CleanButton("Solo", row.transform, new Vector2(355f, 0f), 84f, 32f, () => bridge.SoloLink(index));
            refreshers.Add(() =>
            {
                if (!bridge || !visible) return;
                // The buttons also need the index to exist on the bridge itself, since the draft
                // can list more links than the bridge has until the new config arrives.
                bool usable = bridge.BuildMode && !bridge.Moving && index < bridge.SegmentCount;
                visible.interactable = solo.interactable = usable;
                bool hidden = bridge.LinkHidden(index);
                if (visibleLabel) visibleLabel.text = hidden ? "Hidden" : "Shown";
                SetChoiceState(visible, !hidden);
            });
        }

        // --- Motion page ---------------------------------------------------------------

        private void BuildMotion()
        {
            // Open-pose values need a closed bridge, while speed values only need it stopped; the
            // two are checked separately.
            bool live = PoseEditable;
            // Speed settings can be edited while the player can edit and the bridge is stopped.
            bool speedEditable = bridge.LocalCanEdit && !bridge.Moving;
            if (!live && bridge.LocalCanEdit)
            {
                GameObject heading = Row(40f);
                UiFactory.Label("Close the bridge to change how far it opens. Speed changes apply while stopped.", heading.transform,
                    new Vector2(-150f, 0f), 480f, 34f, 14, TextAnchor.MiddleLeft, Warning, false).raycastTarget = false;
                BorderButton(UiFactory.CleanButton("Close bridge", heading.transform, new Vector2(270f, 0f), 230f, 34f, () => bridge.Send("close")), Gold);
            }
            else if (!bridge.LocalCanEdit) Warn("This bridge is locked by its builder.", 30f);

            Heading(BridgeConfig.TypeNames[(int)draft.Type] + " motion");
            // Rows depend on the draft's type; PageSignature includes that type, so choosing a new
            // one rebuilds the page with the matching rows.
            switch (draft.Type)
            {
                case BridgeType.DrawSingle:
                    FloatRow("Open angle (°)", () => draft.OpenAngle, v => { draft.OpenAngle = v; pendingConfig = true; }, 5f, 120f, 80f, 0.5f, live, "0.0");
                    Help("How far the leaf tilts up. 90° stands it upright; beyond 90° it leans back over the hinge.", 30f);
                    break;
                case BridgeType.DrawDouble:
                    FloatRow("Open angle (°)", () => draft.OpenAngle, v => { draft.OpenAngle = v; pendingConfig = true; }, 5f, 120f, 80f, 0.5f, live, "0.0");
                    // Shown as a percent and stored as a fraction: 25 % is saved as 0.25.
                    FloatRow("Second leaf delay (%)", () => draft.Stagger * 100f, v => { draft.Stagger = v / 100f; pendingConfig = true; }, 0f, 80f, 0f, 1f, live, "0");
                    Help("Both leaves tilt up from their own end. A delay lets one leaf start first, so they don't clash where they meet.", 30f);
                    break;
                case BridgeType.VerticalLift:
                    FloatRow("Lift height (m)", () => draft.LiftHeight, v => { draft.LiftHeight = v; pendingConfig = true; }, 0.5f, BridgeLimits.MaxLiftHeight.Value, 6f, 0.05f, live, "0.00");
                    Help("The whole deck rises straight up to let boats through. It won't move while anyone stands on it.", 30f);
                    break;
                case BridgeType.Retractable:
                    // Slide or telescope is a structural choice: it changes the minimum link
                    // count, so it needs StructureEditable rather than just a closed bridge.
                    ChoiceRow("Style", new[] { "Slide", "Telescope" }, () => draft.RetractMode, v => { draft.RetractMode = v; pendingConfig = true; }, StructureEditable);
                    FloatRow("Retract distance (%)", () => draft.RetractPercent * 100f, v => { draft.RetractPercent = v / 100f; pendingConfig = true; }, 10f, 100f, 100f, 1f, live, "0");
                    // The same Drop value means the telescope's stack gap or the slide's drop,
                    // depending on the style.
                    FloatRow(draft.RetractMode == 1 ? "Stack gap (m)" : "Drop before sliding (m)", () => draft.Drop, v => { draft.Drop = v; pendingConfig = true; }, 0f, 3f, 0f, 0.05f, live, "0.00");
                    Help(draft.RetractMode == 1
                        ? "Telescope: each link slides back under the one before it. The stack gap lowers each link so they nest; make it deeper than the deck plus anything built under it. Set the links on the SHAPE tab."
                        : "Slide: the deck slides back into its fixed end, like a castle's sliding bridge. A drop lowers it first so it can pass under the floor it retracts into.", 48f);
                    break;
                case BridgeType.Rolling:
                    ChoiceRow("Direction", new[] { "Roll up", "Roll down" }, () => draft.FoldDown, v => { draft.FoldDown = v; pendingConfig = true; }, live);
                    FloatRow("Angle per joint (°)", () => draft.FoldAngle, v => { draft.FoldAngle = v; pendingConfig = true; }, 5f, 180f, 45f, 0.5f, live, "0.0");
                    Help("Every joint bends by this angle, so the links curl into a roll at the fixed end (360° divided by the link count makes a full loop). Set the links and the space between folded links on the SHAPE tab.", 48f);
                    break;
                case BridgeType.FoldUp:
                    ChoiceRow("Direction", new[] { "Fold up", "Fold down" }, () => draft.FoldDown, v => { draft.FoldDown = v; pendingConfig = true; }, live);
                    FloatRow("Fold angle (°)", () => draft.FoldAngle, v => { draft.FoldAngle = v; pendingConfig = true; }, 5f, 90f, 90f, 0.5f, live, "0.0");
                    Help("Links tilt alternately up and down, so the bridge folds into an N (or W) at the fixed end. 90° stands every link upright. Set the links and the space between folded links on the SHAPE tab.", 48f);
                    break;
            }

            rowY += 8f;
            Heading("Speed");
            bool rotational = draft.Rotational;
            // Rotating types are timed by turn speed in degrees per second, others by speed in
            // metres per second.
            if (rotational)
                FloatRow("Turn speed (°/s)", () => draft.AngularSpeed, v => { draft.AngularSpeed = v; pendingConfig = true; }, 1f, BridgeLimits.MaxAngularSpeed.Value, 30f, 0.5f, speedEditable, "0.0");
            else
                FloatRow("Speed (m/s)", () => draft.LinearSpeed, v => { draft.LinearSpeed = v; pendingConfig = true; }, 0.1f, BridgeLimits.MaxLinearSpeed.Value, 2f, 0.05f, speedEditable, "0.00");
            FloatRow("Smooth start and stop (%)", () => draft.Ease * 100f, v => { draft.Ease = v / 100f; pendingConfig = true; }, 0f, 100f, 60f, 1f, speedEditable, "0");
            FloatRow("Close itself after (s, 0 = off)", () => draft.AutoClose, v => { draft.AutoClose = v; pendingConfig = true; }, 0f, 600f, 0f, 0.5f, speedEditable, "0.0");
            Text trip = UiFactory.Label("", Row(26f).transform, Vector2.zero, 790f, 24f, 14, TextAnchor.MiddleLeft, Amber, false);
            // Trip time comes from the draft, so it updates while a slider moves and before
            // anything is sent.
            refreshers.Add(() => { if (trip) trip.text = "A full trip takes " + BridgeGeometry.Duration(draft.Clamped()).ToString("0.0")
                + " s. The server allows up to " + (rotational ? BridgeLimits.MaxAngularSpeed.Value.ToString("0") + " °/s." : BridgeLimits.MaxLinearSpeed.Value.ToString("0.#") + " m/s."); });

            rowY += 8f;
            Heading("Preview");
            GameObject previewRow = Row(170f);
            Schematic preview = new Schematic(previewRow.transform, new Vector2(-150f, 0f), 500f, 166f);
            // Ticking the toggle makes the preview follow the bridge; moving the scrub slider
            // turns following off.
            Toggle follow = UiFactory.CleanToggle("Follow the bridge", previewRow.transform, new Vector2(270f, 58f), 230f, previewLive,
                v => previewLive = v);
            Text label = UiFactory.Label("", previewRow.transform, new Vector2(270f, 22f), 230f, 26f, 14, TextAnchor.MiddleLeft, Beige, false);
            Slider scrub = UiFactory.CleanSlider(previewRow.transform, new Vector2(270f, -10f), 220f, 0f, 1f, previewProgress, false, v =>
            {
                previewProgress = v;
                previewLive = false;
            });
            BorderButton(UiFactory.CleanButton("Test open / close", previewRow.transform, new Vector2(270f, -58f), 230f, 36f, () =>
            {
                // Testing turns following back on so the preview shows the trip it starts.
                string reason; if (!bridge.LocalCanOperate(out reason)) { status.text = reason; return; }
                previewLive = true; bridge.Send("toggle");
            }), Gold);
            refreshers.Add(() =>
            {
                if (!bridge) return;
                if (follow) follow.SetIsOnWithoutNotify(previewLive);
                // While following, the scrub slider is moved to match without firing its handler,
                // which would stop following.
                float shown = previewLive ? bridge.Progress : previewProgress;
                if (previewLive && scrub) scrub.SetValueWithoutNotify(shown);
                if (label) label.text = (previewLive ? "Live: " : "Preview: ") + Mathf.RoundToInt(shown * 100f) + "% open";
                preview.Draw(draft.Clamped(), shown);
            });
            Help("Side view of the deck. Drag the slider to preview your settings before trying them; changes to the open pose apply the next time the bridge is closed.", 40f);
        }

        // --- Collision page ------------------------------------------------------------

        private void BuildCollision()
        {
            // Collision values can be edited only while the bridge is stopped.
            bool collisionEditable = bridge.LocalCanEdit && !bridge.Moving;
            Heading("Collision while the bridge moves");
            Help("Simplified collision replaces decorative solids with a floor and side-wall boxes on each link during a trip. Auto saves a separate measurement for each link; Manual uses the dimensions below. Doors and containers keep their original interaction geometry. Triggers remain active. All original solids return when stopped. These boxes approximate the build and may fill openings; roofs and interior beams are omitted. Missing or unsupported Auto measurements keep full collision.", 104f);
            Toggle show = UiFactory.CleanToggle("Show the collision boxes on the bridge (your screen only)", Row(42f).transform,
                Vector2.zero, 790f, BridgeFrame.ShowCollision, v => BridgeFrame.ShowCollision = v);
            refreshers.Add(() => { if (show) show.SetIsOnWithoutNotify(BridgeFrame.ShowCollision); });

            // Index 0 is Auto and 1 is Manual.
            ChoiceRow("Sizing", new[] { "Auto", "Manual" }, () => draft.CollisionAuto ? 0 : 1,
                v => { draft.CollisionAuto = v == 0; pendingConfig = true; }, collisionEditable);
            GameObject measureRow = Row(42f);
            Button measure = UiFactory.CleanButton("Measure from my build now", measureRow.transform, new Vector2(-150f, 0f), 300f, 36f,
                () => bridge.Send("measure"));
            BorderButton(measure, Gold);
            UiFactory.Label("Auto measures again every time you finish building.", measureRow.transform,
                new Vector2(200f, 0f), 380f, 34f, 13, TextAnchor.MiddleLeft, Beige, false).raycastTarget = false;
            refreshers.Add(() => { if (measure && bridge) measure.interactable = bridge.LocalCanEdit && !bridge.Moving; });

            rowY += 8f;
            Heading("Floor");
            // Any dimension change goes through Manual, so it also switches sizing away from Auto.
            FloatRow("Floor top above the deck (m)", () => draft.FloorTop, v => { draft.FloorTop = v; Manual(); }, 0f, 1f, 0f, 0.05f, collisionEditable, "0.00");
            FloatRow("Floor depth below the deck (m)", () => draft.FloorDepth, v => { draft.FloorDepth = v; Manual(); }, 0.05f, 2f, 0.3f, 0.05f, collisionEditable, "0.00");
            FloatRow("Floor overhang past the edges (m)", () => draft.FloorOverhang, v => { draft.FloorOverhang = v; Manual(); }, 0f, 3f, 0f, 0.05f, collisionEditable, "0.00");

            rowY += 8f;
            Heading("Side walls");
            GameObject sideRow = Row(34f);
            Toggle left = UiFactory.CleanToggle("Left wall", sideRow.transform, new Vector2(-200f, 0f), 380f, draft.WallLeft, v => { draft.WallLeft = v; Manual(); });
            Toggle right = UiFactory.CleanToggle("Right wall", sideRow.transform, new Vector2(200f, 0f), 380f, draft.WallRight, v => { draft.WallRight = v; Manual(); });
            left.interactable = right.interactable = collisionEditable;
            // The wall size rows are usable only with at least one wall on; PageSignature includes
            // both wall flags, so toggling one rebuilds the rows with the new state.
            bool walls = draft.WallLeft || draft.WallRight;
            FloatRow("Wall height above the deck (m)", () => draft.WallHeight, v => { draft.WallHeight = v; Manual(); }, 0.5f, 40f, 2.5f, 0.05f, collisionEditable && walls, "0.00");
            FloatRow("Wall thickness (m)", () => draft.WallThickness, v => { draft.WallThickness = v; Manual(); }, 0.1f, 2f, 0.3f, 0.05f, collisionEditable && walls, "0.00");
            FloatRow("Wall inset from the edge (m)", () => draft.WallInset, v => { draft.WallInset = v; Manual(); }, -2f, 2f, 0f, 0.05f, collisionEditable && walls, "0.00");
            Help("Left and right are as seen from End A (the anchor) looking along the bridge. A negative inset puts the wall outside the deck edge, for walls built on an overhang. Changing any value switches sizing to Manual so a later Auto measure doesn't overwrite it.", 48f);
        }

        private void Manual()
        {
            // Turns Auto off and queues the draft; every floor and wall edit uses it.
            draft.CollisionAuto = false;
            pendingConfig = true;
        }

        // --- Settings page -------------------------------------------------------------

        private void BuildSettings()
        {
            // Limits are shown to everyone but only editable by the host or an admin.
            bool host = PlatformLimits.CanEdit;
            Heading("Bridge server limits");
            Help(host
                ? "Host/admin: enter a value and press Apply. Limits are server synced and apply to every bridge."
                : "Read only. Only the host or a server admin can change these limits.", 40f);
            // SetGhost reports whether the change was allowed. The refresher resyncs the toggle
            // every frame, so a refused change flips back on screen.
            Toggle ghost = UiFactory.CleanToggle("Simplified collision while a bridge moves", Row(42f).transform, Vector2.zero, 790f, BridgeLimits.GhostWhileMoving,
                v => { status.text = BridgeLimits.SetGhost(v) ? "Saved." : "Only the host or an admin can change server limits."; });
            ghost.interactable = host;
            refreshers.Add(() => { if (ghost) ghost.SetIsOnWithoutNotify(BridgeLimits.GhostWhileMoving); });
            Help("Fewer moving collider shapes may reduce physics costs on large builds. Rendering, attached-piece updates, passengers and networking still have costs. Use the COLLISION outlines and test before enabling it on a complex bridge.", 48f);
            // One row per limit: the placeholder shows its range, the text shows its current
            // value.
            foreach (PlatformLimits.Limit entry in BridgeLimits.All)
            {
                GameObject row = Row(40f);
                UiFactory.Label(entry.Title + (entry.Unit.Length > 0 ? " (" + entry.Unit + ")" : ""), row.transform, new Vector2(-250f, 0f), 330f, 34f);
                InputField input = UiFactory.InputField(row.transform, new Vector2(60f, 0f), 140f, entry.Min + "-" + entry.Max,
                    entry.Whole ? InputField.ContentType.IntegerNumber : InputField.ContentType.DecimalNumber);
                input.SetTextWithoutNotify(Format(entry));
                input.interactable = host;
                UiFactory.CleanButton("Apply", row.transform, new Vector2(230f, 0f), 150f, 34f, () =>
                {
                    // Parsed with the invariant culture, so the decimal separator must be a point;
                    // unparsable text leaves the limit unchanged.
                    if (!float.TryParse(input.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)) { status.text = "Enter a number between " + entry.Min + " and " + entry.Max + "."; return; }
                    status.text = PlatformLimits.Set(entry, value) ? entry.Title + " set to " + Format(entry) + "." : "Only the host or an admin can change server limits.";
                    // The field is rewritten from the stored limit, so it shows the value actually
                    // kept, not what was typed.
                    input.SetTextWithoutNotify(Format(entry));
                }).interactable = host;
                UiFactory.Label(entry.Help + " Default " + entry.Default + ".", Row(22f).transform, new Vector2(10f, 0f), 770f, 20f,
                    12, TextAnchor.MiddleLeft, new Color(0.76f, 0.78f, 0.8f, 1f), false).raycastTarget = false;
            }

            rowY += 8f;
            Heading("This client");
            Help("Bridge Editor key: " + BridgesPlugin.EditorKey + ". Change it and the window opacity in the BepInEx configuration (com.gardetec.DynamicBridges, Bridge Editor section).", 40f);
        }

        /// <summary>
        /// Whole limits are shown as integers; others with at most two decimals in the invariant
        /// culture, so 2.5 shows "2.5" and 3.0 shows "3".
        /// </summary>
        private static string Format(PlatformLimits.Limit limit)
            => limit.Whole ? PlatformLimits.Int(limit).ToString() : limit.Value.ToString("0.##", CultureInfo.InvariantCulture);

        // --- Your bridges page ---------------------------------------------------------

        private void BuildYours()
        {
            Heading("Your bridges");
            Help("Every bridge you placed in this world, including ones outside the loaded area. A finished bridge hides its blueprint, so use this to find one again: mark it on the map, open its editor nearby, or confirm deletion of its whole structure. Visit it first so all blocks and containers can be removed safely.", 48f);
            Button refresh = UiFactory.CleanButton("Refresh list", Row(42f).transform, Vector2.zero, 260f, 34f, BridgeRegistry.Refresh);
            // Refresh is disabled while a search runs, and the registry's message is copied into
            // the status line every frame.
            refreshers.Add(() => { if (refresh) refresh.interactable = !BridgeRegistry.Searching; if (status) status.text = BridgeRegistry.Message; });

            // With no local player, distances are measured from the world origin.
            Vector3 me = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
            // Entries are listed nearest first.
            foreach (BridgeRegistry.Entry entry in BridgeRegistry.Entries.OrderBy(e => Vector3.Distance(e.Position, me)))
            {
                GameObject row = Row(112f);
                UiFactory.Block("EntryBack", row.transform, Vector2.zero, 800f, 108f,
                    new Color(0.07f, 0.075f, 0.085f, 0.8f)).GetComponent<Image>().raycastTarget = false;
                UiFactory.Label(entry.Title, row.transform, new Vector2(-110f, 26f), 550f, 28f,
                    18, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimOrange).raycastTarget = false;
                UiFactory.Label(BridgeConfig.TypeNames[entry.Type] + " | " + entry.Pieces + " pieces | " + (entry.Building ? "build mode" : "in use"), row.transform,
                    new Vector2(-110f, 0f), 550f, 24f, 15, TextAnchor.MiddleLeft, Beige, false).raycastTarget = false;
                UiFactory.Label(Vector3.Distance(entry.Position, me).ToString("0") + " m away | X " + entry.Position.x.ToString("0")
                    + ", Z " + entry.Position.z.ToString("0") + " | " + (entry.Loaded ? "loaded" : "not loaded"), row.transform,
                    new Vector2(-110f, -24f), 550f, 24f, 13, TextAnchor.MiddleLeft, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
                UiFactory.CleanButton("Show on map", row.transform, new Vector2(290f, 32f), 170f, 28f,
                    () => { BridgeRegistry.Mark(entry); Close(); Minimap.instance?.SetMapMode(Minimap.MapMode.Large); });
                Button open = UiFactory.CleanButton("Open editor", row.transform, new Vector2(290f, 0f), 170f, 28f, () =>
                {
                    // Opening the editor needs a loaded, valid frame for the entry's key.
                    BridgeFrame found = BridgeFrame.Find(entry.Key);
                    if (!found || !found.Valid) { status.text = "That bridge isn't loaded. Go closer, then refresh."; return; }
                    // The forced flush runs before bridge is replaced, so queued edits go to the
                    // bridge they were made on.
                    FlushPending(true);
                    bridge = found; button = null; buttonMode = false;
                    draft = found.Config.Clamped(); page = PageBridge;
                    Build();
                });
                // Decided when the page is built; a bridge that loads later is enabled only after
                // a rebuild.
                open.interactable = BridgeFrame.Find(entry.Key);
                UiFactory.CleanButton("Delete bridge…", row.transform, new Vector2(290f, -32f), 170f, 28f,
                    () => ConfirmDismantle(entry)).interactable = entry.Ready;
            }
            if (BridgeRegistry.Entries.Count == 0)
                Help(BridgeRegistry.Searching ? "Searching this world's bridges…" : "No bridges listed. Press Refresh to check the world.", 30f);
        }

        private void ConfirmDismantle(BridgeRegistry.Entry entry)
        {
            // A second confirmation replaces the first instead of stacking.
            if (confirmation) Destroy(confirmation);
            confirmation = UiFactory.Block("ConfirmDismantleBackdrop", panel.transform, Vector2.zero, 1080f, 850f, new Color(0f, 0f, 0f, 0.9f));
            GameObject box = UiFactory.OutlineBox("ConfirmDismantle", confirmation.transform, Vector2.zero, 670f, 310f, Gold, 2f);
            UiFactory.Label("Delete " + entry.Title + "?", box.transform, new Vector2(0f, 103f), 610f, 36f, 24, TextAnchor.MiddleCenter, GUIManager.Instance.ValheimOrange).raycastTarget = false;
            UiFactory.Label(entry.Pieces > 0 ? "This will dismantle the bridge frame and all " + entry.Pieces + " attached blocks. Building resources and container contents will drop at the bridge. This cannot be undone."
                : "This will dismantle the empty bridge frame and drop its building resources at the bridge. This cannot be undone.", box.transform, new Vector2(0f, 12f), 600f, 132f,
                17, TextAnchor.MiddleCenter, Beige, false).raycastTarget = false;
            UiFactory.CleanButton("Cancel", box.transform, new Vector2(-145f, -103f), 230f, 42f, () => { Destroy(confirmation); confirmation = null; });
            UiFactory.CleanButton("Dismantle bridge", box.transform, new Vector2(145f, -103f), 230f, 42f, () =>
            {
                // The overlay goes before the dismantle request, so the window is usable again at
                // once.
                Destroy(confirmation); confirmation = null;
                BridgeRegistry.Dismantle(entry);
            });
        }

        // --- Help page -----------------------------------------------------------------

        private void BuildHelp()
        {
            Heading("Building a bridge");
            Help("1. Build a Bridge Frame from the Dynamic Storage hammer section, across the gap. 2. Look at it and press " + BridgesPlugin.EditorKey + ": pick the bridge type, then set its length and width on the SHAPE tab. 3. Build the deck, railings and trusses on the blue blueprint. 4. Build a Bridge Button nearby: it links itself to the nearest bridge. 5. Finish building on the BRIDGE tab.", 84f);
            Help("Pieces on a bridge must touch the blueprint or a piece already on it, and stay inside the faint guide box. Portals, beds, crafting stations, lifts and other bridge frames can't go on a bridge.", 48f);
            Heading("Bridge types");
            for (int i = 0; i < BridgeConfig.TypeNames.Length; i++) Help(BridgeConfig.TypeNames[i] + ": " + BridgeConfig.TypeDescriptions[i], 24f);
            Heading("Good to know");
            Help("Occupied bridges can move. Supported riders, carts and items travel with their link; players can walk off or jump. Travel collision is simplified if enabled, and full collision returns at stops. Riders can still hit the surroundings.", 66f);
            Help("Still bridges avoid repeated piece movement. Moving bridges animate at physics ticks, including distant bridges. You can test-open in build mode, and build or remove pieces whenever stopped, using build poses to hold it part-open.", 66f);
            Heading("Testing");
            Help("DynamicPlatforms Bridges pre-release test build (0.1.4 Beta 4). Every server and client needs the same Bridges version. It works with or without DynamicPlatforms Elevators. Test on a copy of your world. In-game, multiplayer and save/reload checks are NOT RUN yet.", 48f);
        }

        // --- Button page ---------------------------------------------------------------

        private void BuildButton()
        {
            // Only reached in button mode, where button has been checked as valid.
            BridgeFrame linked = button.Bridge;
            Heading("Linked bridge");
            List<BridgeFrame> nearby = button.InRange();
            if (nearby.Count == 0)
                Help("No bridge within " + BridgeLimits.ButtonRange.Value.ToString("0") + " m. Build a Bridge Frame nearby, then link this button.", 40f);
            else
            {
                string[] names = nearby.Select(b => b.BridgeName + " | " + BridgeConfig.TypeNames[(int)b.Config.Type] + " | "
                    + button.Distance(b).ToString("0") + " m").ToArray();
                GameObject pick = Row();
                UiFactory.Label("Bridge", pick.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, Color.white);
                // Preselects the linked bridge, or the first one when it isn't in range, since
                // IndexOf returns -1 and Max turns that into 0.
                UiFactory.Dropdown(pick.transform, new Vector2(55f, 0f), 440f, names, Mathf.Max(0, nearby.IndexOf(linked)),
                    i => status.text = button.Link(nearby[i]));
            }
            GameObject row = Row(40f);
            BorderButton(UiFactory.CleanButton("Link to nearest bridge", row.transform, Vector2.zero, 560f, 36f,
                () => { status.text = button.AutoLink(); }), Gold);

            rowY += 8f;
            Heading("What the button does");
            // Mode choices are enabled only when this player may configure the button.
            ChoiceRow("When used", BridgeButton.ModeNames, () => button.Mode, v => button.SetMode(v), button.CanConfigure);
            Help("Use one button on each bank, or an 'Open only' button outside your gate and a 'Close only' button inside. Range " + BridgeLimits.ButtonRange.Value.ToString("0") + " m from the deck; max " + BridgeLimits.Int(BridgeLimits.MaxButtons) + " buttons per bridge.", 48f);
            if (linked)
            {
                rowY += 8f;
                Heading("Bridge");
                Text state = UiFactory.Label("", Row(30f).transform, Vector2.zero, 790f, 28f, 15, TextAnchor.MiddleLeft, Amber, false);
                // Reads the linked bridge each frame, so the line follows its state and access.
                refreshers.Add(() => { if (state && button && button.Bridge) state.text = button.Bridge.BridgeName + ": " + button.Bridge.StateText + " | " + BridgeFrame.AccessNames[button.Bridge.Access] + " can operate it"; });
            }
        }

        // --- Editing -------------------------------------------------------------------

        // Sends waiting edits at most every 0.2 s and only once the mouse is released (or
        // on close), so dragging a slider doesn't flood the network.
        //
        // A sent config waits for the bridge to report it back. If the bridge's config
        // changes to something else or no confirmation arrives in time, the draft is
        // dropped so the sliders stop showing settings that were never applied.
        private void FlushPending(bool force = false)
        {
            // Nothing is sent without a valid bridge.
            if (!bridge || !bridge.Valid) return;
            // An outstanding send is resolved first: the bridge shows the sent text (it becomes
            // the new base), or a different config or a missed 5 s deadline drops the draft, or
            // else a non-forced call waits. New edits are therefore not sent while an earlier one
            // is unconfirmed.
            if (awaitedConfig != null)
            {
                string now = bridge.Config.Serialize();
                if (now == awaitedConfig) { draftBaseText = now; awaitedConfig = null; }
                else if (now != draftBaseText || Time.unscaledTime >= configDeadline)
                {
                    // Dropping clears the queued edit and the signature, so the next Update
                    // rebuilds the page and, with nothing pending or awaited, Build reloads the
                    // draft from the bridge.
                    awaitedConfig = null; pendingConfig = false; pageSignature = "";
                    if (status) status.text = "Settings changed or the owner did not confirm. Reopen this page before editing.";
                }
                else if (!force) return;
            }
            // A forced call reaching here with a send still awaited sends the new edit anyway,
            // naming the awaited text as expected.
            if (!pendingConfig && !pendingOffset) return;
            if (!force)
            {
                // Non-forced sends wait 0.2 s after the last one and until the mouse button is
                // released.
                if (Time.unscaledTime < nextSend || Input.GetMouseButton(0)) return;
            }
            nextSend = Time.unscaledTime + 0.2f;
            if (pendingConfig)
            {
                string serialized = draft.Clamped().Serialize();
                // Each config send carries the config this draft assumes the bridge holds as well
                // as the new one: the awaited text when one is outstanding, otherwise the text the
                // draft was built from.
                string expected = awaitedConfig ?? draftBaseText;
                bridge.Send("config", p => { p.Write(expected); p.Write(serialized); });
                // The sent text becomes the one to wait for, with 5 s for the bridge to show it.
                awaitedConfig = serialized; configDeadline = Time.unscaledTime + 5f;
                pendingConfig = false;
            }
            if (pendingOffset)
            {
                // Copies are captured so the request carries the values at this moment.
                Vector3 keptMove = moveOffset;
                float keptYaw = moveYaw;
                bridge.Send("offset", p => { p.Write(keptMove); p.Write(keptYaw); });
                pendingOffset = false;
            }
        }

        // --- Widgets -------------------------------------------------------------------

        private static Image Bar(Transform parent, Vector2 position, float width)
        {
            GameObject back = UiFactory.Block("ProgressBack", parent, position, width, 16f, new Color(0f, 0f, 0f, 0.65f));
            back.GetComponent<Image>().raycastTarget = false;
            GameObject fill = UiFactory.Block("ProgressFill", back.transform, Vector2.zero, width - 4f, 12f, GUIManager.Instance.ValheimOrange);
            RectTransform rect = fill.GetComponent<RectTransform>();
            // Anchoring and pivoting the fill on its left edge makes width changes grow it
            // rightwards from a 2 px inset.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f); rect.pivot = new Vector2(0f, 0.5f);
            rect.anchoredPosition = new Vector2(2f, 0f);
            fill.GetComponent<Image>().raycastTarget = false;
            return fill.GetComponent<Image>();
        }

        private static void SetBar(Image fill, float width, float value)
        {
            // The fill is the inner width times the clamped value: a 360 px bar at 0.5 gives (360
            // - 4) × 0.5 = 178 px.
            if (fill) fill.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(0f, (width - 4f) * Mathf.Clamp01(value)));
        }

        private GameObject Row(float height = 42f)
        {
            // Each row takes its height plus an 8 px gap. Anchored to the content's top: with rowY
            // at 12 and height 42 the centre is at -33 and rowY becomes 62.
            float step = height + 8f;
            float centreY = rowY + height * 0.5f;
            GameObject row = UiFactory.Empty("Row", content, new Vector2(0f, -centreY), 820f, height);
            RectTransform rect = row.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -centreY);
            rowY += step;
            return row;
        }

        private void Heading(string text)
        {
            GameObject row = Row(40f);
            // The divider sits near the bottom of the 40 px heading row, under the label.
            UiFactory.Label(text, row.transform, new Vector2(-210f, 6f), 400f, 32f, 16, TextAnchor.MiddleLeft, Color.white);
            UiFactory.Block("SectionDivider", row.transform, new Vector2(0f, -18f), 800f, 2f,
                new Color(0.59f, 0.43f, 0.23f, 0.72f)).GetComponent<Image>().raycastTarget = false;
        }

        private void Help(string text, float height = 58f)
        {
            // Text isn't measured, so each caller passes a height large enough for its text.
            UiFactory.Label(text, Row(height).transform, Vector2.zero, 790f, height, 14, TextAnchor.MiddleLeft, Beige, false).raycastTarget = false;
        }

        private void Warn(string text, float height)
        {
            UiFactory.Label(text, Row(height).transform, Vector2.zero, 790f, height, 14, TextAnchor.MiddleLeft, Warning, false).raycastTarget = false;
        }

        /// <summary>
        /// Unlike LiveFloatRow, this row has no refresher: its slider and value are set only when
        /// the page is built, so changes from elsewhere show after a rebuild.
        /// </summary>
        private void FloatRow(string label, Func<float> get, Action<float> set, float min, float max, float rewind, float step, bool editable, string format)
        {
            GameObject row = Row();
            UiFactory.Label(label, row.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, editable ? Color.white : new Color(0.6f, 0.6f, 0.62f));
            Text value = UiFactory.Label(get().ToString(format), row.transform, new Vector2(285f, 0f), 70f, 30f, 16, TextAnchor.MiddleCenter, null, false);
            Slider slider = UiFactory.CleanSlider(row.transform, new Vector2(38f, 0f), 365f, min, max, Mathf.Clamp(get(), min, max), false, v =>
            {
                // Snaps to the step from zero and clamps: with step 0.5, 80.3 becomes 80.5.
                v = Mathf.Clamp(Mathf.Round(v / step) * step, min, max);
                set(v);
                value.text = v.ToString(format);
            });
            slider.interactable = editable;
            // The reset button moves the slider to the row's default, clamped into range.
            UiFactory.CleanButton("↶", row.transform, new Vector2(365f, 0f), 42f, 30f, () => slider.value = Mathf.Clamp(rewind, min, max)).interactable = editable;
        }

        private void ChoiceRow(string label, string[] options, Func<int> get, Action<int> set, bool editable)
        {
            GameObject row = Row();
            UiFactory.Label(label, row.transform, new Vector2(-290f, 0f), 250f, 34f, 16, TextAnchor.MiddleLeft, editable ? Color.white : new Color(0.6f, 0.6f, 0.62f));
            // Options share 480 px. With two options each is 240 px and centred at -145 + 120 + 60
            // = 35 and 275.
            float width = 480f / options.Length;
            for (int i = 0; i < options.Length; i++)
            {
                int option = i;
                Button choice = UiFactory.CleanButton(options[i], row.transform, new Vector2(-145f + width * 0.5f + i * width + 60f, 0f), width - 8f, 34f, () => set(option));
                choice.interactable = editable;
                // The refresher highlights whichever option the getter returns, so the selection
                // follows the draft or the bridge.
                refreshers.Add(() => SetChoiceState(choice, get() == option));
            }
        }

        private Button TuningButton(string title, string subtitle, Transform parent, Vector2 position, float width, Action action, out Text titleLabel)
        {
            // Styles the button as a large two-line action: title raised 9 px, subtitle below,
            // accent strip on the left edge. The title text is handed back so refreshers can
            // relabel it.
            Button button = UiFactory.CleanButton(title, parent, position, width, 60f, () => action());
            button.GetComponent<Image>().color = new Color(0.23f, 0.16f, 0.085f, 0.98f);
            BorderButton(button, new Color(0.92f, 0.66f, 0.29f, 1f));
            Text label = button.GetComponentInChildren<Text>();
            label.color = new Color(1f, 0.83f, 0.49f, 1f); label.fontSize = 17;
            label.GetComponent<RectTransform>().anchoredPosition = new Vector2(0f, 9f);
            label.GetComponent<RectTransform>().sizeDelta = new Vector2(width - 24f, 28f);
            UiFactory.Label(subtitle, button.transform, new Vector2(0f, -15f), width - 24f, 22f, 13, TextAnchor.MiddleCenter,
                new Color(0.88f, 0.82f, 0.7f, 1f), false).raycastTarget = false;
            UiFactory.Block("TuningAccent", button.transform, new Vector2(-width * 0.5f + 5f, 0f), 4f, 44f,
                new Color(0.94f, 0.67f, 0.27f)).GetComponent<Image>().raycastTarget = false;
            titleLabel = label;
            return button;
        }

        private static void BorderButton(Button target, Color colour)
        {
            RectTransform rect = target.GetComponent<RectTransform>();
            // The outline matches the button's size; its images don't take raycasts, so clicks
            // still reach the button.
            GameObject border = UiFactory.OutlineBox("NavigationBorder", target.transform, Vector2.zero, rect.sizeDelta.x, rect.sizeDelta.y, colour, 1f);
            foreach (Image image in border.GetComponentsInChildren<Image>()) image.raycastTarget = false;
        }

        private static void SetChoiceState(Button target, bool selected)
        {
            if (!target) return;
            target.GetComponent<Image>().color = selected ? new Color(0.43f, 0.24f, 0.08f, 0.98f) : new Color(0.08f, 0.085f, 0.095f, 0.96f);
            // Choice tiles carry a "Title" child; plain buttons fall back to their first Text.
            Text label = target.transform.Find("Title") ? target.transform.Find("Title").GetComponent<Text>() : target.GetComponentInChildren<Text>();
            if (label) label.color = selected ? new Color(1f, 0.78f, 0.4f, 1f) : Color.white;
        }

        private static void SetTabState(Button tab, bool selected)
        {
            tab.GetComponent<Image>().color = selected ? new Color(0.055f, 0.06f, 0.07f, 1f)
                : new Color(0.028f, 0.032f, 0.04f, 0.98f);
            Color border = selected ? new Color(0.96f, 0.67f, 0.25f, 1f)
                : new Color(0.54f, 0.43f, 0.28f, 1f);
            foreach (string edge in new[] { "BorderTop", "BorderBottom", "BorderLeft", "BorderRight" })
            {
                // Only tab edges that exist are recoloured; the accent shows only on the selected
                // tab.
                Transform t = tab.transform.Find(edge);
                if (t) t.GetComponent<Image>().color = border;
            }
            Transform accent = tab.transform.Find("Accent");
            if (accent) accent.gameObject.SetActive(selected);
            Transform label = tab.transform.Find("Title");
            if (label) label.GetComponent<Text>().color = selected ? GUIManager.Instance.ValheimOrange
                : new Color(0.86f, 0.87f, 0.89f, 1f);
        }

        // --- Opacity -------------------------------------------------------------------

        private readonly Dictionary<Image, float> imageAlpha = new Dictionary<Image, float>();

        private void BuildOpacityChrome()
        {
            // The opacity control sits in the header at right.
            opacityChrome = UiFactory.Empty("WindowOpacity", panel.transform, new Vector2(220f, 195f), 440f, 42f);
            UiFactory.Label("Window opacity", opacityChrome.transform, new Vector2(0f, 20f), 360f, 18f, 12,
                TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
            UiFactory.Label("☾", opacityChrome.transform, new Vector2(-204f, 0f), 24f, 24f, 18,
                TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
            UiFactory.Label("☀", opacityChrome.transform, new Vector2(204f, 0f), 24f, 24f, 18,
                TextAnchor.MiddleCenter, GUIManager.Instance.ValheimBeige, false).raycastTarget = false;
            // Opacity runs from 0.25 to 1 so the window never becomes invisible; a missing config
            // entry counts as 1.
            UiFactory.CleanSlider(opacityChrome.transform, Vector2.zero, 350f, 0.25f, 1f,
                Mathf.Clamp(BridgesPlugin.WindowOpacity?.Value ?? 1f, 0.25f, 1f), false,
                value => { if (BridgesPlugin.WindowOpacity != null) BridgesPlugin.WindowOpacity.Value = value; ApplyOpacity(); });

            // Stores the original alpha of every image, inactive ones included, except scrollbar
            // parts and the opacity control, so that control and the scrollbars stay fully
            // visible.
            imageAlpha.Clear();
            foreach (Image image in panel.GetComponentsInChildren<Image>(true))
            {
                if (image.GetComponentInParent<Scrollbar>(true) || image.transform.IsChildOf(opacityChrome.transform)) continue;
                imageAlpha[image] = image.color.a;
            }
            // Applied once here and again every frame from LateUpdate.
            ApplyOpacity();
            FitToScreen();
        }

        private void ApplyOpacity()
        {
            // Each alpha is recomputed from its stored original, so repeated calls don't compound:
            // an image at 0.92 with opacity 0.5 shows 0.46 every time.
            float opacity = Mathf.Clamp(BridgesPlugin.WindowOpacity?.Value ?? 1f, 0.25f, 1f);
            foreach (KeyValuePair<Image, float> item in imageAlpha)
            {
                // Images destroyed since the snapshot are skipped.
                if (!item.Key) continue;
                Color c = item.Key.color; c.a = item.Value * opacity; item.Key.color = c;
            }
        }

        private void LateUpdate()
        {
            // Runs after Update, where refreshers reset button colours with full alpha, so the
            // opacity applied here is the last word each frame.
            if (!panel) return;
            ApplyOpacity();
            FitToScreen();
        }

        private void FitToScreen()
        {
            // Scales the panel down so it fits 90 % of the screen, and never above its normal
            // size.
            if (!panel || Screen.width <= 0 || Screen.height <= 0) return;
            RectTransform container = panel.transform.parent as RectTransform;
            if (!container) return;
            Canvas host = GUIManager.CustomGUIFront.GetComponentInParent<Canvas>();
            Canvas root = host ? host.rootCanvas : null;
            // Screen-space overlay canvases convert points without a camera; other render modes
            // use the root canvas's camera.
            Camera camera = root && root.renderMode != RenderMode.ScreenSpaceOverlay ? root.worldCamera : null;
            // Measures how many screen pixels one unit of the container covers on each axis.
            Vector2 origin = RectTransformUtility.WorldToScreenPoint(camera, container.TransformPoint(Vector3.zero));
            float visualWidth = Vector2.Distance(origin, RectTransformUtility.WorldToScreenPoint(camera, container.TransformPoint(Vector3.right)));
            float visualHeight = Vector2.Distance(origin, RectTransformUtility.WorldToScreenPoint(camera, container.TransformPoint(Vector3.up)));
            // Allowance for the 1000 × 710 panel plus what sticks out, such as the tab row placed
            // above the panel's top edge.
            float contentWidth = 1000f + 12f + 28f, contentHeight = 710f + 105f;
            // With 1 pixel per unit on a 1280 × 720 screen: 1152 / 1040 ≈ 1.11 and 648 / 815 ≈
            // 0.795, so the panel is drawn at about 0.795.
            float scale = Mathf.Min(1f, Screen.width * 0.9f / (contentWidth * Mathf.Max(0.001f, visualWidth)), Screen.height * 0.9f / (contentHeight * Mathf.Max(0.001f, visualHeight)));
            // A scale floor of 0.01 keeps the panel from collapsing to zero size.
            panel.transform.localScale = Vector3.one * Mathf.Max(0.01f, scale);
        }
    }
}
