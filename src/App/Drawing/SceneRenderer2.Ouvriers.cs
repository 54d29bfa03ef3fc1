/*
 * Draws an animated timeline strip: buildings in bays along a baseline, stick-figure workers, a
 * crane hook lowering a plank, and a progress bar. DrawTimelineLabeled drives it. It swaps the
 * shared matiere colour for the team entry's material and draws the back frame, baseline and bar.
 * LayoutWorkers then places the buildings, the crossing scene fills any space left, and the worker
 * row and front frame follow. DrawCraneHook hangs its rope from the hand point that
 * DrawWorkerFigure returns. matiere is restored in a finally block even when drawing throws.
 */
using System.Drawing.Drawing2D;
using App.Planning;

namespace App.Drawing;

internal static partial class SceneRenderer2 {
    /// <summary>
    /// True only while the chosen style is Chantier.
    /// </summary>
    public static bool ChargementEnBriques => StyleChoisi == SceneStyle.Chantier;

    /// <summary>
    /// Scales every length by al and multiplies each forward x offset by an, so its sign mirrors
    /// the figure. Returns the hand point and the head centre.
    /// </summary>
    private static (PointF, PointF) DrawWorkerFigure(Graphics g, float aj, float ak, float al, Color am, int an,
        double ao, PoseKind2 ap, Emblem aq, float ar) {
        using Pen @as = CreatePen(am, al);
        using SolidBrush at = new SolidBrush(am);

        // Only Debout bobs: at scale 1 the torso and head move up to 0.4 px either way, at 1.7
        // times the time rate.
        float au = ap == PoseKind2.Debout ? (float)Math.Sin(ao * 1.7) * 0.4f * al : 0f;
        PointF av = ap == PoseKind2.Court
            ? new PointF(aj, ak - 9f * al)
            : ap == PoseKind2.Assis
            ? new PointF(aj, ak - 7f * al)
            : new PointF(aj, ak - 9f * al);
        switch (ap) {
            case PoseKind2.Court:
                // The feet swing in mirror: at time pi/2 the angle is 0.65, and sin(0.65) is about
                // 0.61, so the feet land about 4.2 units ahead and behind.
                float ba = (float)Math.Sin(ao) * 0.65f;
                g.DrawLine(@as, av, new PointF(aj + (float)Math.Sin(ba) * 7f * al, ak));
                g.DrawLine(@as, av, new PointF(aj + (float)Math.Sin(-ba) * 7f * al, ak));
                break;
            // Assis, les jambes vont à l'horizontale.
            case PoseKind2.Assis:
                // The knee sits 6.5 units forward at hip height, then the shin drops to the ground
                // leaning half a unit further.
                PointF az = new PointF(aj + an * 6.5f * al, av.Y);
                g.DrawLine(@as, av, az);
                g.DrawLine(@as, az, new PointF(az.X + an * 0.5f * al, ak));
                break;
            default:
                g.DrawLine(@as, av, new PointF(aj - 3f * al, ak));
                g.DrawLine(@as, av, new PointF(aj + 3f * al, ak));
                break;
        }
        // The bob is added only from here on, so the feet stay planted while the torso and head
        // move.
        PointF aw = new PointF(aj + an * 1.5f * al, av.Y - 9f * al + au);          // épaules
        g.DrawLine(@as, av, aw);
        PointF ax = new PointF(aj + an * 2.5f * al, av.Y - 12.7f * al + au);       // tête
        float ay = 4.2f * al;
        g.FillEllipse(at, ax.X - ay, ax.Y - ay, ay * 2f, ay * 2f);
        // The head disc is always filled; the emblem model is drawn over it only when DrawOrb
        // returns false.
        if (!SceneRenderer.DrawOrb(g, ax.X, ax.Y, ay, ar, ao)) {
            DrawWorkerModel(g, aq, ax, al, an, ao);
        }

        PointF bb = new PointF(aj + an * 1.2f * al, av.Y - 7f * al + au);          // main
        return (bb, ax);
    }

