/*
 * Holds one bridge's settings as a copyable struct, writes them to and reads them from a
 * semicolon-separated key=value text, and pulls them into legal ranges. Parse starts from Default
 * and overrides only the keys it finds; it does not clamp, so callers run Clamped afterwards.
 * WithType and WithEqualLinks each copy the struct, adjust it and finish through Clamped, which
 * rebuilds the per-link arrays and every derived total. The three signature strings group fields
 * into structure, pose and collision inputs, so comparing two configs' strings shows which kind of
 * change happened. SegmentPose pairs a position and rotation for placing points of one link.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace DynamicBridges
{
    /// <summary>
    /// Because this is a struct, assignment copies the fields, but a copy shares the same
    /// LinkLengths and LinkWidths arrays until Clamped replaces them with new ones.
    /// </summary>
    internal struct BridgeConfig
    {
        internal BridgeType Type;
        /// <summary>
        /// Raw requested link count; it can be zero or negative before clamping, which is why
        /// SegmentCount floors it at 1.
        /// </summary>
        internal int Segments;
        internal bool EqualLinks;
        internal float[] LinkLengths;
        internal float[] LinkWidths;
        internal float Length;
        internal float Width;
        /// <summary>
        /// 0, 1 or 2; selects the AnchorNames entry and where ZStart places the deck.
        /// </summary>
        internal int Anchor;
        /// <summary>
        /// 0 or 1 after clamping; Sign turns it into +1 or -1.
        /// </summary>
        internal int FixedEnd;
        /// <summary>
        /// Clamped keeps this between 1 and count-1 for multi-link bridges, and at 1 otherwise.
        /// </summary>
        internal int SplitAfter;
        internal float HingeHeight;
        internal float FoldGap;
        internal float OpenAngle;
        internal float Stagger;
        internal float LiftHeight;
        /// <summary>
        /// 0 or 1 after clamping; 1 together with Retractable makes the deck use links.
        /// </summary>
        internal int RetractMode;
        internal float RetractPercent;
        internal float Drop;
        internal int FoldDown;
        internal float FoldAngle;
        internal float AngularSpeed;
        internal float LinearSpeed;
        internal float Ease;
        internal float AutoClose;
        internal float AboveHeight;
        internal float BelowDepth;
        internal float SideMargin;
        internal float GridSpacing;
        internal bool CollisionAuto;
        internal bool WallLeft;
        internal bool WallRight;
        internal float FloorTop;
        internal float FloorDepth;
        internal float FloorOverhang;
        internal float WallHeight;
        internal float WallThickness;
        internal float WallInset;

        /// <summary>
        /// SpeedUnit uses this to label AngularSpeed in degrees per second for these four types and
        /// LinearSpeed in metres per second for the rest.
        /// </summary>
        internal bool Rotational
        {
            get { return Type == BridgeType.DrawSingle || Type == BridgeType.DrawDouble || Type == BridgeType.Rolling || Type == BridgeType.FoldUp; }
        }
        internal bool Chain { get { return Type == BridgeType.Rolling || Type == BridgeType.FoldUp; } }
        internal bool Telescope { get { return Type == BridgeType.Retractable && RetractMode == 1; } }
        /// <summary>
        /// DrawDouble and VerticalLift report no fixed end; every other type does.
        /// </summary>
        internal bool HasFixedEnd { get { return Type != BridgeType.DrawDouble && Type != BridgeType.VerticalLift; } }
        internal int SegmentCount { get { return Mathf.Max(1, Segments); } }

        // +1 when the fixed end is the start end.
        internal float Sign { get { return FixedEnd == 0 ? 1f : -1f; } }

        /// <summary>
        /// With Length 8, Anchor 0 spans 0..8, Anchor 2 spans -8..0, and any other value, including
        /// 1, centres it at -4..4.
        /// </summary>
        internal float ZStart { get { return Anchor == 0 ? 0f : Anchor == 2 ? -Length : -Length * 0.5f; } }
        internal float ZEnd { get { return ZStart + Length; } }

        /// <summary>
        /// UsesLinks and MinLinks test the same set of types, so every linked bridge needs at least
        /// two links and every other bridge one.
        /// </summary>
        internal static bool UsesLinks(BridgeType type, int retractMode)
        {
            return type == BridgeType.DrawDouble || type == BridgeType.Rolling || type == BridgeType.FoldUp || (type == BridgeType.Retractable && retractMode == 1);
        }

        internal bool HasLinks { get { return UsesLinks(Type, RetractMode); } }

        internal static int MinLinks(BridgeType type, int retractMode)
        {
            return type == BridgeType.DrawDouble || type == BridgeType.Rolling || type == BridgeType.FoldUp || (type == BridgeType.Retractable && retractMode == 1) ? 2 : 1;
        }

        /// <summary>
        /// Falls back to the equal split when the arrays are missing or the index is out of range;
        /// with Length 8 and Segments 0 every link reports 8.
        /// </summary>
        internal float LinkLength(int i) { return LinkLengths != null && i >= 0 && i < LinkLengths.Length ? LinkLengths[i] : Length / SegmentCount; }
        internal float LinkWidth(int i) { return LinkWidths != null && i >= 0 && i < LinkWidths.Length ? LinkWidths[i] : Width; }

        /// <summary>
        /// Six entries, matching the 0..5 range that Parse and Clamped force on Type.
        /// </summary>
        internal static readonly string[] TypeNames = { "Drawbridge", "Double drawbridge", "Vertical lift", "Retractable", "Rolling", "Fold-up" };

        internal static readonly string[] TypeDescriptions =
        {
            "The deck tilts up around a hinge at one end.",
            "Two leaves tilt up from both ends and meet.",
            "The whole deck rises straight up.",
            "The deck slides back, or telescopes.",
            "Links curl up into a roll at one end.",
            "Links fold up and down into an N at one end."
        };

        internal static readonly string[] AnchorNames = { "Start (End A)", "Centre", "Far end (End B)" };

        /// <summary>
        /// Returns a new value on every call; LinkLengths and LinkWidths stay null, so Clamped
        /// builds them from Length, Width and Segments.
        /// </summary>
        internal static BridgeConfig Default { get { return new BridgeConfig
        {
            Type = BridgeType.DrawSingle,
            Segments = 1,
            EqualLinks = true,
            Length = 8f,
            Width = 4f,
            Anchor = 0,
            FixedEnd = 0,
            SplitAfter = 1,
            HingeHeight = 0f,
            FoldGap = 1f,
            OpenAngle = 80f,
            Stagger = 0f,
            LiftHeight = 6f,
            RetractMode = 0,
            RetractPercent = 1f,
            Drop = 0f,
            FoldDown = 0,
            FoldAngle = 45f,
            AngularSpeed = 30f,
            LinearSpeed = 2f,
            Ease = 0.6f,
            AutoClose = 0f,
            AboveHeight = 4f,
            BelowDepth = 2f,
            SideMargin = 1f,
            GridSpacing = 2f,
            CollisionAuto = true,
            FloorTop = 0f,
            FloorDepth = 0.3f,
            FloorOverhang = 0f,
            WallLeft = false,
            WallRight = false,
            WallHeight = 2.5f,
            WallThickness = 0.3f,
            WallInset = 0f
        }; } }

        /// <summary>
        /// Raises the link count to each type's minimum before clamping; DrawDouble from one link
        /// gives Segments 2 and SplitAfter 1, and from five links gives SplitAfter 2. Retractable
        /// in mode 0 keeps Segments here, but Clamped then reduces it to one link because that mode
        /// uses no links.
        /// </summary>
        internal BridgeConfig WithType(BridgeType type)
        {
            BridgeConfig c = this;
            c.Type = type;
            if (type == BridgeType.DrawDouble)
            {
                c.Segments = Mathf.Max(2, c.Segments);
                c.SplitAfter = c.Segments / 2;
            }
            else if (type == BridgeType.DrawSingle || type == BridgeType.VerticalLift)
                c.Segments = 1;
            else if (type == BridgeType.Rolling)
            {
                c.Segments = Mathf.Max(4, c.Segments);
                // Rolling keeps an existing fold angle up to 90 and resets anything larger to 45.
                if (c.FoldAngle > 90f) c.FoldAngle = 45f;
            }
            else if (type == BridgeType.FoldUp)
            {
                c.Segments = Mathf.Max(3, c.Segments);
                // FoldUp always gets 90, which is also the ceiling Clamped applies to this type.
                c.FoldAngle = 90f;
            }
            else if (type == BridgeType.Retractable && c.RetractMode == 1)
                c.Segments = Mathf.Max(3, c.Segments);
            return c.Clamped();
        }

        // ---- text format ----

        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Joins values with commas and returns an empty string for null; ParseList turns that
        /// empty string back into null, so a missing list survives a round trip.
        /// </summary>
        private static string List(float[] values)
        {
            if (values == null) return "";
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < values.Length; i++) { if (i > 0) b.Append(','); b.Append(F(values[i])); }
            return b.ToString();
        }

        /// <summary>
        /// Entries that fail to parse or are not finite are dropped without a placeholder, so
        /// "1,x,2" becomes [1, 2] and later entries shift to earlier links.
        /// </summary>
        private static float[] ParseList(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            List<float> values = new List<float>();
            foreach (string part in text.Split(','))
            {
                float f;
                if (float.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && !float.IsNaN(f) && !float.IsInfinity(f))
                    values.Add(f);
            }
            return values.Count > 0 ? values.ToArray() : null;
        }

        /// <summary>
        /// Floats pass through F, which uses the invariant culture and at most three decimals, so
        /// the decimal point never collides with the ';' or ',' separators but finer precision is
        /// lost on the way out.
        /// </summary>
        internal string Serialize()
        {
            StringBuilder b = new StringBuilder();
            b.Append("t=").Append((int)Type).Append(";n=").Append(Segments).Append(";eq=").Append(EqualLinks ? 1 : 0)
             .Append(";l=").Append(F(Length)).Append(";w=").Append(F(Width));
            // Custom lists are written only when EqualLinks is off. Otherwise the reader rebuilds
            // the links from the length, width and count.
            if (!EqualLinks)
                b.Append(";ll=").Append(List(LinkLengths)).Append(";lw=").Append(List(LinkWidths));
            // Everything from here on is written on every call, whatever the bridge type.
            b.Append(";an=").Append(Anchor).Append(";fe=").Append(FixedEnd)
             .Append(";sa=").Append(SplitAfter).Append(";hh=").Append(F(HingeHeight)).Append(";fg=").Append(F(FoldGap))
             .Append(";oa=").Append(F(OpenAngle)).Append(";st=").Append(F(Stagger))
             .Append(";lh=").Append(F(LiftHeight)).Append(";rm=").Append(RetractMode).Append(";rp=").Append(F(RetractPercent)).Append(";dr=").Append(F(Drop))
             .Append(";fd=").Append(FoldDown).Append(";fa=").Append(F(FoldAngle))
             .Append(";as=").Append(F(AngularSpeed)).Append(";ls=").Append(F(LinearSpeed)).Append(";ea=").Append(F(Ease)).Append(";ac=").Append(F(AutoClose))
             .Append(";ab=").Append(F(AboveHeight)).Append(";be=").Append(F(BelowDepth)).Append(";sm=").Append(F(SideMargin)).Append(";gs=").Append(F(GridSpacing))
             .Append(";ca=").Append(CollisionAuto ? 1 : 0).Append(";ft=").Append(F(FloorTop)).Append(";fp=").Append(F(FloorDepth)).Append(";fo=").Append(F(FloorOverhang))
             .Append(";wl=").Append(WallLeft ? 1 : 0).Append(";wr=").Append(WallRight ? 1 : 0).Append(";wh=").Append(F(WallHeight)).Append(";wt=").Append(F(WallThickness)).Append(";wi=").Append(F(WallInset));
            return b.ToString();
        }

        // Parses a serialized config. Unknown keys and non-finite values are ignored;
        // missing keys keep their defaults.
        internal static BridgeConfig Parse(string text)
        {
            // An empty or null string returns Default unchanged, with Anchor 0.
            BridgeConfig c = Default;
            if (string.IsNullOrEmpty(text)) return c;
            // Set after the empty check, so any non-empty text lacking an "an" key gets the centre
            // anchor instead of Default's 0.
            c.Anchor = 1;
            foreach (string part in text.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Skips parts with no '=' and parts whose key would be empty, such as a trailing
                // empty part after the last ';'.
                if (eq <= 0) continue;
                string key = part.Substring(0, eq);
                // Only the first '=' splits the part, so a value may itself contain '='.
                string value = part.Substring(eq + 1);
                if (key == "ll") c.LinkLengths = ParseList(value);
                else if (key == "lw") c.LinkWidths = ParseList(value);
                else
                {
                    float f;
                    // Every value, integers and flags included, must parse as a finite float or
                    // the key is skipped; integer fields take the rounded value, so "2.6" becomes
                    // 3.
                    if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out f) || float.IsNaN(f) || float.IsInfinity(f)) continue;
                    int r = Mathf.RoundToInt(f);
                    // Out-of-range type numbers are clamped, so 9 becomes 5 and -1 becomes 0.
                    if (key == "t") c.Type = (BridgeType)Mathf.Clamp(r, 0, 5);
                    else if (key == "n") c.Segments = r;
                    else if (key == "eq") c.EqualLinks = r != 0;
                    else if (key == "l") c.Length = f;
                    else if (key == "w") c.Width = f;
                    else if (key == "an") c.Anchor = r;
                    else if (key == "fe") c.FixedEnd = r;
                    else if (key == "sa") c.SplitAfter = r;
                    else if (key == "hh") c.HingeHeight = f;
                    else if (key == "fg") c.FoldGap = f;
                    else if (key == "oa") c.OpenAngle = f;
                    else if (key == "st") c.Stagger = f;
                    else if (key == "lh") c.LiftHeight = f;
                    else if (key == "rm") c.RetractMode = r;
                    else if (key == "rp") c.RetractPercent = f;
                    else if (key == "dr") c.Drop = f;
                    else if (key == "fd") c.FoldDown = r;
                    else if (key == "fa") c.FoldAngle = f;
                    else if (key == "as") c.AngularSpeed = f;
                    else if (key == "ls") c.LinearSpeed = f;
                    else if (key == "ea") c.Ease = f;
                    else if (key == "ac") c.AutoClose = f;
                    else if (key == "ab") c.AboveHeight = f;
                    else if (key == "be") c.BelowDepth = f;
                    else if (key == "sm") c.SideMargin = f;
                    else if (key == "gs") c.GridSpacing = f;
                    else if (key == "ca") c.CollisionAuto = r != 0;
                    else if (key == "ft") c.FloorTop = f;
                    else if (key == "fp") c.FloorDepth = f;
                    else if (key == "fo") c.FloorOverhang = f;
                    else if (key == "wl") c.WallLeft = r != 0;
                    else if (key == "wr") c.WallRight = r != 0;
                    else if (key == "wh") c.WallHeight = f;
                    else if (key == "wt") c.WallThickness = f;
                    else if (key == "wi") c.WallInset = f;
                }
            }
            // A custom link set needs both lists; if either is missing the config falls back to
            // equal links.
            if (c.LinkLengths == null || c.LinkWidths == null) c.EqualLinks = true;
            return c;
        }

        // ---- normalization ----

        private static float Q(float v, float step) { return Mathf.Round(v / step) * step; }

        // Clamps every field into range, quantizes it, and rebuilds the per-link
        // lengths and widths from either the equal split or the custom link set.
        internal BridgeConfig Clamped(bool preserveGeometry = false)
        {
            // preserveGeometry swaps each BridgeLimits ceiling from Value to Max, so loaded
            // geometry above the current limits survives.
            BridgeConfig result = this;
            result.Type = (BridgeType)Mathf.Clamp((int)result.Type, 0, 5);
            result.RetractMode = Mathf.Clamp(result.RetractMode, 0, 1);
            // Linked types clamp the count between their minimum and the segment limit; all other
            // types always get exactly one link, whatever Segments holds.
            int count = UsesLinks(result.Type, result.RetractMode) ? Mathf.Clamp(result.Segments, MinLinks(result.Type, result.RetractMode), preserveGeometry ? Mathf.RoundToInt(BridgeLimits.MaxSegments.Max) : BridgeLimits.Int(BridgeLimits.MaxSegments)) : 1;

            // Converting a custom multi-link bridge into a single-link one keeps its
            // total length and its widest link.
            if (count == 1 && LinkLengths != null && LinkLengths.Length > 1)
            {
                // Sums the old links and keeps the widest, never below 1; links [3, 2.5] with
                // widths [4, 5] become Length 5.5 and Width 5, then the equal branch below uses
                // them.
                float converted = 0f;
                float convertedWidth = 1f;
                foreach (float value in LinkLengths) converted += value;
                if (LinkWidths != null) foreach (float value in LinkWidths) convertedWidth = Mathf.Max(convertedWidth, value);
                result.Length = converted;
                result.Width = convertedWidth;
                result.EqualLinks = true;
            }

            float maxLength = preserveGeometry ? BridgeLimits.MaxLength.Max : BridgeLimits.MaxLength.Value;
            float maxWidth = preserveGeometry ? BridgeLimits.MaxWidth.Max : BridgeLimits.MaxWidth.Value;
            float[] lengths = new float[count];
            float[] widths = new float[count];
            // The equal branch runs when the flag is set or either list is missing or empty, and
            // sets the flag so the result is consistent.
            if (result.EqualLinks || result.LinkLengths == null || result.LinkWidths == null || result.LinkLengths.Length == 0 || result.LinkWidths.Length == 0)
            {
                // The total is quantized before division, so single links need not be multiples of
                // 0.25: 10 over 3 links gives about 3.333 each.
                float total = Q(Mathf.Clamp(result.Length, 1f, maxLength), 0.25f);
                float widest = Q(Mathf.Clamp(result.Width, 1f, maxWidth), 0.25f);
                for (int i = 0; i < count; i++) { lengths[i] = total / count; widths[i] = widest; }
                result.EqualLinks = true;
            }
            else
            {
                // A list shorter than the link count is padded with its last entry, so lengths [2,
                // 3] over four links become [2, 3, 3, 3]; extra entries beyond the count are
                // dropped.
                for (int i = 0; i < count; i++)
                {
                    float rawLength = i < result.LinkLengths.Length ? result.LinkLengths[i] : result.LinkLengths[result.LinkLengths.Length - 1];
                    float rawWidth = i < result.LinkWidths.Length ? result.LinkWidths[i] : result.LinkWidths[result.LinkWidths.Length - 1];
                    lengths[i] = Q(Mathf.Clamp(rawLength, 0.5f, maxLength), 0.25f);
                    widths[i] = Q(Mathf.Clamp(rawWidth, 1f, maxWidth), 0.25f);
                }
                float cappedTotal = 0f;
                foreach (float l in lengths) cappedTotal += l;
                // Scales every link proportionally when the sum is too long, without
                // re-quantizing; three links of 10 against a limit of 20 become about 6.667 each.
                if (cappedTotal > maxLength)
                    for (int i = 0; i < count; i++) lengths[i] = lengths[i] * maxLength / cappedTotal;
            }
            // Length and Width are always rebuilt as the sum and the maximum of the link arrays,
            // so they cannot disagree with the links after clamping.
            float length = 0f;
            float width = 0f;
            for (int i = 0; i < count; i++) { length += lengths[i]; width = Mathf.Max(width, widths[i]); }
            result.Segments = count;
            result.LinkLengths = lengths;
            result.LinkWidths = widths;
            result.Length = length;
            result.Width = width;
            result.FixedEnd = Mathf.Clamp(result.FixedEnd, 0, 1);
            result.Anchor = Mathf.Clamp(result.Anchor, 0, 2);
            // A SplitAfter of zero or less defaults to half the links; with five links 0 becomes 2
            // and 9 becomes 4.
            result.SplitAfter = count < 2 ? 1 : Mathf.Clamp(result.SplitAfter <= 0 ? count / 2 : result.SplitAfter, 1, count - 1);
            result.HingeHeight = Q(Mathf.Clamp(result.HingeHeight, -3f, 3f), 0.05f);
            result.FoldGap = Q(Mathf.Clamp(result.FoldGap, 0f, 6f), 0.05f);
            result.OpenAngle = Q(Mathf.Clamp(result.OpenAngle, 5f, 120f), 0.5f);
            result.Stagger = Q(Mathf.Clamp(result.Stagger, 0f, 0.8f), 0.01f);
            result.LiftHeight = Q(Mathf.Clamp(result.LiftHeight, 0.5f, preserveGeometry ? BridgeLimits.MaxLiftHeight.Max : BridgeLimits.MaxLiftHeight.Value), 0.05f);
            result.RetractPercent = Q(Mathf.Clamp(result.RetractPercent, 0.1f, 1f), 0.01f);
            result.Drop = Q(Mathf.Clamp(result.Drop, 0f, 3f), 0.05f);
            result.FoldDown = Mathf.Clamp(result.FoldDown, 0, 1);
            // FoldUp caps the fold angle at 90; every other type allows up to 180.
            result.FoldAngle = Q(Mathf.Clamp(result.FoldAngle, 5f, result.Type == BridgeType.FoldUp ? 90f : 180f), 0.5f);
            result.AngularSpeed = Q(Mathf.Clamp(result.AngularSpeed, 1f, preserveGeometry ? BridgeLimits.MaxAngularSpeed.Max : BridgeLimits.MaxAngularSpeed.Value), 0.5f);
            result.LinearSpeed = Q(Mathf.Clamp(result.LinearSpeed, 0.1f, preserveGeometry ? BridgeLimits.MaxLinearSpeed.Max : BridgeLimits.MaxLinearSpeed.Value), 0.05f);
            result.Ease = Q(Mathf.Clamp01(result.Ease), 0.01f);
            result.AutoClose = Q(Mathf.Clamp(result.AutoClose, 0f, 600f), 0.5f);
            result.AboveHeight = Q(Mathf.Clamp(result.AboveHeight, 1f, preserveGeometry ? BridgeLimits.MaxBuildAbove.Max : BridgeLimits.MaxBuildAbove.Value), 0.25f);
            result.BelowDepth = Q(Mathf.Clamp(result.BelowDepth, 0f, 10f), 0.25f);
            result.SideMargin = Q(Mathf.Clamp(result.SideMargin, 0f, 4f), 0.25f);
            result.GridSpacing = Q(Mathf.Clamp(result.GridSpacing, 0.5f, 4f), 0.25f);
            result.FloorTop = Q(Mathf.Clamp(result.FloorTop, 0f, 1f), 0.05f);
            result.FloorDepth = Q(Mathf.Clamp(result.FloorDepth, 0.05f, 2f), 0.05f);
            result.FloorOverhang = Q(Mathf.Clamp(result.FloorOverhang, 0f, 3f), 0.05f);
            // The floor of this range depends on FloorTop, so FloorTop must be clamped first, as
            // it is above.
            result.WallHeight = Q(Mathf.Clamp(result.WallHeight, Mathf.Max(0.5f, result.FloorTop + 0.25f), 40f), 0.05f);
            // Width is the widest link, so starting here and taking the minimum yields the
            // narrowest link.
            float narrowestLink = result.Width;
            foreach (float linkWidth in widths) narrowestLink = Mathf.Min(narrowestLink, linkWidth);
            // Thickness may use at most half the narrowest link, so two walls never exceed that
            // link's width; a 1-wide link caps it at 0.5.
            result.WallThickness = Q(Mathf.Clamp(result.WallThickness, 0.1f, Mathf.Min(2f, narrowestLink * 0.5f)), 0.05f);
            // Rounded down rather than to nearest, so the largest inset plus thickness stays
            // within half the narrowest link.
            float maxWallInset = Mathf.Floor((narrowestLink * 0.5f - result.WallThickness) / 0.05f) * 0.05f;
            // The outer Min guards against Q rounding a clamped value up past maxWallInset.
            result.WallInset = Mathf.Min(maxWallInset, Q(Mathf.Clamp(result.WallInset, -2f, maxWallInset), 0.05f));
            return result;
        }

        // A changed value may not exceed the current limits; values left unchanged may
        // stay above them, so a bridge built under higher limits keeps its geometry.
        internal bool WithinChangedLimits(BridgeConfig previous)
        {
            // Each check fires only when the field differs from previous; with a length limit of
            // 25, an unchanged length of 30 passes, but a new length of 31 fails. Length gets a
            // 0.001 allowance for float sums.
            if (Segments != previous.Segments && Segments > BridgeLimits.Int(BridgeLimits.MaxSegments)) return false;
            if (Length != previous.Length && Length > BridgeLimits.MaxLength.Value + 0.001f) return false;
            if (LiftHeight != previous.LiftHeight && LiftHeight > BridgeLimits.MaxLiftHeight.Value) return false;
            if (AboveHeight != previous.AboveHeight && AboveHeight > BridgeLimits.MaxBuildAbove.Value) return false;
            if (AngularSpeed != previous.AngularSpeed && AngularSpeed > BridgeLimits.MaxAngularSpeed.Value) return false;
            if (LinearSpeed != previous.LinearSpeed && LinearSpeed > BridgeLimits.MaxLinearSpeed.Value) return false;
            // Links beyond the previous count are treated as changed, so new links must respect
            // the current width limit.
            for (int i = 0; i < SegmentCount; i++)
                if ((i >= previous.SegmentCount || LinkWidth(i) != previous.LinkWidth(i)) && LinkWidth(i) > BridgeLimits.MaxWidth.Value) return false;
            return true;
        }

        // Switching to equal lengths redistributes the total across the links; switching to
        // custom keeps the same links but puts them in control. Widths are carried across
        // too, so toggling the mode later starts from what the player already saw.
        internal BridgeConfig WithEqualLinks(bool equal)
        {
            // The first Clamped fills the link arrays from the current state so the second one has
            // them to work with. Going to equal, custom lengths [2, 6] with widths [3, 5] become
            // lengths [4, 4] and widths [5, 5], since the equal branch uses the widest width.
            BridgeConfig c = Clamped();
            c.EqualLinks = equal;
            return c.Clamped();
        }

        /// <summary>
        /// Reads through LinkLength and LinkWidth, so a config with missing arrays still yields the
        /// equal-split signature.
        /// </summary>
        private string LinkSignature
        {
            get
            {
                StringBuilder b = new StringBuilder();
                for (int i = 0; i < SegmentCount; i++) b.Append(F(LinkLength(i))).Append('x').Append(F(LinkWidth(i))).Append(' ');
                return b.ToString();
            }
        }

        // What the built deck actually is; fields outside this signature only affect the animation.
        internal string StructureSignature
        {
            // Values go through F, so differences finer than three decimals do not alter the
            // signature.
            get { return ((int)Type) + "|" + Anchor + "|" + LinkSignature + "|" + FixedEnd + "|" + SplitAfter + "|" + RetractMode + "|" + F(SideMargin) + "|" + F(AboveHeight) + "|" + F(BelowDepth) + "|" + F(GridSpacing); }
        }

        // What the default pose depends on.
        internal string PoseSignature
        {
            // Compared like StructureSignature; none of these fields appears in it, so a pose-only
            // change leaves the structure string unchanged.
            get { return F(OpenAngle) + "|" + F(Stagger) + "|" + F(LiftHeight) + "|" + F(RetractPercent) + "|" + F(Drop) + "|" + FoldDown + "|" + F(FoldAngle) + "|" + F(HingeHeight) + "|" + F(FoldGap); }
        }

        /// <summary>
        /// Depends only on Type, through Rotational.
        /// </summary>
        internal string SpeedUnit { get { return Rotational ? "°/s" : "m/s"; } }

        // Inputs that can change generated collision meshes but not the visual deck.
        internal string CollisionSignature
        {
            get
            {
                // The two wall flags are written side by side with no separator, forming a
                // two-digit field such as "10".
                return (CollisionAuto ? 1 : 0) + "|" + F(FloorTop) + "|" + F(FloorDepth) + "|" + F(FloorOverhang) +
                       "|" + (WallLeft ? 1 : 0) + (WallRight ? 1 : 0) + "|" + F(WallHeight) + "|" + F(WallThickness) + "|" + F(WallInset);
            }
        }
    }

    /// <summary>
    /// Places one link; Apply maps a point in the link's local space into the space the position
    /// and rotation are expressed in.
    /// </summary>
    internal struct SegmentPose
    {
        internal Vector3 Position;
        internal Quaternion Rotation;

        /// <summary>
        /// Rotates first, then offsets; a 90-degree turn about Y maps local (0, 0, 1) to (1, 0, 0)
        /// before Position is added.
        /// </summary>
        internal Vector3 Apply(Vector3 p) { return Position + Rotation * p; }

        internal static readonly SegmentPose Identity = new SegmentPose { Position = Vector3.zero, Rotation = Quaternion.identity };
    }
}
