/*
 * Draws animated scenes on a GDI+ `Graphics`. `DrawScene` paints a workshop: a floor strip, a desk
 * with a sheet stack that grows with progress, and one post per task whose chair, card, figure and
 * label depend on that task's flags. An optional survey lane can light posts up and walk figures
 * in. `DrawStation` runs `SimulateTrack` to get a replay snapshot and a finish time per column,
 * stores both on the lane, and then draws stakes for each visited column. `SimulateTrack` runs
 * `SimulateMarkers` twice: first to measure the whole run, then at the requested time with a speed
 * factor that keeps long runs near 9 time units. `DrawWalker` and `DrawTimeline` are small looping
 * motion helpers driven only by the time value.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// `am` is the animation clock and `an` the overall progress; the floor baseline `ap` sits 6 px
    /// above the bottom, and the dark strip covers 22 px above it to 6 px below.
    /// </summary>
    private static void DrawScene(Graphics aj, Rectangle ak, IReadOnlyList<TaskState> al, double am, double an)
    {
        // `ao` carries the team list and, from the layout step onward, the post layouts, because
        // the method-group calls below (`IsWorkingAt`, `CenterX`) are made on it.
        TeamPosts ao = new TeamPosts();
        ao.equipe = al;
        int ap = ak.Bottom - 6;
        using (SolidBrush be = new SolidBrush(Color.FromArgb(40, 38, 36)))
        {
            aj.FillRectangle(be, ak.X, ap - 22, ak.Width, 28);
        }
        DrawBench(aj, ak, ap, ao.equipe, am, an);
        ao.postes = ComputeLayouts(ak, ao.equipe);
        // The scene counts as complete only when progress has reached 0.999 and every task reports
        // finished.
        bool aq = an >= 0.999 && ao.equipe.All(SelectorCache.Instance.IsFinished);
        double? ar = GetRemainingWait(ao.equipe);
        RectangleF @as = new RectangleF(ak.X + 14, ap - 40, 82f, LBloc);
        // Sheet count: progress times 12, capped at 11 until complete, then 12; for example `an` =
        // 0.5 gives 6 sheets.
        int at = aq ? 12 : Math.Min(11, (int)(an * 12.0));
        // Top of the sheet stack, 2.2 px per sheet, where flying cards from working posts land.
        PointF au = new PointF(@as.Right - 16f, @as.Y - 4f - at * 2.2f);
        double? av = null;
        // For each working task, its clock is staggered by 1.7 per index inside a 5-unit cycle;
        // inside the window [1.3, 2.3) `av` becomes 0..1, and a later task overrides an earlier
        // one.
        for (int bf = 0; bf < ao.equipe.Count && Animations; bf++)
        {
            TaskState bh = ao.equipe[bf];
            if (bh.Travaille)
            {
                double bg = (am + bf * 1.7) % 5.0;
                if (bg >= 1.3 && bg < 2.3) { av = bg - 1.3; }
            }
        }
        List<int> aw = Enumerable.Range(0, ao.equipe.Count).Where(ao.IsWorkingAt).ToList();
        // Picks the screen of one working post, moving to the next every 7 time units; with 3
        // working posts and `am` = 15, index (15/7)%3 = 2 is used.
        float? cj = ((aw.Count > 0) ? new float?(ao.postes[aw[(int)(am / 7.0) % aw.Count]].Ecran.X) : null);
        Lane az = releveScene;
        EtatReleve ay = ((az != null) ? ComputeSurveyState(az, ao.equipe, ao.postes, @as.X + 46f) : null);
        Lane bb = releveScene;
        // Time since the survey lane started, or infinity when there is none, so the team-window
        // checks below fail.
        double ba = ((bb != null) ? (Horloge - bb.Debut) : double.PositiveInfinity);
        // `bc` decides layering: while the surveyor walks, shows its pose or is inside the team
        // window, it is drawn after the posts (on top); otherwise it is drawn before them.
        bool bc = ay?.Marche == true || ay?.Pose == PoseKind.Montre || ba < GetTeamEnd(ao.equipe.Count);
        if (ay == null) { DrawCard(aj, ak, SceneStyle.Atelier, ao.equipe, ao.CenterX, @as.X + 46f, ap - 22, am, MelonDuChef, cj, aq, 5f, av, au); }
        else if (!bc) { DrawWorker(aj, ak, ay, ap - 22, am); }
        DrawDeskStand(aj, @as);
        DrawDesk(aj, ak, ap, @as, am);
        // Each sheet is shifted 1 px on alternate rows and raised 2.2 px, which gives the stack
        // its uneven edge.
        for (int bl = 0; bl < at; bl++) { using SolidBrush bm = new SolidBrush(Color.FromArgb(235, 235, 240)); aj.FillRectangle(bm, @as.Right - 25f + bl % 2, @as.Y - 3f - bl * 2.2f, 18f, 2f); }
        bool bd = HasFinishedRail(ao.equipe);
        if ((bd || aq) && at > 0)
        {
            RectangleF bn = new RectangleF(@as.Right - 25f, @as.Y - 1f - at * 2.2f, 19f, at * 2.2f + 1f);
            // With the rail finished, the gauge shows the mean advance of the tasks selected by
            // `IsAfterAndWorking`; otherwise it is full.
            DrawProgressGauge(aj, bn, bd ? ao.equipe.Where(SelectorCache.Instance.IsAfterAndWorking).Average(SelectorCache.Instance.Advance) : 1.0, aq);
            if (bd) { DrawLabel(aj, ak.X + LigneSobre, ap - 96, Translator.Translate(StringResources.GetString827()), Palette2.Orange); }
        }
        for (int bo = 0; bo < ao.equipe.Count; bo++)
        {
            TaskState bp = ao.equipe[bo];
            // Tasks that `IsDone2` accepts get no chair, card or figure at all.
            if (IsDone2(bp)) { continue; }
            Layout bq = ao.postes[bo];
            float cu = bq.Siege, br = bq.Top;
            Color bt = ItemColor(bp);
            // The chair is four round-capped strokes: seat, back, post and base.
            using (Pen cv = new Pen(Color.FromArgb(78, 80, 88), 2.2f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round }) { aj.DrawLine(cv, cu - 6f, br + 2f, cu + 4f, br + 2f); aj.DrawLine(cv, cu - 6f, br + 2f, cu - 7f, br - 9f); aj.DrawLine(cv, cu - 1f, br + 2f, cu - 1f, br + 8f); aj.DrawLine(cv, cu - 5f, br + 8f, cu + 3f, br + 8f); }
            // `Allume` value for this post; with no survey every post counts as fully lit (1.0).
            double bu = ay?.Allume[bo] ?? 1.0;
            if (bu < 1.0)
            {
                Graphics cx = aj;
                RectangleF cy = bq.Ecran;
                RectangleF cz = bq.Plateau;
                TaskState bh = bp;
                // While the post is not yet lit, its card is drawn with all four status flags
                // cleared, so it reads as idle.
                bh.Travaille = (bh.Fini = (bh.Echec = (bh.Apres = false)));
                DrawWorkerCard(cx, cy, cz, bh, bo);
                // Blue glow over the screen: alpha is 0.55 × lighting × a flicker between 0.6 and
                // 1.0 from |sin(am·30)|.
                if (bu > 0.0) { using SolidBrush ca = new SolidBrush(WithAlpha(Palette2.Bleu, 0.55 * bu * (0.6 + 0.4 * Math.Abs(Math.Sin(am * 30.0))))); aj.FillRectangle(ca, RectangleF.Inflate(bq.Ecran, -3f, -3f)); }
                DrawDeskStand(aj, bq.Plateau);
                DrawCarrierIcon(aj, bo, bq.Plateau, am + new CrossingState(bo).Decalage);
            }
            else
            {
                DrawWorkerCard(aj, bq.Ecran, bq.Plateau, bp, bo);
                DrawFadingItem(aj, bq.Ecran, bp);
                CrossingState bv = new CrossingState(bo);
                // Pose priority: working, then failed, then finished, then after, else reading.
                PoseKind bw = (bp.Travaille ? PoseKind.Marteau : (bp.Echec ? PoseKind.Silex : (bp.Fini ? PoseKind.Bravo : (bp.Apres ? PoseKind.Court : PoseKind.Reading))));
                Color bx = ((bp.Travaille || bp.Fini || bp.Echec) ? bv.ColourFor(5) : Discret);
                // Arrival progress from the survey; below 1 the figure is still walking in.
                double by = ay?.Arrivee[bo] ?? 1.0;
                if (aq)
                {
                    // Once the scene is complete, a figure is drawn only while a remaining wait
                    // exists; otherwise the seat stays empty.
                    if (ar.HasValue)
                    {
                        double cc = ar ?? 1.0;
                        DrawWalker(aj, cu + 2f, br + 8f, LargeurDossierProjet, bx, bo, bv.HatFor(5), ak.X, cc);
                    }
                }
                else if (by < 1.0)
                {
                    // The figure moves from 16 px left of the scene to its seat, eased, in the
                    // `Court` pose.
                    DrawIconWithBrush(aj, Lerp(ak.X - 16f, cu, (float)Ease(by)), br + 8f, LargeurDossierProjet, bx, am * 14.0 + bo, PoseKind.Court, bv.HatFor(5), null, 1);
                }
                else
                {
                    Graphics dp = aj;
                    float dq = cu;
                    float dr = br + 8f;
                    float ds = LargeurDossierProjet;
                    Color dt = bx;
                    double du = am * 9.0 + bo;
                    PoseKind dv = bw;
                    Emblem dw = bv.HatFor(5);
                    // The last argument turns to -1 for finished tasks once the rail is finished,
                    // and stays 1 otherwise.
                    int cd = ((bd && bp.Fini) ? (-1) : 1);
                    DrawIconWithBrush(dp, dq, dr, ds, dt, du, dv, dw, null, cd);
                }
                DrawDeskStand(aj, bq.Plateau);
                DrawCarrierIcon(aj, bo, bq.Plateau, am + bv.Decalage);
                using Pen ce = new Pen(Color.FromArgb(150, 150, 158), 1.5f);
                aj.DrawLine(ce, cu + 4f, bq.Plateau.Y - 1f, cu + 11f, bq.Plateau.Y - 1f);
                // Idle label: the after text, or the waiting text followed by 0 or 1 'z',
                // alternating every time unit.
                if (!bp.Travaille && !bp.Fini && !bp.Echec && Animations) { DrawLabel(aj, cu - 4f, br - 36f, bp.Apres ? Translator.Translate(StringResources.GetString828()) : (StringResources.GetString572() + new string('z', (int)(am % 2.0))), Discret); }
                // Working posts throw a card from the top centre of their screen to the top of the
                // sheet stack.
                if (bp.Travaille && Animations) { DrawWalker(aj, new PointF(bq.Ecran.X + bq.Ecran.Width / 2f, bq.Ecran.Y + 2f), au, am, bo); }
                TextRenderer.DrawText(aj, bp.Nom, Fonts.Get(StringResources.GetString162(), 7f, FontStyle.Regular), Rectangle.Round(new RectangleF(bq.Zone.X + 2f, br + 9f, bq.Zone.Width - 4f, 14f)), bt, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }
        }
        // Post gauges appear only while the survey's elapsed time is shorter than the team
        // duration.
        if (ba < GetTeamDuration(ao.equipe.Count)) { DrawPostGauges(aj, ak, ap, ao.postes, ba); }
        // Second half of the layering choice at `bc`: the surveyor is drawn here, on top of the
        // posts.
        if (ay != null && bc) { DrawWorker(aj, ak, ay, ap - 22, am); }
        DrawVisitEffects(aj, ao.equipe, ao.postes, new PointF(@as.X + 54f, ap - 46)); if (aq) { DrawLabel(aj, ak.X + 30, ap - 124, Translator.Translate(StringResources.GetString829()), Palette2.Vert); }
    }

    private static void DrawWalker(Graphics aj, PointF ak, PointF al, double am, int an)
    {
        // Phase runs 0..5/1.8 ≈ 2.78 per 5-unit cycle, with each index offset by 1.7; the card
        // shows only while the phase is below 1.25.
        double ao = (am + an * 1.7) % 5.0 / 1.8;
        if (ao < 0.12)
        {
            // The first 0.12 of the phase grows the card from half size and fades it in while it
            // rises 6 px.
            float ap = (float)(ao / 0.12);
            DrawTiltedCard(aj, new PointF(ak.X, ak.Y + 6f - ap * 6f), 0f, 0.5f + 0.5f * ap, ap);
        }
        else if (ao < 1.0)
        {
            double aq = (ao - 0.12) / 0.88;
            double ar = Ease(aq);
            float @as = ak.X + (al.X - ak.X) * (float)ar;
            // Straight-line eased travel, plus a sine arc that lifts the card up to 18 px at
            // mid-flight.
            float at = ak.Y + (al.Y - ak.Y) * (float)ar - (float)Math.Sin(aq * Math.PI) * 18f;
            // The wobble angle fades to zero as the card nears its target.
            DrawTiltedCard(aj, new PointF(@as, at), (float)(Math.Sin(aq * 11.0) * 0.7 * (1.0 - aq)), 1f, 1f);
        }
        else if (ao < 1.25)
        {
            float au = (float)((ao - 1.0) / 0.25);
            // During the last quarter unit, the card drifts up 2 px at the target and fades out.
            DrawTiltedCard(aj, new PointF(al.X, al.Y - 1f - au * 2f), 0f, 1f, 1f - au);
        }
    }

    private static void DrawTimeline(Graphics aj, float ak, float al, double am)
    {
        // Cycles of 4.2 units: the first 2.4 are a walk from the previous sway offset to the
        // current one, and the rest is standing.
        double an = Math.Floor(am / 4.2);
        double ao = am - an * 4.2;
        // Facing follows the direction of the move between the two offsets.
        int ap = ((SwayOffset(an) > SwayOffset(an - 1.0)) ? 1 : (-1));
        // With animations off, only the standing branch is ever drawn.
        if (ao < 2.4 && Animations)
        {
            float aq = SwayOffset(an - 1.0) + (SwayOffset(an) - SwayOffset(an - 1.0)) * (float)Ease(ao / 2.4);
            DrawIconWithBrush(aj, ak + aq, al, 38f, Texte, am * 9.0, PoseKind.Marche, ToIconBrush(Casque), null, ap);
        }
        else { DrawIconWithBrush(aj, ak + SwayOffset(an), al, 38f, Texte, am, PoseKind.Silex, ToIconBrush(Casque), null, ap); }
    }

    private static RowLayout BuildLayout(Rectangle aj, Lane ak)
    {
        LaneZone al = new LaneZone();
        al.zone = aj;
        al.lane = ak;
        float[] am;
        // Explicit columns are mapped to scene x, and the column width is the lane's `Colonne`
        // plus 10.
        if (al.lane.Colonnes is { Length: > 0 } bd)
        {
            am = bd.Select(al.ToLaneX).ToArray();
            al.largeur = al.lane.Colonne + 10f;
        }
        else
        {
            ColumnCenters aq = new ColumnCenters();
            aq.laneZone = al;
            // Column count is `Places` clamped to 2..max(2, (width−120)/70); for a 500 px zone and
            // 8 places, (380/70)=5 columns.
            int ar = Math.Clamp(aq.laneZone.lane.Places, 2, Math.Max(2, (aq.laneZone.zone.Width - 120) / 70));
            aq.debut = aq.laneZone.zone.X + 100f;
            // Columns start 100 px in, leave a 14 px right margin, and share the remaining width
            // equally.
            aq.laneZone.largeur = (aq.laneZone.zone.Right - 14 - aq.debut) / ar;
            am = Enumerable.Range(0, ar).Select(aq.CenterOfColumn).ToArray();
        }
        int ao = am.Length;
        List<int> ap = Enumerable.Range(0, ao).Where(al.IsFreeAt).ToList();
        // When no column is free, every column is visited, so the tour is never empty.
        if (ap.Count == 0) { ap = Enumerable.Range(0, ao).ToList(); }
        return new RowLayout(ao, am, al.largeur, ap);
    }

    private static (ImageBalisage, double, double[]) SimulateTrack(Rectangle aj, Lane ak, double al)
    {
        RowLayout am = BuildLayout(aj, ak);
        // A dry run with infinite time and speed 1 measures the full duration.
        double an = SimulateMarkers(aj, am, double.PositiveInfinity, 1.0).Item2;
        // Runs longer than 9 units are sped up to fit 9, with the factor floored at 0.5; a
        // duration of 12 gives 0.75, and 30 gives 0.5.
        double ao = an > 9.0 ? Math.Max(0.5, 9.0 / an) : 1.0;
        return SimulateMarkers(aj, am, al, ao);
    }

    private static (ImageBalisage, double, double[]) SimulateMarkers(Rectangle aj, RowLayout ak, double al, double am)
    {
        BeaconAnimator an = new BeaconAnimator();
        an.tau = al;
        an.vitesse = am;
        // One beacon per column, visited or not, so indexing by column stays valid.
        an.balises = Enumerable.Range(0, ak.Places).Select(SelectorCache.Instance.NewBeacon).ToArray();
        // NaN marks columns that are not toured, until they are filled in below.
        double[] ao = Enumerable.Repeat(double.NaN, ak.Places).ToArray();
        float ap = aj.X + 48f;
        an.x = ap;
        an.Time = 0.0;
        an.Sign = null;
        an.Animate(BaLecture, PoseKind.Reading, 1, null, null);
        for (int at = 0; at < ak.Tournee.Count; at++)
        {
            RopeShadowUpdater au = new RopeShadowUpdater();
            int av = ak.Tournee[at];
            au.Target = an.balises[av];
            float aw = ak.CentreAt(av);
            au.Length = ak.Slack;
            au.gauche = aw - au.Length / 2f;
            an.MoveTo(au.gauche - 9f, null);
            // Stakes are hammered in order 0, 3, 1, 2: the two left ones walking right, then the
            // two right ones, facing back (-1).
            an.PlayHammerCycle(au.Target, 0, 1);
            an.MoveTo(au.gauche + 5f - 9f, null);
            an.PlayHammerCycle(au.Target, 3, 1);
            // Only this walk across the column passes `SetRopeProgress`, so the rope is laid
            // during it.
            an.MoveTo(aw + au.Length / 2f + 9f, au.SetRopeProgress);
            an.PlayHammerCycle(au.Target, 1, -1);
            an.MoveTo(aw + au.Length / 2f + 5f + 9f, null);
            an.PlayHammerCycle(au.Target, 2, -1);
            // A column's finish time is 0.25 × speed after its last hammer cycle.
            ao[av] = an.Time + 0.25 * an.vitesse;
            an.Animate(BaMontre, PoseKind.Montre, -1, aw, au.SetShadow);
        }
        // Columns that were not toured take the latest finish, or the current time if no column
        // was toured.
        double aq = ao.Where(SelectorCache.Instance.IsNotNaN).DefaultIfEmpty(an.Time).Max();
        for (int ax = 0; ax < ao.Length; ax++)
        {
            if (double.IsNaN(ao[ax])) { ao[ax] = aq; }
        }
        an.MoveTo(ap, null);
        double ar = an.Time;
        // When no snapshot was taken during the run, a final `Bravo` image is built at the start x
        // with copies of all beacons.
        if (an.Sign == null)
        {
            an.Sign = new ImageBalisage(ap, PoseKind.Bravo, 1, null, an.tau * 4.0, an.balises.Select(SelectorCache.Instance.CloneBeacon).ToArray(), true);
        }
        return (an.Sign, ar, ao);
    }

    private static double DrawStation(Graphics aj, Rectangle ak, Lane al, double am)
    {
        System.ValueTuple<ImageBalisage, double, double[]> bc = SimulateTrack(ak, al, am);
        ImageBalisage an = bc.Item1;
        double ao = bc.Item2;
        double[] ap = bc.Item3;
        // Writes the simulated duration and per-column finish times back onto the lane before
        // drawing.
        al.Duree = ao;
        al.Fins = ap;
        RowLayout aq = BuildLayout(ak, al);
        aj.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // With animations off, the time is frozen at 0, so the frame and idle poses do not move.
        double ar = (Animations ? Temps : 0.0);
        GraphicsState @as = aj.Save();
        // The rounded clip is undone by the `Restore` at the end of the method.
        using (System.Drawing.Drawing2D.GraphicsPath av = CreateRoundedPath(ak, 8f)) { aj.SetClip(av, CombineMode.Intersect); }
        using (System.Drawing.Drawing2D.LinearGradientBrush aw = new System.Drawing.Drawing2D.LinearGradientBrush(ak, Ciel, Fond, System.Drawing.Drawing2D.LinearGradientMode.Vertical)) { aj.FillRectangle(aw, ak); }
        float at = ak.Bottom - 16f;
        using (SolidBrush ax = new SolidBrush(Color.FromArgb(44, 42, 40))) { aj.FillRectangle(ax, ak.X, at, ak.Width, ak.Bottom - at); }
        using (Pen ay = new Pen(Trait, 1.5f)) { aj.DrawLine(ay, ak.X, at, ak.Right, at); }
        SceneRenderer.DrawFrame(aj, ak, at, ar, false);
        for (int az = 0; az < aq.Places; az++)
        {
            // Visited columns draw their stake snapshot; the others get only a caption.
            if (aq.Tournee.Contains(az)) { DrawStake(aj, aq.CentreAt(az), aq.Largeur, at, ak.Y, an.Places[az], az); }
            else { DrawCaption(aj, aq.CentreAt(az), aq.Largeur, at, SceneStyle.Chantier); }
        }
        DrawPointer(aj, ak.X + 22, at);
        double bb;
        // `Marteau` and `Court` use the simulated phase, `Bravo` runs four times faster than the
        // clock, and other poses follow the clock.
        switch (an.Pose)
        {
            case PoseKind.Marteau:
            case PoseKind.Court:
                bb = an.Phase;
                break;
            case PoseKind.Bravo:
                bb = ar * 4.0;
                break;
            default:
                bb = ar;
                break;
        }
        DrawIconWithBrush(aj, an.X, at, 34f, Texte, bb, an.Pose, ToIconBrush(Casque), an.Vise, an.Sens);
        if (an.Pret) { DrawLabel(aj, ak.X + 22, at - 62f, Translator.Translate(StringResources.GetString830()), Palette2.Vert); }
        SceneRenderer.DrawFrame(aj, ak, at, ar, true);
        aj.Restore(@as);
        return ao;
    }

    private static void DrawStake(Graphics aj, float ak, float al, float am, float an, Snapshot ao, int ap)
    {
        float aq = al - 22f;
        // Stake quad: front pair 6 px below the ground line, back pair 5 px right and 1 px above
        // it, for a slanted view.
        PointF[] ar = new PointF[4]
        {
            new PointF(ak - aq / 2f, am + 6f),
            new PointF(ak + aq / 2f, am + 6f),
            new PointF(ak + aq / 2f + 5f, am - 1f),
            new PointF(ak - aq / 2f + 5f, am - 1f)
        };
        using (Pen bk = new Pen(Color.FromArgb(200, 235, 235, 240), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
        {
            // Each side edge is dashed only once both of its stakes exist; the rope fraction
            // `Cordeau` grows the front and back edges from the left.
            if (ao.Piquets[0].HasValue && ao.Piquets[3].HasValue) { aj.DrawLine(bk, ar[0], ar[3]); }
            if (ao.Cordeau > 0.01) { float aw = (float)ao.Cordeau; aj.DrawLine(bk, ar[0], new PointF(Lerp(ar[0].X, ar[1].X, aw), ar[0].Y)); aj.DrawLine(bk, ar[3], new PointF(Lerp(ar[3].X, ar[2].X, aw), ar[3].Y)); }
            if (ao.Piquets[1].HasValue && ao.Piquets[2].HasValue) { aj.DrawLine(bk, ar[1], ar[2]); }
        }
        for (int ax = 0; ax < 4; ax++)
        {
            if (!ao.Piquets[ax].HasValue) { continue; }
            double ay = ao.Piquets[ax] ?? 1.0;
            PointF az = ar[ax];
            // Stake height grows from 7 to 12 px with its progress value.
            float ba = 7f + 5f * (float)ay;
            using (Pen bc = new Pen(Color.FromArgb(210, 180, 140), 1.8f)) { aj.DrawLine(bc, az.X, az.Y, az.X, az.Y - ba); }
            using (SolidBrush bd = new SolidBrush(Palette2.Orange)) { aj.FillRectangle(bd, az.X - 1.5f, az.Y - ba - 2f, 3f, 2.5f); }
            double? bb = ao.Coup[ax];
            if (bb.HasValue)
            {
                double bf = bb ?? 1.0;
                // For the first 0.22 of a hit, two dust puffs spread to either side, grow and fade
                // from alpha 130 to 0.
                if (bf < 0.22)
                {
                    float be = (float)(bf / 0.22);
                    using SolidBrush bg = new SolidBrush(Color.FromArgb((int)(130f * (1f - be)), 200, 190, 170));
                    for (int bh = -1; bh <= 1; bh += 2)
                    {
                        float bi = 1.2f + 2.2f * be;
                        aj.FillEllipse(bg, az.X + bh * (2f + 5f * be) - bi, az.Y - 1f - 3f * be - bi, bi * 2f, bi * 2f);
                    }
                }
            }
        }
        // Nearly invisible shadows (0.02 or less) are skipped, along with their number.
        if (ao.Ombre <= 0.02) { return; }
        // The shadow box spans from 34 px below the scene top down to just above the ground line.
        RectangleF bj = new RectangleF(ak - aq / 2f + 3f, an + 34f, aq, am - 1f - an - 34f);
        double bl = Math.Clamp(ao.Ombre, 0.0, 1.0);
        using (Pen bm = new Pen(WithAlpha(Color.FromArgb(90, Palette2.Bleu), bl), 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash }) { aj.DrawRectangle(bm, bj.X, bj.Y, bj.Width, bj.Height); }
        // Columns are labelled from 1, so column index 0 shows "1".
        DrawCaption(aj, (ap + 1).ToString(), Fonts.Get(StringResources.GetString164(), 9f, FontStyle.Regular), Rectangle.Round(bj), WithAlpha(Color.FromArgb(120, Palette2.Bleu), bl));
    }
}