    /// <summary>
    /// A negative Modele draws nothing. Translating and scaling let Emblems.Draw work around the
    /// origin in unscaled units, and Restore keeps that transform out of later drawing.
    /// </summary>
    private static void DrawWorkerModel(Graphics aj, Emblem ak, PointF al, float am, int an, double ao) {
        if (ak.Modele < 0) return;
        GraphicsState ap = aj.Save();
        aj.TranslateTransform(al.X, al.Y);
        aj.ScaleTransform(am, am);
        Emblems.Draw(aj, ak, 0f, 0f, an, (float)ao);
        aj.Restore(ap);
    }

    // ---------------- Décor : des cartons, pas de rues ----------------

    private static void DrawPlank(Graphics aj, PointF ak, float al, int am) {
        // The box is 5.5 by 7 units and extends right of the point for a positive direction, left
        // otherwise. The light face is inset 0.8 on the sides and bottom and 1.4 at the top.
        RectangleF an = new RectangleF(am > 0 ? ak.X : ak.X - 5.5f * al, ak.Y, 5.5f * al, 7f * al);
        using (SolidBrush ap = new SolidBrush(Color.FromArgb(150, 112, 74))) aj.FillRectangle(ap, an);
        using (SolidBrush aq = new SolidBrush(Color.FromArgb(225, 232, 245))) {
            aj.FillRectangle(aq, an.X + 0.8f * al, an.Y + 1.4f * al, an.Width - 1.6f * al, an.Height - 2.2f * al);
        }
        // Below scale 1 only the two fills are drawn.
        if (al < 1f) return;
        using Pen ar = new Pen(Color.FromArgb(150, 62, 99, 221), Math.Max(0.6f, 0.5f * al));
        for (int @as = 0; @as < 3; @as++) {
            aj.DrawLine(ar, an.X + 1.6f * al, an.Y + (2.8f + @as * 1.4f) * al, an.Right - 1.6f * al, an.Y + (2.8f + @as * 1.4f) * al);
        }
    }

    /// <summary>
    /// The figure's x is offset per 7-unit step of time. Bravo ends the method early; otherwise a
    /// jolt shows during a move, the crane hook when both hook progress and target are given, else
    /// a stop or relaxed pose. The scale is size over 26, so 36 gives about 1.38.
    /// </summary>
    private static void DrawWorkerRow(Graphics aj, float ak, float al, float am, double an, Emblem ao, float? ap, bool aq, float ar = 0f, double? @as = null, PointF? at = null) {
        var au = new StepCounter { Step = ar };
        float av = am / 26f;
        if (aq) {
            // Bravo : la figure s'anime avec son rythme naturel d'avant, pas gelée.
            DrawIconWithBrush(aj, ak, al, am, Texte, an * 4d, PoseKind.Bravo, ao, null, 1);
            return;
        }

        // Time 15.5 gives step 2 and phase 1.5.
        long aw = (long)Math.Floor(an / 7d);                 // pas entier atteint
        double ax = an - aw * 7d;                       // phase dans le pas, 0 à 7
        // A move uses the first 1.4 of each step and happens only when Step is positive.
        bool bp = au.Step > 0f && ax < 1.4;
        double ay = bp ? Ease(ax / 1.4) : 1d;
        // Eases from the previous step's offset to the current one; outside a move the factor is
        // 1, so the figure rests at the current offset.
        float az = SwingOffset(aw - 1, ref au) + (SwingOffset(aw, ref au) - SwingOffset(aw - 1, ref au)) * (float)ay;

        ak += az;
        // While moving, the figure faces its direction of travel. At rest it faces right when
        // there is no target or the target lies at or right of it.
        int ba = bp ? Math.Sign(SwingOffset(aw, ref au) - SwingOffset(aw - 1, ref au)) : (!ap.HasValue || ap.Value >= ak ? 1 : -1);
        // A zero sign would collapse every forward offset, so it falls back to 1.
        if (ba == 0) ba = 1;
        if (bp) {
            DrawIconWithBrush(aj, ak, al, am, Texte, an * 14d, PoseKind.ArretNetAvecChoc, ao, null, ba);  // secousse : le Choc, jamais le flou
        } else if (@as.HasValue && at.HasValue) {
            DrawCraneHook(aj, ak, al, av, an, ao, @as.Value, at.Value, am);
        } else {
            // With a target, the first 4.2 of each step (60%) shows the sharp stop.
            bool pb = ap.HasValue && ax < 4.199999999999999;
            DrawIconWithBrush(aj, ak, al, am, Texte, an, pb ? PoseKind.ArretNet : PoseKind.Doux, ao, ap, ba);
        }
    }

