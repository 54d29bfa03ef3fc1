/*
 * Animates a short staged scene in front of ordinary panel drawing, and tracks walkthroughs of
 * team surveys. DrawScene decides on each call whether to animate. RenderStakeScene paints a
 * worker placing four stakes into a cached offscreen bitmap and zooms the view in and out. It then
 * widens a rounded window through which the real content replaces the scene; the caller's action
 * draws that content into a second bitmap. Stake timers live in piquets keyed by a string, and
 * piquetsJoues lets each key play once until that set is cleared. A separate survey flow stores
 * one Lane per team key in releves, and CountActiveMembers, ComputeSurveyState and the fill
 * helpers all measure time from that Lane's Debut against the shared Horloge clock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Planning;
using IdeaBoard2;
using Resources;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>
    /// Draws a 4-pixel vertical column on the left edge of bounds, over a darker shadow bar along
    /// the bottom; its height follows progress clamped to 0..1. When complete, the column reaches 3
    /// pixels above the top, a top bar is added, and a gold check badge sits 14 pixels above
    /// bounds.
    /// </summary>
    private static void DrawProgressGauge(Graphics graphics, RectangleF bounds, double progress, bool complete)
    {
        Color blue = Color.FromArgb(52, 92, 200);
        using (SolidBrush shadow = new(ControlPaint.Dark(blue, 0.2f)))
        {
            graphics.FillRectangle(shadow, bounds.X - 2f, bounds.Bottom - 2f, bounds.Width + 4f, 3f);
        }
        // Example: a 40-pixel-high bounds at progress 0.25 gives a 10-pixel column, and progress
        // 1.5 clamps to 40. Heights of 1 pixel or less draw neither column nor rings.
        float height = complete ? bounds.Height + 3f : (float)(bounds.Height * Math.Clamp(progress, 0, 1));
        if (height > 1f)
        {
            using SolidBrush fill = new(blue);
            graphics.FillRectangle(fill, bounds.X - 2f, bounds.Bottom - height, 4f, height);
            if (complete)
            {
                graphics.FillRectangle(fill, bounds.X - 2f, bounds.Y - 3f, bounds.Width + 4f, 4f);
            }
            using Pen ring = new(Color.FromArgb(220, 220, 228), 1f);
            // Half-circle arcs are stepped every 4 pixels upward from 4 pixels above the bottom,
            // stopping just under the top of the filled column.
            for (float y = bounds.Bottom - 4f; y > bounds.Bottom - height + 1f; y -= 4f)
            {
                graphics.DrawArc(ring, bounds.X - 3.5f, y - 1.5f, 3f, 3f, 90f, 180f);
            }
        }
        if (!complete)
        {
            return;
        }
        // The 12-pixel badge is centred horizontally on bounds; the check mark's three points are
        // offsets inside it.
        RectangleF badge = new(bounds.X + (bounds.Width / 2f) - 6f, bounds.Y - 14f, 12f, 12f);
        using (SolidBrush badgeBrush = new(Color.FromArgb(240, 196, 60)))
        {
            graphics.FillEllipse(badgeBrush, badge);
        }
        using (Pen badgePen = new(Color.FromArgb(190, 140, 20), 1f))
        {
            graphics.DrawEllipse(badgePen, badge);
        }
        using (Pen check = new(Color.FromArgb(90, 60, 10), 1.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
        {
            graphics.DrawLines(check, [
                new PointF(badge.X + 3f, badge.Y + 6f),
                new PointF(badge.X + 5.2f, badge.Y + 8.4f),
                new PointF(badge.X + 9f, badge.Y + 3.6f)]);
        }
    }

    /// <summary>
    /// Returns the time since the stake animation for key began, or 0 on the call that starts it.
    /// Returns null when animations are off, when the animation has run PqTotal or longer, or when
    /// the key has already played.
    /// </summary>
    internal static double? GetStakeElapsed(string key, bool start = true)
    {
        if (!Animations)
        {
            return null;
        }
        double now = Horloge;
        if (piquets.TryGetValue(key, out double startedAt))
        {
            if (now - startedAt < PqTotal)
            {
                return now - startedAt;
            }
            // A finished timer is dropped here, so the next call falls through to the played-set
            // check and, since the key is already in it, returns null.
            piquets.Remove(key);
            return null;
        }
        // The played set is wiped once it grows past 400 keys, after which any key can start
        // again.
        if (piquetsJoues.Count > 400) { piquetsJoues.Clear(); }
        // Add runs before start is tested, so a call with start false still marks the key as
        // played and it will not animate later.
        if (!piquetsJoues.Add(key) || !start)
        {
            return null;
        }
        piquets[key] = now;
        return 0;
    }

    /// <summary>
    /// Unlike GetStakeElapsed this never starts a timer; a key with no running timer reports
    /// PqTotal, the same as a finished one.
    /// </summary>
    internal static double GetStakeAge(string key)
    {
        if (!piquets.TryGetValue(key, out double startedAt))
        {
            return PqTotal;
        }
        return Math.Min(PqTotal, Horloge - startedAt);
    }

    /// <summary>
    /// Draws the plain action when the animation is over or the target is smaller than 260 by 60
    /// pixels. If rendering throws one of the exception types caught below, the caller's content is
    /// still drawn without the scene.
    /// </summary>
    internal static void DrawScene(Graphics graphics, Rectangle rectangle, double elapsed, Action<Graphics, Rectangle> action, string key)
    {
        if (elapsed >= PqTotal || rectangle.Width < 260 || rectangle.Height < 60)
        {
            action(graphics, rectangle);
            return;
        }
        try
        {
            RenderStakeScene(graphics, rectangle, elapsed, action, key);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or ExternalException)
        {
            action(graphics, rectangle);
        }
    }

    private static void RenderStakeScene(Graphics graphics, Rectangle rectangle, double elapsed, Action<Graphics, Rectangle> action, string key)
    {
        Viewport view = default;
        view.zone = rectangle;
        // All offscreen drawing happens in zone, which has the target's size but its origin at
        // 0,0; view.zone keeps the on-screen position used when the bitmaps are drawn back.
        Rectangle zone = new(0, 0, view.zone.Width, view.zone.Height);
        PanelLayout layout = new(zone);
        // reveal stays 0 until PqDebutDeplie and then eases to 1 over 1.19.
        double reveal = elapsed >= PqDebutDeplie ? Ease(Math.Clamp((elapsed - PqDebutDeplie) / 1.19, 0, 1)) : 0;
        // zoom eases from 0 to 1 over 1 starting at PqDebutRapproche, holds at 1 until
        // PqDebutDeplie, then eases back to 0 over 1.4. The view therefore moves from layout.Plein
        // to layout.Proche and back while the reveal begins.
        double zoom = elapsed < PqDebutRapproche ? 0 : elapsed < PqDebutRapproche + 1 ? Ease((elapsed - PqDebutRapproche) / 1) : elapsed < PqDebutDeplie ? 1 : 1 - Ease(Math.Clamp((elapsed - PqDebutDeplie) / 1.4, 0, 1));
        view.View = LerpRectangle(layout.Plein, layout.Proche, (float)zoom);
        // The bitmaps are kept across frames and recreated only when the target size changes,
        // which is why each is cleared to transparent before drawing.
        EnsureBitmap(ref imagePiquets, zone);
        using (Graphics sceneGraphics = Graphics.FromImage(imagePiquets))
        {
            sceneGraphics.Clear(Color.Transparent);
            sceneGraphics.SmoothingMode = SmoothingMode.AntiAlias;
            DrawStakeRow(sceneGraphics, zone, layout, elapsed, key);
        }
        if (reveal > 0)
        {
            // The real content is rendered only once the reveal has started, so earlier frames
            // skip the caller's drawing.
            EnsureBitmap(ref imageReel, zone);
            using (Graphics realGraphics = Graphics.FromImage(imageReel))
            {
                realGraphics.Clear(Color.Transparent);
                realGraphics.SmoothingMode = SmoothingMode.AntiAlias;
                action(realGraphics, zone);
            }
        }
        // The scale factors are set before MapRect reads view to turn the layout window into
        // screen coordinates.
        view.ScaleX = view.zone.Width / view.View.Width;
        view.ScaleY = view.zone.Height / view.View.Height;
        // The caller's graphics state is saved so the clip and quality settings changed here do
        // not leak out on a normal return.
        GraphicsState graphicsState = graphics.Save();
        graphics.SetClip(view.zone, CombineMode.Intersect);
        graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
        graphics.PixelOffsetMode = PixelOffsetMode.Half;
        if (reveal <= 0)
        {
            graphics.DrawImage(imagePiquets, view.zone, view.View.X, view.View.Y, view.View.Width, view.View.Height, GraphicsUnit.Pixel);
            graphics.Restore(graphicsState);
            return;
        }
        // The window grows from layout.Fenetre to layout.Plein as reveal rises, and its corner
        // radius shrinks from 11 to 1 pixel. At reveal 0.5 it sits halfway between, with a radius
        // of 6.
        GraphicsPath graphicsPath = CreateRoundedPath(MapRect(LerpRectangle(layout.Fenetre, layout.Plein, (float)reveal), ref view), (float)(10 * (1 - reveal)) + 1);
        try
        {
            // The stake scene is drawn only outside the window. The state is then restored and
            // saved again, because an excluding clip cannot be widened back, and the real content
            // is drawn only inside the window through the same zoomed view.
            graphics.SetClip(graphicsPath, CombineMode.Exclude);
            graphics.DrawImage(imagePiquets, view.zone, view.View.X, view.View.Y, view.View.Width, view.View.Height, GraphicsUnit.Pixel);
            graphics.Restore(graphicsState);
            graphicsState = graphics.Save();
            graphics.SetClip(view.zone, CombineMode.Intersect);
            graphics.SetClip(graphicsPath, CombineMode.Intersect);
            graphics.InterpolationMode = InterpolationMode.HighQualityBilinear;
            graphics.PixelOffsetMode = PixelOffsetMode.Half;
            graphics.DrawImage(imageReel, view.zone, view.View.X, view.View.Y, view.View.Width, view.View.Height, GraphicsUnit.Pixel);
            graphics.Restore(graphicsState);
            // A dashed orange outline marks the window edge; its alpha falls from 0.95 toward 0,
            // and it is dropped entirely once reveal reaches 0.98.
            if (reveal < 0.98)
            {
                graphicsState = graphics.Save();
                graphics.SetClip(view.zone, CombineMode.Intersect);
                using (Pen pen = new(WithAlpha(Palette2.Orange, 0.95 * (1 - reveal)), 1.6f) { DashStyle = DashStyle.Dash }) { graphics.DrawPath(pen, graphicsPath); }
                graphics.Restore(graphicsState);
            }
        }
        finally
        {
            graphicsPath?.Dispose();
        }
    }

    /// <summary>
    /// Keeps an existing bitmap when its size matches; otherwise disposes it and allocates a new
    /// one the size of the rectangle.
    /// </summary>
    private static void EnsureBitmap(ref Bitmap? bitmap, Rectangle rectangle)
    {
        if (bitmap != null && bitmap.Size == rectangle.Size)
        {
            return;
        }
        bitmap?.Dispose();
        bitmap = new(rectangle.Width, rectangle.Height);
    }

    /// <summary>
    /// Paints one frame of the stake scene in order: back frame, ground line, empty progress bar,
    /// pointer, step marks advanced by the stakes placed so far, a rising fill column, the worker,
    /// and finally the front frame over everything.
    /// </summary>
    private static void DrawStakeRow(Graphics graphics, Rectangle rectangle, PanelLayout layout, double elapsed, string key)
    {
        double time = Temps;
        float ground = layout.ground;
        SceneRenderer.DrawClippedFrame(graphics, rectangle, ground, time, false);
        using (Pen pen = new(Trait, 1)) { graphics.DrawLine(pen, 0, ground, layout.Largeur, ground); }
        DrawProgressBar(graphics, new RectangleF(0, ground + 5, layout.Largeur, 4), 0, time);
        DrawPointer(graphics, layout.XDepart - 24, ground);
        double stakes = 0;
        // Each of the four stakes owns a 0.55 slot starting at 1.1. Stakes after the first spend
        // their first 0.2 walking before hammering advances the marks.
        for (int stake = 0; stake < 4; stake++)
        {
            double start = 1.1 + (stake * 0.55);
            double delay = stake == 0 ? 0 : 0.2;
            if (elapsed >= start + 0.55)
            {
                stakes = (stake + 1) / 4d;
            }
            else
            {
                if (elapsed >= start + delay)
                {
                    // Example: at elapsed 2.0, stake 1 started at 1.65 and hammering at 1.85, so
                    // stakes is (1 + 0.15 / 0.35) / 4, about 0.357.
                    stakes = (stake + ((elapsed - start - delay) / (0.55 - delay))) / 4d;
                    break;
                }
                // While the worker walks, or before the first stake starts, the value sits just
                // below stake / 4; the Math.Max below turns the first stake's negative value into
                // 0.
                stakes = (stake / 4d) - 0.00005;
                break;
            }
        }
        DrawStepMarks(graphics, layout.centerX, layout.gap + HauteurDossierProjet, ground, layout.Haut - LBloc, Math.Max(0, stakes), time, 0);
        // rise starts 0.5 after PqDebutRapproche and eases to 1 over AbymeSortie.
        double rise = Ease(Math.Clamp((elapsed - PqDebutRapproche - 0.5) / AbymeSortie, 0, 1));
        if (rise > 0.01)
        {
            RectangleF column = new(layout.centerX - (layout.gap / 2f) + 3f, layout.Haut, layout.gap, ground - 1f - layout.Haut);
            float filled = column.Height * (float)rise;
            using (SolidBrush brush = new(WithAlpha(Palette2.Bleu, 0.22))) { graphics.FillRectangle(brush, column.X, column.Bottom - filled, column.Width, filled); }
            // Seven bubbles are spaced evenly across the column. Each phase cycles through 0..1 as
            // rise grows, offset by 0.17 per bubble; as it does, the bubble grows from 3 to 10
            // pixels high, climbs up to HauteurDossierProjet above ground, and fades. The sine
            // term fades all bubbles in over the first third of rise.
            for (int bubble = 0; bubble < 7; bubble++)
            {
                double phase = ((rise * 1.3) + (bubble * 0.17)) % 1;
                float size = 3f + (7f * (float)phase);
                float x = column.X + ((bubble + 0.5f) * column.Width / 7f);
                using (SolidBrush brush2 = new(WithAlpha(Color.FromArgb(150, 148, 144), 0.5 * (1 - phase) * Math.Sin(Math.Min(1, rise * 3) * Math.PI / 2)))) { graphics.FillEllipse(brush2, x - size, ground - 2f - (HauteurDossierProjet * (float)phase) - size, size * 2f, size); }
            }
        }
        DrawWorkerPose(graphics, layout, elapsed, key);
        SceneRenderer.DrawClippedFrame(graphics, rectangle, ground, time, true);
    }

    /// <summary>
    /// Chooses the worker's pose from elapsed time alone. The worker reads at XDepart until 0.3,
    /// rides to the first stake until 1.1, then for each stake rides for 0.2 (except the first) and
    /// hammers. After the stakes come a ride to XMontre, a pointing pose, a final ride to ChefX,
    /// and from 4.45 the team row.
    /// </summary>
    private static void DrawWorkerPose(Graphics graphics, PanelLayout layout, double time, string key)
    {
        Motion motion;
        motion.Elapsed = time;
        motion.Canvas = graphics;
        motion.Time = Temps;
        motion.Ground = layout.ground;
        motion.casque = ToIconBrush(Casque);
        if (motion.Elapsed < 0.3)
        {
            DrawIconWithBrush(motion.Canvas, layout.XDepart, motion.Ground, 34f, Texte, motion.Time, PoseKind.Reading, motion.casque, null, 1);
            return;
        }
        if (motion.Elapsed < 1.1)
        {
            DrawRider(InterpolateTime(0.3, 0.8, layout.XDepart, layout.XPiquet[0], ref motion), layout.XPiquet[0], ref motion);
            return;
        }
        if (motion.Elapsed < PqFinPiquets)
        {
            // Example: elapsed 2.3 gives 1.2 / 0.55 = 2.18, so stake 2, starting at 2.2. Before
            // 2.4 the worker rides from stake 1 to stake 2; afterwards it hammers with facing -1,
            // as at stakes 1 and 2.
            int stake = Math.Min(3, (int)((motion.Elapsed - 1.1) / 0.55));
            double start = 1.1 + (stake * 0.55);
            int facing = stake is 1 or 2 ? -1 : 1;
            if (stake > 0 && motion.Elapsed < start + 0.2)
            {
                DrawRider(InterpolateTime(start, 0.2, layout.XPiquet[stake - 1], layout.XPiquet[stake], ref motion), layout.XPiquet[stake], ref motion);
                return;
            }
            // Hammering passes nine times the clock as the animation phase, which speeds up the
            // pose cycle.
            DrawIconWithBrush(motion.Canvas, layout.XPiquet[stake], motion.Ground, 34f, Texte, motion.Time * 9, PoseKind.Marteau, motion.casque, null, facing);
            return;
        }
        if (motion.Elapsed < PqFinPiquets + 0.5)
        {
            if (motion.Elapsed < PqFinPiquets + 0.2)
            {
                DrawRider(InterpolateTime(PqFinPiquets, 0.2, layout.XPiquet[3], layout.XMontre, ref motion), layout.XMontre, ref motion);
                return;
            }
            DrawIconWithBrush(motion.Canvas, layout.XMontre, motion.Ground, 34f, Texte, motion.Time, PoseKind.Montre, motion.casque, layout.centerX, 1);
            return;
        }
        double arrival = 4.45;
        if (motion.Elapsed < arrival)
        {
            DrawRider(InterpolateTime(PqFinPiquets + 0.5, 0.65, layout.XMontre, layout.ChefX, ref motion), layout.ChefX, ref motion);
            return;
        }
        // A negative team number from LookupTeam is clamped to 0 before its CrossingState offset
        // shifts the row's animation time.
        int team = LookupTeam(key).Item1;
        DrawWorkerRow(motion.Canvas, layout.ChefX, motion.Ground, 36f, Temps + new CrossingState(Math.Max(0, team)).Decalage, motion.casque, layout.centerX, false, 0f, null, null);
    }

    /// <summary>
    /// True while animations are on and either a preparation was recorded less than 6 ago on
    /// Horloge or any survey is stored.
    /// </summary>
    private static bool ReleveAJouer =>
        Animations && (Horloge - derniersPreparatifs.Item1 < 6 || releves.Count > 0);

    /// <summary>
    /// Groups by the first item's Equipe, or by its ItemKey when Equipe is null; callers must pass
    /// a non-empty list.
    /// </summary>
    private static string GetTeamKey(IReadOnlyList<TaskState> items)
    {
        return items[0].Equipe ?? ItemKey(items[0]);
    }

    /// <summary>
    /// Returns the team's stored survey, or creates one on the key's first sighting if three
    /// conditions hold: animations are on, a preparation was recorded no more than 2.5 ago, and no
    /// item belongs to another team. A first sighting that fails these still marks the key as seen,
    /// so that team gets no survey until the seen set passes 400 and is cleared.
    /// </summary>
    private static Lane? GetOrCreateSurvey(IReadOnlyList<TaskState> items)
    {
        string key = GetTeamKey(items);
        if (releves.TryGetValue(key, out Lane? item))
        {
            return item;
        }
        if (equipesDejaVues.Count > 400) equipesDejaVues.Clear();
        if (!equipesDejaVues.Add(key))
        {
            return null;
        }
        if (!Animations)
        {
            return null;
        }
        Transition? proposition = derniersPreparatifs.Item2;
        if (proposition == null || (Horloge - derniersPreparatifs.Item1) > 2.5)
        {
            return null;
        }
        if (items.Any(SelectorCache.Instance.IsOtherTeam))
        {
            return null;
        }
        // The preparation's Vers and fromValue are cleared as it is handed to the survey as Suivi.
        proposition.Vers = proposition.fromValue = null;
        bool[] waiting = items.Select(SelectorCache.Instance.IsIdleAfter).ToArray();
        // Duration grows by 0.9 per item that is not idle afterwards, counting at least one: three
        // such items give 0.8 + 2.7 = 3.5.
        int count = Math.Max(1, waiting.Count(SelectorCache.Instance.Negate));
        Lane survey = new()
        {
            Debut = Horloge,
            De = 0,
            Duree = 0.8 + (0.9 * count),
            Suivi = proposition,
            Style = derniersPreparatifs.Item3,
            Places = items.Count,
            Attendent = waiting,
        };
        releves[key] = survey;
        return survey;
    }

    /// <summary>
    /// Returns how many of the first total members count as lit at this moment of the team's
    /// survey. Returns null for an empty list, when there is no survey, or once the survey's timing
    /// has run out.
    /// </summary>
    public static int? CountActiveMembers(IReadOnlyList<TaskState> items, int total)
    {
        ProgressGate gate = new();
        gate.total = total;
        if (items.Count == 0
            || GetOrCreateSurvey(items) is not { } survey)
        {
            return null;
        }
        gate.tau = Horloge - survey.Debut;
        // Atelier surveys light the tour's members one per GetStepInterval after GetTeamEnd; other
        // styles use Fins when present, or else an eased progress over Duree.
        if (survey.Style == SceneStyle.Atelier)
        {
            TourFilter filter = new();
            int count = GetActiveIndices(items).Count;
            double start = GetTeamEnd(items.Count);
            if (gate.tau >= start + (count * GetStepInterval(count)))
            {
                return null;
            }
            // Example: four idle items give an interval of 1 and a start of 2.925, so at tau 4.5
            // one member of the tour has been reached.
            int reached = Math.Clamp((int)Math.Floor((gate.tau - start) / GetStepInterval(count)), 0, count);
            filter.tournee = GetActiveIndices(items);
            int lit = filter.tournee.Take(reached).Count(gate.IsBeforeTotal);
            // Once the whole tour is reached, members outside it are counted as lit as well, up to
            // the smaller of total and the item count.
            if (reached >= count)
            {
                lit += Enumerable.Range(0, Math.Min(gate.total, items.Count)).Count(filter.NotInTour);
            }
            return Math.Min(gate.total, lit);
        }
        if (gate.tau >= survey.Duree)
        {
            return null;
        }
        gate.fins = survey.Fins;
        if (gate.fins != null && gate.fins.Length > 0)
        {
            // With per-member end times, a member counts once gate.ReachedTau accepts it for the
            // current tau.
            return Enumerable.Range(0, gate.total).Count(gate.ReachedTau);
        }
        // Ease-out from De toward 1: with De at 0 and half the duration gone, progress is 1 - 0.25
        // = 0.75.
        double progress = survey.De + ((1 - survey.De) * (1 - Math.Pow(1 - (gate.tau / survey.Duree), 2)));
        int lamps = survey.Allumes;
        // Lamps begin turning on after DebutTournee and are all on 0.89 later. Adding 0.37 before
        // flooring lights each lamp a little early, and the lamp count is then scaled to total.
        int shown = Math.Clamp((int)Math.Floor((Math.Clamp((progress - DebutTournee) / 0.89, 0, 1) * lamps) + 0.37), 0, lamps);
        return Math.Min(gate.total, (int)Math.Round((double)(shown * gate.total) / lamps));
    }

    public static bool ReleveEnCours => releves.Count > 0;

    /// <summary>
    /// Per-member stagger for posture changes: 1.3 shared among the members but at most 0.5, e.g.
    /// 0.5 for two members and 0.325 for four.
    /// </summary>
    private static double ComputeStep(int count)
    {
        return Math.Min(0.5, 1.3 / Math.Max(1, count));
    }

    /// <summary>
    /// Time until the last member's posture finishes: it starts at 0.7 plus its stagger and eases
    /// for 0.9, so one member gives 1.6 and four give 2.575.
    /// </summary>
    private static double GetTeamDuration(int count)
    {
        return 0.7 + (Math.Max(0, count - 1) * ComputeStep(count)) + 0.9;
    }

    /// <summary>
    /// Adds a 0.35 pause after the posture changes before the tour begins.
    /// </summary>
    private static double GetTeamEnd(int count)
    {
        return GetTeamDuration(count) + 0.35;
    }

    /// <summary>
    /// Eases each member's change over 0.9 once its staggered start passes; index -1 stands for the
    /// region left of the first post, which starts at 0.2.
    /// </summary>
    private static double GetPostureProgress(double elapsed, int index, int count)
    {
        return index >= 0 ? Ease(Math.Clamp((elapsed - 0.7 - (index * ComputeStep(count))) / 0.9, 0, 1)) : Ease(Math.Clamp((elapsed - 0.2) / 0.9, 0, 1));
    }

    /// <summary>
    /// Returns the elapsed time of the team's Atelier survey while its posture phase still runs.
    /// Returns null for empty lists, other styles, missing surveys, or once GetTeamDuration has
    /// passed.
    /// </summary>
    private static double? GetSurveyElapsed(IReadOnlyList<TaskState> items)
    {
        if (items.Count == 0 || !releves.TryGetValue(GetTeamKey(items), out Lane? item) || item.Style != SceneStyle.Atelier)
        {
            return null;
        }
        double elapsed = Horloge - item.Debut;
        return elapsed < GetTeamDuration(items.Count) ? elapsed : null;
    }

    /// <summary>
    /// Covers the region left of the first post, and then each post, with a sky-and-ground overlay.
    /// Each overlay's opacity drops as that region's posture progress rises, so the scene
    /// underneath shows through region by region.
    /// </summary>
    private static void DrawPostGauges(Graphics graphics, Rectangle rectangle, float ground, Layout[] posts, double elapsed)
    {
        PostCheck check = new();
        check.postes = posts;
        int count = check.postes.Length;
        float firstX = count > 0 ? check.postes.Min(SelectorCache.Instance.ZoneX) : rectangle.Right;
        // When every post passes SameLine, each post's overlay spans the full height of the
        // rectangle; otherwise only the post's zone grown by 8 pixels vertically is covered.
        bool aligned = count == 0 || check.postes.All(check.SameLine);
        FillSkyGround(graphics, rectangle, ground, RectangleF.FromLTRB(rectangle.X, rectangle.Y, firstX - 1, rectangle.Bottom), 1 - GetPostureProgress(elapsed, -1, count));
        for (int index = 0; index < count; index++)
        {
            RectangleF zone = check.postes[index].Zone;
            FillSkyGround(graphics, rectangle, ground, aligned ? RectangleF.FromLTRB(zone.X, rectangle.Y, zone.Right, rectangle.Bottom) : RectangleF.Inflate(zone, 0, 8), 1 - GetPostureProgress(elapsed, index, count));
        }
    }

    /// <summary>
    /// Paints only inside rectangleF, at the given alpha. Above the soil line, which lies
    /// HauteurDossierProjet above ground, it draws a vertical sky-to-background gradient sized to
    /// the whole rectangle; below that line it draws a dark fill.
    /// </summary>
    private static void FillSkyGround(Graphics graphics, Rectangle rectangle, float ground, RectangleF rectangleF, double alpha)
    {
        // Near-transparent or sub-pixel regions are skipped.
        if (alpha <= 0.003 || rectangleF.Width < 1 || rectangleF.Height < 1) { return; }
        GraphicsState graphicsState = graphics.Save();
        graphics.SetClip(rectangleF, CombineMode.Intersect);
        RectangleF soil = new(rectangle.X, ground - HauteurDossierProjet, rectangle.Width, rectangle.Bottom - (ground - HauteurDossierProjet));
        using (LinearGradientBrush brush = new(rectangle, WithAlpha(Ciel, alpha), WithAlpha(Fond, alpha), LinearGradientMode.Vertical)) { graphics.FillRectangle(brush, RectangleF.FromLTRB(rectangleF.X, rectangleF.Y, rectangleF.Right, Math.Min(rectangleF.Bottom, soil.Y))); }
        using (SolidBrush brush2 = new(WithAlpha(Color.FromArgb(40, 38, 36), alpha))) { graphics.FillRectangle(brush2, RectangleF.FromLTRB(rectangleF.X, Math.Max(rectangleF.Y, soil.Y), rectangleF.Right, rectangleF.Bottom)); }
        graphics.Restore(graphicsState);
    }

    /// <summary>
    /// Fades panels along the strip between the bottom of area and the bottom of rectangle: one
    /// left of the first post and one under each post, using the same posture progress as
    /// DrawPostGauges. Nothing is drawn unless an Atelier survey is in its posture phase.
    /// </summary>
    private static void DrawSurveyBars(Graphics graphics, Rectangle rectangle, Rectangle area, IReadOnlyList<TaskState> list)
    {
        Canvas2 canvas;
        canvas.Canvas = graphics;
        if (GetSurveyElapsed(list) is not { } elapsed)
        {
            return;
        }
        Layout[] posts = ComputeLayouts(area, list);
        int count = posts.Length;
        float firstX = count > 0 ? posts.Min(SelectorCache.Instance.ZoneXAlso) : area.Right;
        FillPanel(RectangleF.FromLTRB(rectangle.X + 4, area.Bottom + 1, firstX - 1, rectangle.Bottom - 3), 1 - GetPostureProgress(elapsed, -1, count), ref canvas);
        for (int index = 0; index < count; index++)
        {
            FillPanel(RectangleF.FromLTRB(posts[index].Zone.X, area.Bottom + 1, Math.Min(posts[index].Zone.Right, rectangle.Right - 4), rectangle.Bottom - 3), 1 - GetPostureProgress(elapsed, index, count), ref canvas);
        }
    }

    /// <summary>
    /// Tour step length: 1 per member for up to six members; beyond that, 6 is shared among them,
    /// e.g. 0.5 each for twelve.
    /// </summary>
    private static double GetStepInterval(int count)
    {
        return Math.Min(1, 6d / Math.Max(1, count));
    }

    /// <summary>
    /// Sums the posture phase, the pause, the tour, and a fixed tail of 1.8.
    /// </summary>
    private static double GetTotalDuration(IReadOnlyList<TaskState> list)
    {
        int count = GetActiveIndices(list).Count;
        return GetTeamEnd(list.Count) + (count * GetStepInterval(count)) + Math.Max(1.8, 1.5);
    }

    /// <summary>
    /// Returns the indices of idle members in list order. When none is idle, every index is
    /// returned, so the tour is empty only for an empty list.
    /// </summary>
    private static List<int> GetActiveIndices(IReadOnlyList<TaskState> list)
    {
        TeamCheck check = new();
        check.equipe = list;
        List<int> indices = Enumerable.Range(0, check.equipe.Count).Where(check.IsIdle).ToList();
        if (indices.Count <= 0)
        {
            return [.. Enumerable.Range(0, check.equipe.Count)];
        }
        return indices;
    }

    /// <summary>
    /// Derives, for the current moment of a survey, the walking worker's position, pose, direction,
    /// target and bravo flag, along with each member's fill and fade levels.
    /// </summary>
    private static EtatReleve ComputeSurveyState(Lane survey, IReadOnlyList<TaskState> items, Layout[] posts, float restX)
    {
        Workstations stations;
        stations.postes = posts;
        double elapsed = Horloge - survey.Debut;
        List<int> order = GetActiveIndices(items);
        int count = order.Count;
        double step = GetStepInterval(count);
        // Members outside the tour start fully filled; tour members start empty and fill as the
        // worker visits them.
        double[] fill = Enumerable.Repeat(1d, items.Count).ToArray();
        foreach (int index in order)
        {
            fill[index] = 0d;
        }
        double[] fade = Enumerable.Repeat(1d, items.Count).ToArray();
        double start = GetTeamEnd(items.Count);
        for (int index = 0; index < count; index++)
        {
            // Each tour member fades in over 1.3, starting 55% of the way into its own step after
            // the tour begins.
            fade[order[index]] = Math.Clamp((elapsed - start - (index * step) - (step * 0.55)) / 1.3, 0, 1);
        }
        double since = elapsed - start;
        if (since < 0)
        {
            // Before the tour, the worker waits at restX and looks at the screen centre of the
            // last post still changing posture; if no post is changing, it keeps the waiting pose.
            float? target = null;
            for (int index = 0; index < stations.postes.Length; index++)
            {
                double progress = GetPostureProgress(elapsed, index, stations.postes.Length);
                if (progress > 0 && progress < 1)
                {
                    target = stations.postes[index].Ecran.X + (stations.postes[index].Ecran.Width / 2f);
                }
            }
            return new(restX, target.HasValue ? PoseKind.EnMonte : PoseKind.Attend, 1, false, target, false, fill, fade);
        }
        // reached counts the whole steps completed since the tour began, and those members are
        // fully filled.
        int reached = (int)(since / step);
        for (int index = 0; index < Math.Min(reached, count); index++)
        {
            fill[order[index]] = 1;
        }
        if (reached < count)
        {
            // Example: three members give a step of 1. At since 1.3 the worker is 0.3 into step 1
            // and still walking (walking lasts 0.55) from member 0's seat to member 1's. At since
            // 1.8, member 1's fill is (0.8 - 0.55) / 0.45, about 0.56, while the worker points at
            // its screen.
            double inStep = since - (reached * step);
            double walk = step * 0.55;
            float fromX = reached == 0 ? restX : SeatY(order[reached - 1], ref stations);
            float toX = SeatY(order[reached], ref stations);
            if (inStep < walk)
            {
                return new(Lerp(fromX, toX, (float)Ease(inStep / walk)), PoseKind.Court, toX >= fromX ? 1 : -1, true, null, false, fill, fade);
            }
            fill[order[reached]] = Math.Clamp((inStep - walk) / (step - walk), 0, 1);
            RectangleF screen = stations.postes[order[reached]].Ecran;
            return new(toX, PoseKind.Montre, 1, false, screen.X + (screen.Width / 2f), false, fill, fade);
        }
        // After the tour the worker walks back to restX over 0.7 and then stays in the Bravo pose.
        double back = since - (count * step);
        if (back < 0.7)
        {
            return new(Lerp(count > 0 ? SeatY(order[order.Count - 1], ref stations) : restX, restX, (float)Ease(back / 0.7)), PoseKind.Court, -1, true, null, false, fill, fade);
        }
        return new(restX, PoseKind.Bravo, 1, false, null, true, fill, fade);
    }

    /// <summary>
    /// Walking speeds the pose phase fourteenfold and Bravo fourfold. A rightward walk adds a small
    /// DossierFace-coloured rectangle at the figure, and the bravo state shows the translated
    /// message in green above the ground at the left.
    /// </summary>
    private static void DrawWorker(Graphics graphics, Rectangle rectangle, EtatReleve state, float ground, double time)
    {
        double phase = state.Marche ? (time * 14) : (state.Pose == PoseKind.Bravo ? (time * 4) : time);
        DrawIconWithBrush(graphics, state.ChefX, ground, 38, Texte, phase, state.Pose, MelonDuChef, state.Vise, state.Sens);
        if (state.Marche && state.Sens > 0)
        {
            using (SolidBrush brush = new(DossierFace)) { graphics.FillRectangle(brush, state.ChefX + 6 - 4, ground - 21, 8, 5); }
        }
        if (state.Bravo)
        {
            DrawLabel(graphics, rectangle.X + 22, ground - 96, Translator.Translate(StringResources.BravoMessage()), Palette2.Vert);
        }
    }
}