    private static void DrawCraneHook(Graphics aj, float ak, float al, float am, double an, Emblem ao,
        double ap, PointF aq, float ar) {
        (PointF @as, _) = DrawWorkerFigure(aj, ak, al - GetRhythmPulse(false) * am, am, Texte, 1, an,
            PoseKind2.Debout, ao, ar);
        using Pen at = CreatePen(Texte, am);
        PointF bb = @as;
        double av;
        // Up to 0.40 the lift eases from 0 to 1, and it falls linearly back to 0 by 0.50. It holds
        // at 0 until 0.62, then eases up to AlCourse. At 0.45 the lift is 0.5.
        if (ap < 0.40) {
            av = Ease(ap / 0.40);
        } else if (ap < 0.50) {
            av = 1d - (ap - 0.40) / 0.10;
        } else if (ap < 0.62) {
            av = 0d;
        } else {
            av = Ease((ap - 0.62) / 0.38) * AlCourse;
        }
        // The hook hangs 7 units above the target plus 7 more per unit of lift.
        PointF aw = new PointF(aq.X, aq.Y - 7f * am - (float)av * 7f * am);
        float ax = aw.X - bb.X;
        float ay = aw.Y - bb.Y;
        float az = MathF.Sqrt(ax * ax + ay * ay);
        float ba = 9.5f * am;
        // The rope is capped at 9.5 units by pulling the hook back along its line toward the hand.
        if (az > ba) {
            aw = new PointF(bb.X + ax / az * ba, bb.Y + ay / az * ba);
        }

        aj.DrawLine(at, bb, aw);
        using (SolidBrush bc = new SolidBrush(Color.FromArgb(150, 112, 74))) {
            aj.FillRectangle(bc, aw.X - 1f * am, aw.Y, 2f * am, 3.5f * am);
        }
        using (SolidBrush bd = new SolidBrush(Palette2.Rouge)) {
            aj.FillRectangle(bd, aw.X - 2.5f * am, aw.Y + 3.5f * am, 5f * am, 1.6f * am);
        }
        DrawPlank(aj, new PointF(bb.X - 1f * am, bb.Y + 3f * am), am, 1);

        aj.DrawLine(at, bb, new PointF(bb.X + 1.5f * am, bb.Y + 5f * am));
        // White strokes mirrored on both sides of the target mark the hold window.
        if (ap >= 0.50 && ap < 0.62) {
            using (Pen be = new Pen(Color.FromArgb(200, 255, 255, 255), 1.2f)) {
                for (int bf = -1; bf <= 1; bf += 2) {
                    aj.DrawLine(be, aq.X + bf * 7, aq.Y - 2f, aq.X + bf * 10, aq.Y - 4f);
                    aj.DrawLine(be, aq.X + bf * 7, aq.Y + 1f, aq.X + bf * 10.5f, aq.Y + 1f);
                }
            }
        }
        if (ap >= 0.50) {
            // At 0.75 the fraction is 0.5, so the check has alpha 127 and sits LBloc/2 above its
            // starting height.
            double bg = (ap - 0.50) / 0.50;
            using Pen bh = new Pen(Color.FromArgb((int)(255d * (1d - bg)), Palette2.Vert), 2f) {
                StartCap = LineCap.Round,
                EndCap = LineCap.Round,
            };
            float bi = aq.Y - 16f - (float)bg * LBloc;
            aj.DrawLines(bh, [new PointF(aq.X + 4f, bi), new PointF(aq.X + 7f, bi + 3f),
                new PointF(aq.X + 12f, bi - 3f)]);
        }
    }

    // ---------------- Tranche de décor ----------------

    public static void DrawTimeline(Graphics aj, Rectangle ak, double al, DateTimeOffset am) {
        DrawTimelineLabeled(aj, ak, al, am, global::Resources.StringResources.GetString138());
    }

    public static void DrawTimelineLabeled(Graphics aj, Rectangle ak, double al, DateTimeOffset am, string an) {
        aj.SmoothingMode = SmoothingMode.AntiAlias;

        (int ao, TaskState[] ap) = LookupTeam(an);
        // A negative index is clamped only here; LayoutWorkers still gets the raw value.
        var aq = new CrossingState(Math.Max(0, ao));
        double ar = Temps + aq.Decalage;
        double @as = Math.Clamp(al, 0d, 1d);

        float at = ak.Bottom - 12;
        bool au = SceneRenderer.EnFete;
        Color av = matiere;
        matiere = aq.Matiere;
        try {
            // The frame is drawn with false before the content and with true after it.
            SceneRenderer.DrawClippedFrame(aj, ak, at, ar, false);
            using (Pen bc = new Pen(Trait) { Width = 1 }) aj.DrawLine(bc, ak.X, at, ak.Right, at);
            DrawProgressBar(aj, new RectangleF(ak.X, at + 5f, ak.Width, 4f), @as, Temps);
            float aw = ak.Right - 13f;
            // The layout stops 64 px left of the worker when EnFete is set, else 26 px; the glow
            // uses that gap.
            float ax = au ? aw - 64f : aw - 26f;
            (float ay, var az, float ba) = LayoutWorkers(aj, ak, at, ax, ao, ap, @as, aq, ar);
            if (au) {
                SceneRenderer.DrawGlow(aj, ax + 8f, at, (float)@as, ar);
            }
            // Space left of the buildings, minus 203 px; under 24 px the crossing scene is
            // skipped.
            float bb = ay - ak.X - 203f;
            if (bb >= 24f) {
                DrawCrossingScene(aj, ak, at, bb, @as, az, ar, aq);
            }
            // The worker heads for the middle returned by the layout and switches to Bravo at 96%
            // progress.
            DrawWorkerRow(aj, aw, at, 36f, ar, ToIconBrush(Casque), ba, @as >= 0.96);
            SceneRenderer.DrawClippedFrame(aj, ak, at, ar, true);
        } finally {
            matiere = av;
        }
    }

    /// <summary>
    /// Returns where free space ends, the focus rectangle and the bay's middle x. The roof line
    /// lies 60% of the way from the baseline to the top: top 0 and baseline 88 give 88 - 53 = 35.
    /// </summary>
    private static (float, RectangleF, float) LayoutWorkers(Graphics aj, Rectangle ak, float al, float am,
        int an, TaskState[] ao, double ap, CrossingState aq, double ar) {
        float @as = al - MathF.Round((al - ak.Y) * 0.60f);
        int at = ao.Length;
        // A negative index shows every task in a row 30% of the width, clamped to 100 to 300 px:
        // width 500 with 5 tasks gives 30 px each. The focus is the first task that Travaille, or
        // a small box at the middle.
        if (an < 0 && at > 0) {
            float au = Math.Clamp(ak.Width * 0.30f, 100f, 300f);
            float av = au / at;
            float aw = am - 4f - au;
            var ax = new Bay(aw, av, at, al, @as, ClampSize(au, av, @as, ak.Y + 3));
            bool ay = ao.All(SelectorCache.Instance.IsComplete);
            RectangleF? az = null;
            for (int ba = 0; ba < at; ba++) {
                var bb = new CrossingState(ba);
                RectangleF bc = DrawBuilding(aj, ax, ba, aw + ba * av, av,
                    ao[ba].Avance, GetWorkerState(ao[ba]), bb,
                    Temps + bb.Decalage, 14f, true, 1f, ay);
                if (ao[ba].Travaille) az = az ?? bc;
            }
            return (aw - 4f, az ?? new RectangleF(ax.Milieu - 3f, al - 9f, 6f, 4f), ax.Milieu);
        }
        // Otherwise one building of 11% of the width, clamped 56 to 96 px, is shown. The count is
        // raised so the index stays in range.
        an = Math.Max(0, an);
        at = Math.Max(at, an + 1);
        float au2 = Math.Clamp(ak.Width * 0.11f, 56f, 96f);
        // A neighbour sliver is 40% of a building, at most 26 px, or a 5 px margin when there is
        // no neighbour.
        float av2 = an > 0 ? Math.Min(26f, au2 * 0.40f) : 5f;
        float aw2 = an < at - 1 ? Math.Min(26f, au2 * 0.40f) : 5f;
        float ax2 = am - aw2 - au2;
        // The bay starts where building 0 would be, so building an lands at ax2.
        var ay2 = new Bay(ax2 - an * au2, au2, at, al, @as,
            ClampSize(at * au2, au2, @as, ak.Y + 3));
        foreach (int be in new[] { an - 1, an + 1 }) {
            if (be < 0 || be >= at) continue;
            TaskState bf = be < ao.Length ? ao[be] : default;
            float bg = be < an ? ax2 - av2 : ax2 + au2 + aw2;
            GraphicsState bh = aj.Save();
            // Each neighbour is clipped to the strip between its outer edge and the current
            // building. Restore drops the clip before the dashed line.
            aj.SetClip(be < an
                ? RectangleF.FromLTRB(bg, ak.Y, ax2, al + 4f)
                : RectangleF.FromLTRB(ax2 + au2, ak.Y, bg, al + 4f), CombineMode.Intersect);
            var bi = new CrossingState(be);
            DrawBuilding(aj, ay2, be, ax2 + (be - an) * au2, au2, bf.Avance,
                be < ao.Length ? GetWorkerState(bf) : default,
                bi, Temps + bi.Decalage, 16f, false, 0.4f, false);
            aj.Restore(bh);
            using Pen bj = new Pen(Color.FromArgb(80, 150, 160, 180), 1f) { DashStyle = DashStyle.Dash };
            aj.DrawLine(bj, bg, ay2.RoofHeightAt(bg) - 3, bg, al);
        }
        RectangleF bk = DrawBuilding(aj, ay2, an, ax2, au2, ap, BuildPhase.Travaille, aq, ar,
            18f, true, 1f, false);
        return (ax2 - av2, bk, ax2 + au2 / 2f);
    }

    /// <summary>
    /// Floored remainder: WrapValue(-1, 7) is 6.
    /// </summary>
    private static double WrapValue(double aj, double ak) => aj - ak * Math.Floor(aj / ak);
    /// <summary>
    /// The parabolic lift am*4t(1-t) peaks at t = 0.5, so am = 10 puts the midpoint 10 px above the
    /// straight line while both ends stay exact.
    /// </summary>
    private static PointF Interpolate(PointF aj, PointF ak, float al, float am) => new(
        aj.X + (ak.X - aj.X) * al,
        aj.Y + (ak.Y - aj.Y) * al - am * 4f * al * (1f - al));
    private static PointF CenterOf(RectangleF aj) => new(aj.X + aj.Width / 2f, aj.Y + aj.Height / 2f);

    /// <summary>
    /// The centre follows the arc while the size changes linearly. With fading on, opacity drops
    /// from 1 to 0 as progress goes from BaMontre to BaMontre + Pressee.
    /// </summary>
    private static void DrawMorph(Graphics aj, RectangleF ak, RectangleF al, float am, float an,
        bool ao, double ap) {
        PointF bb = CenterOf(ak), cc = CenterOf(al);
        PointF cd = Interpolate(bb, cc, am, an);
        float ce = ak.Width + (al.Width - ak.Width) * am;
        float cf = ak.Height + (al.Height - ak.Height) * am;
        double cg = ao ? 1d - Math.Clamp((am - BaMontre) / Pressee, 0d, 1d) : 1d;
        DrawBlend(aj, new RectangleF(cd.X - ce / 2f, cd.Y - cf / 2f, ce, cf), cg, ap);
    }

    /// <summary>
    /// Skips boxes at opacity 0.02 or less and fills with the current matiere.
    /// </summary>
    private static void DrawBlend(Graphics aj, RectangleF ak, double al, double am) {
        if (al <= 0.02) return;
        DrawGaugeBox(aj, ak, matiere, al);
        SceneRenderer.DrawLightString(aj, ak, al, am);
    }

}
