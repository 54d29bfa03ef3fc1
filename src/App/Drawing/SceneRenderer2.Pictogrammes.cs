/*
 * Paints the bottom strip of the team panel and the small graphics that other scene code also
 * uses: progress gauges, two-part text labels and posed stick figures. DrawTeamPanel first builds
 * one cell per task, each holding a rectangle, a row level and a presence weight. It then places a
 * leader cell to the left of the first visible cell for the overall fraction `ap`, and finally
 * draws each task cell in one of two ways: as a thin bar with a percentage on its right, or as a
 * gauge over a status line that DescribeStatus builds. Every gauge call goes through DrawSafely,
 * so a failing gauge leaves the Graphics state and the rest of the frame intact. Presence weights
 * fade colours toward the static `Fond` colour, and the time value `ao` drives the gauge shimmer
 * and the figures' limb swing.
 */
using System;

namespace App.Drawing;

internal static partial class SceneRenderer2
{
    /// <summary>Bandeau bas du panneau Équipe: chef (avancement global) puis une cellule par agent, jauge ou libellé d'état.</summary>
    private static void DrawTeamPanel(System.Drawing.Graphics aj, System.Drawing.Rectangle ak, System.Drawing.Rectangle al, System.Collections.Generic.IReadOnlyList<TaskState> am, SceneStyle an, double ao, double ap)
    {
        System.Collections.Generic.IReadOnlyList<TaskState> equipe = am;
        // Returning on an empty list also guards Enumerable.Max below, which throws on an empty
        // sequence.
        if (equipe.Count == 0) return;
        // All cells share one 20-pixel row whose top sits 24 pixels above the bottom of `ak`.
        float y = ak.Bottom - 24f;
        (System.Drawing.RectangleF, int, float)[] ligne = new (System.Drawing.RectangleF, int, float)[equipe.Count];
        // Stays false in Compact style, so only layout mode can switch the loop to stacked thin
        // bars.
        bool barres = false;
        if (an == SceneStyle.Compact)
        {
            (float debut, float pas, float[] decoupe) recette = LayoutColumns(al, equipe);
            float largeurColonne = recette.pas;
            float[] decoupe2 = recette.decoupe;
            // Columns are inset 6 px on each side and always use level 0: a column at x=200 with a
            // step of 100 gives a cell at 206 that is 88 wide. Finished tasks keep their GetWeight
            // value here.
            for (int i = 0; i < equipe.Count; i++) ligne[i] = (new System.Drawing.RectangleF(decoupe2[i] + 6f, y, largeurColonne - 12f, 20f), 0, (float)GetWeight(equipe[i]));
        }
        else
        {
            // Non-compact styles get one Layout per task, and `basse` is the largest value that
            // SelectorCache.YOf projects from them.
            Layout[] planss = ComputeLayouts(al, equipe);
            float basse = System.Linq.Enumerable.Max(planss, new System.Func<Layout, float>(SelectorCache.Instance.YOf));
            // Bar mode starts as soon as at least one layout's Top lies more than 1 px above
            // `basse`, which means the layouts do not all share one line.
            barres = System.Linq.Enumerable.Any(planss, (Layout c) => c.Top < basse - 1f);
            // Cells are inset 8 px on the left and 6 px on the right. Layouts above `basse - 1`
            // get level 0 and the rest get level 1. Finished tasks get weight 0, so the loop skips
            // them.
            for (int i = 0; i < equipe.Count; i++) ligne[i] = (System.Drawing.RectangleF.FromLTRB(planss[i].Zone.X + 8f, y, planss[i].Zone.Right - 6f, y + 20f), planss[i].Top < basse - 1f ? 0 : 1,
                IsDone2(equipe[i]) ? 0f : (float)GetWeight(equipe[i]));
        }
        // Finds the left edge of the first cell that HasPositiveWeight accepts. DefaultIfEmpty
        // falls back to `ak.Right` so that Min never sees an empty sequence.
        float zone = System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(ligne, new System.Func<(System.Drawing.RectangleF, int, float), bool>(SelectorCache.Instance.HasPositiveWeight)), new System.Func<(System.Drawing.RectangleF, int, float), float>(SelectorCache.Instance.LeftOf)), ak.Right));
        // The leader cell starts 14 px in and ends at `ak.X + 110` or 16 px before the first
        // visible cell, whichever is smaller. With `ak.X`=0 and `zone`=90 it spans 14..74 (60
        // wide). With `zone`=70 it is 40 wide and gets skipped.
        System.Drawing.RectangleF chef = System.Drawing.RectangleF.FromLTRB(ak.X + 14, y, System.Math.Min(ak.X + 110f, zone - 16f), y + 20f);
        if (chef.Width >= 44f)
        {
            // Green needs both `ap` of at least 0.999 and every task passing HasEnded; otherwise
            // the leader is drawn in blue.
            System.Drawing.Color cb = (ap >= 0.999 && System.Linq.Enumerable.All(equipe, new System.Func<TaskState, bool>(SelectorCache.Instance.HasEnded))) ? global::App.Planning.Palette2.Vert : global::App.Planning.Palette2.Bleu;
            // The leader gauge is animated only while `ap` is below 0.999. It never shows the
            // paused hatching and is drawn at full presence.
            DrawSafely(aj, () => DrawGauge(aj, new System.Drawing.RectangleF(chef.X, chef.Y + 3f, chef.Width, 4f), ap, cb, ap < 0.999, false, ao, 1f));
            System.Drawing.Graphics aj2 = aj;
            System.Drawing.RectangleF aj3 = new System.Drawing.RectangleF(chef.X, chef.Y + 7f, chef.Width, 13f);
            // The number is formatted with the GetString236 format and suffixed with dj(). The
            // right-hand part is the translated hz() text in the `Discret` colour.
            string pourcent = (ap * 100d).ToString(global::Resources.StringResources.GetString236()) + global::Resources.StringResources.dj();
            DrawLabelPair(aj2, aj3, pourcent, cb, global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.hz()), Discret, 1f);
        }
        for (int i = 0; i < equipe.Count; i++)
        {
            (System.Drawing.RectangleF place, int niveau, float presence) rp2 = ligne[i];
            System.Drawing.RectangleF place = rp2.place;
            int niveau = rp2.niveau;
            float presence = rp2.presence;
            // This skips hidden or too-narrow cells, including every finished task in layout mode,
            // whose weight was set to 0.
            if (presence <= 0.02f || place.Width < 16f) continue;
            TaskState o = equipe[i];
            if (barres)
            {
                // Level-1 cells drop 11 px so that two rows of 4-px bars can stack inside the
                // 20-px cell.
                float yMet = place.Y - 1f + niveau * 11;
                // Cells at least 60 px wide give up 30 px on the right: a 28-px label placed 2 px
                // after the bar.
                bool avecTexte = place.Width >= 60f;
                System.Drawing.RectangleF barre = new System.Drawing.RectangleF(place.X, yMet + 4f, place.Width - (avecTexte ? 30 : 0), 4f);
                DrawSafely(aj, () => DrawGauge(aj, barre, GetProgress(o), ItemColor(o), o.Travaille, o.Pause, ao, presence));
                if (avecTexte)
                {
                    System.Drawing.Graphics aj4 = aj;
                    System.Drawing.RectangleF aj5 = new System.Drawing.RectangleF(barre.Right + 2f, yMet, 28f, 12f);
                    string pourcent = (GetProgress(o) * 100d).ToString(global::Resources.StringResources.GetString236()) + global::Resources.StringResources.dj();
                    DrawLabelPair(aj4, aj5, pourcent, ItemColor(o), global::Resources.StringResources.GetString138(), Discret, presence);
                }
                // In bar mode no status line is drawn under the bar.
                continue;
            }
            // In normal mode a 4-px gauge sits 3 px below the cell top, and the label line starts
            // 7 px below the top.
            DrawSafely(aj, () => DrawGauge(aj, new System.Drawing.RectangleF(place.X, place.Y + 3f, place.Width, 4f), GetProgress(o), ItemColor(o), o.Travaille, o.Pause, ao, presence));
            (string texte, string infoTp, System.Drawing.Color couleurInfo) recette = DescribeStatus(o);
            string texteCenter = recette.texte;
            string item = recette.infoTp;
            System.Drawing.Color value = recette.couleurInfo;
            // The left text uses the task's ItemColor and the right text uses the colour
            // DescribeStatus chose; presence fades both.
            DrawLabelPair(aj, new System.Drawing.RectangleF(place.X, place.Y + 7f, place.Width, 13f), texteCenter, ItemColor(o), item, value, presence);
        }
    }

    private static double GetProgress(TaskState aj)
    {
        // A finished task counts as 1 whatever its Avance is. Otherwise Avance is clamped, so 1.3
        // becomes 1.0 and -0.2 becomes 0.
        return aj.Fini ? 1.0 : Math.Clamp(aj.Avance, 0.0, 1.0);
    }

    /// <summary>
    /// Checks are made in a fixed order: finished, then failed, then the remaining-time text, then
    /// working, then paused, after or other. The result is the left text, the right text and the
    /// right text's colour.
    /// </summary>
    private static (string pct, string info, System.Drawing.Color ic) DescribeStatus(TaskState o)
    {
        string pct;
        string item;
        string pourcent = (GetProgress(o) * 100.0).ToString(global::Resources.StringResources.GetString236()) + global::Resources.StringResources.dj();
        pct = pourcent;
        if (o.Fini)
        {
            // A finished task keeps its percentage and gets the translated IA() text in green.
            return (pct, global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.IA()), global::App.Planning.Palette2.Vert);
        }
        if (o.Echec)
        {
            // A failed task keeps its percentage and gets the translated Ia() text in red, before
            // any remaining-time check.
            return (pct, global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.Ia()), global::App.Planning.Palette2.Rouge);
        }
        double? reste = o.Reste;
        string text;
        // Remaining time below 1 gives the translated IB() text. Otherwise it is EU() followed by
        // the rounded-up minutes, so 2.3 is formatted as 3. A null Reste gives GetString138().
        if (reste.HasValue)
        {
            double q = reste.GetValueOrDefault();
            string text2 = ((q < 1.0) ? global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.IB()) : (global::Resources.StringResources.EU() + global::ClaudeRunner.TaskEstimator.FormatMinutes(Math.Ceiling(q))));
            text = text2;
        }
        else
        {
            text = global::Resources.StringResources.GetString138();
        }
        item = text;
        if (o.Travaille)
        {
            // A working task keeps its percentage on the left. If the remaining-time text is
            // empty, the translated dc() text replaces it.
            return (pct, (item != "") ? item : global::IdeaBoard2.Translator.Translate(global::Resources.StringResources.dc()), Discret);
        }
        // An idle task loses its percentage: the left text becomes dR() when paused, otherwise
        // Ib() when Apres is set, otherwise dC(). The remaining-time text stays on the right.
        return (global::IdeaBoard2.Translator.Translate(o.Pause ? global::Resources.StringResources.dR() : (o.Apres ? global::Resources.StringResources.Ib() : global::Resources.StringResources.dC())), item, Discret);
    }

    /// <summary>
    /// The left text gets its measured width plus 1, capped at the rectangle width. The right text
    /// is right-aligned in what remains minus a 6-px gap and is drawn only if it fits whole. For
    /// example, in a 100-px rectangle with a left text 30 wide, the right slot is 63 px, so a 70-px
    /// right text is dropped.
    /// </summary>
    private static void DrawLabelPair(System.Drawing.Graphics aj, System.Drawing.RectangleF ak, string al, System.Drawing.Color am, string an, System.Drawing.Color ao, float ap)
    {
        System.Drawing.Font font = global::App.Planning.Fonts.Get(global::Resources.StringResources.GetString164(), 7f, System.Drawing.FontStyle.Regular);
        System.Drawing.Font value = global::App.Planning.Fonts.Get(global::Resources.StringResources.GetString162(), 7f, System.Drawing.FontStyle.Regular);
        // TextRenderer works on integer rectangles, so the float rectangle is rounded once and
        // reused for both texts.
        System.Drawing.Rectangle rectangle = System.Drawing.Rectangle.Round(ak);
        int num = Math.Min(rectangle.Width, System.Windows.Forms.TextRenderer.MeasureText(al, font, System.Drawing.Size.Empty, System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix).Width + 1);
        System.Windows.Forms.TextRenderer.DrawText(aj, al, font, new System.Drawing.Rectangle(rectangle.X, rectangle.Y, num, rectangle.Height), FadeColor(am, ap), System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        int num2 = rectangle.Width - num - 6;
        if (!(an.Length == 0 || System.Windows.Forms.TextRenderer.MeasureText(an, value, System.Drawing.Size.Empty, System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.NoPrefix).Width > num2))
        {
            System.Windows.Forms.TextRenderer.DrawText(aj, an, value, new System.Drawing.Rectangle(rectangle.Right - num2, rectangle.Y, num2, rectangle.Height), FadeColor(ao, ap), System.Windows.Forms.TextFormatFlags.Right | System.Windows.Forms.TextFormatFlags.NoPadding | System.Windows.Forms.TextFormatFlags.EndEllipsis | System.Windows.Forms.TextFormatFlags.SingleLine | System.Windows.Forms.TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>
    /// At a weight of 0.99 or more the colour is returned unchanged. Otherwise each channel moves
    /// linearly from `Fond` toward the colour, and the result is opaque. With `Fond`.R=20, colour
    /// R=220 and weight 0.5, R becomes 120; weight 0 gives `Fond` itself.
    /// </summary>
    private static System.Drawing.Color FadeColor(System.Drawing.Color aj, float ak)
    {
        if (ak >= 0.99f)
        {
            return aj;
        }
        return System.Drawing.Color.FromArgb((int)(Fond.R + (aj.R - Fond.R) * ak), (int)(Fond.G + (aj.G - Fond.G) * ak), (int)(Fond.B + (aj.B - Fond.B) * ak));
    }

    /// <summary>
    /// `al` is the fill fraction and `am` the fill colour. `an` turns on the minimum fill, the edge
    /// glint and the shimmer; `ao` turns on diagonal hatching, which is orange instead of `Discret`
    /// when `ar` is set. `ap` is the animation time and `aq` scales every alpha. Layers are painted
    /// in this order: track, top groove, hatching, fill, glint, shimmer, quarter ticks, all clipped
    /// to the rounded outline.
    /// </summary>
    private static void DrawGauge(System.Drawing.Graphics aj, System.Drawing.RectangleF ak, double al, System.Drawing.Color am, bool an, bool ao, double ap, float aq, bool ar = false)
    {
        // Gauges narrower than 8 px or lower than 2 px draw nothing at all.
        if (ak.Width < 8f || ak.Height < 2f) return;
        // A radius of half the height gives pill-shaped ends.
        float num = ak.Height / 2f;
        using System.Drawing.Drawing2D.GraphicsPath path = CreateRoundedPath(ak, num);
        using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(WithAlpha(FondJauge, (double)aq)))
        {
            aj.FillPath(brush, path);
        }
        // The clip below is undone by the Restore call at the end of the method.
        System.Drawing.Drawing2D.GraphicsState state = aj.Save();
        aj.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect);
        using (System.Drawing.Pen pen = new System.Drawing.Pen(WithAlpha(Rainure, 0.8 * (double)aq), 1f))
        {
            // The 0.5 offset puts the 1-px groove line exactly on the top pixel row.
            aj.DrawLine(pen, ak.X, ak.Y + 0.5f, ak.Right, ak.Y + 0.5f);
        }
        if (ao)
        {
            using System.Drawing.Pen pen2 = new System.Drawing.Pen(WithAlpha(ar ? global::App.Planning.Palette2.Orange : Discret, (ar ? 0.28 : 0.16) * (double)aq), 1.6f);
            // Stripes rise at 45 degrees, one height across for one height up, and repeat every 6
            // px. They start one height left of the gauge so its left end is covered too.
            for (float num2 = ak.X - ak.Height; num2 < ak.Right; num2 += 6f)
            {
                aj.DrawLine(pen2, num2, ak.Bottom, num2 + ak.Height, ak.Y);
            }
        }
        // The fill width is the clamped fraction of the width: 80 px at 0.25 gives 20 px.
        float num3 = ak.Width * (float)Math.Clamp(al, 0.0, 1.0);
        if (an)
        {
            // An active gauge shows at least 1.5 heights of fill, capped at the full width, so a
            // 4-px-high bar shows 6 px even at 0%.
            num3 = Math.Max(num3, Math.Min(ak.Width, ak.Height * 1.5f));
        }
        // Fills under 1.5 px are skipped. The brush rectangle is kept at least 2 px wide so the
        // gradient never gets a degenerate rectangle.
        if (num3 >= 1.5f)
        {
            using (System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.RectangleF(ak.X, ak.Y - 0.5f, Math.Max(2f, num3), ak.Height + 1f), WithAlpha(LightenColor(am, 0.35), (double)aq), WithAlpha(am, (double)aq), System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                // A rounded fill needs at least one height of width, because its corner radius is
                // half the height. Narrower fills use a plain rectangle instead.
                if (num3 >= ak.Height)
                {
                    using System.Drawing.Drawing2D.GraphicsPath path2 = CreateRoundedPath(new System.Drawing.RectangleF(ak.X, ak.Y, num3, ak.Height), num);
                    aj.FillPath(linearGradientBrush, path2);
                }
                else
                {
                    aj.FillRectangle(linearGradientBrush, ak.X, ak.Y, num3, ak.Height);
                }
                // The edge glint, a 12-px fade from 55% alpha plus a white line at the fill edge,
                // is drawn only on active gauges that are not yet full.
                if (an && num3 < ak.Width - 1f)
                {
                    System.Drawing.RectangleF rect = new System.Drawing.RectangleF(ak.X + num3 - 1f, ak.Y, 12f, ak.Height);
                    using (System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush2 = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.RectangleF(rect.X - 0.5f, rect.Y, rect.Width + 1f, rect.Height), WithAlpha(am, 0.55 * (double)aq), System.Drawing.Color.FromArgb(0, am), System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
                    {
                        aj.FillRectangle(linearGradientBrush2, rect);
                    }
                    using (System.Drawing.Pen pen3 = new System.Drawing.Pen(WithAlpha(System.Drawing.Color.White, (double)0.75f * (double)aq), 1.2f))
                    {
                        aj.DrawLine(pen3, ak.X + num3 - 0.8f, ak.Y + 1f, ak.X + num3 - 0.8f, ak.Bottom - 1f);
                    }
                }
            }
        }
        // The shimmer needs both an active gauge and the static `Animations` flag.
        if (an && Animations)
        {
            // The phase repeats every 2.4 time units, so `ap`=3.6 gives 0.5.
            double num4 = ap / 2.4 % 1.0;
            float num5 = Math.Max(24f, ak.Width * 0.22f);
            // The band is at least 24 px or 22% of the width. Its centre moves from one band width
            // before the start to one band width past the end, so it enters and leaves fully off
            // the gauge.
            float num6 = ak.X - num5 + (float)num4 * (ak.Width + 2f * num5);
            System.Drawing.RectangleF rectangleF = new System.Drawing.RectangleF(num6 - num5 / 2f, ak.Y, num5, ak.Height);
            using (System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush3 = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.RectangleF(rectangleF.X - 0.5f, rectangleF.Y, rectangleF.Width + 1f, rectangleF.Height), System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Horizontal) { InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
            {
                Colors = new System.Drawing.Color[3]
                {
                    System.Drawing.Color.FromArgb(0, System.Drawing.Color.White),
                    WithAlpha(System.Drawing.Color.White, 0.5 * (double)aq),
                    System.Drawing.Color.FromArgb(0, System.Drawing.Color.White)
                },
                Positions = new float[3] { 0f, 0.5f, 1f }
            } })
            {
                // The white highlight appears only where the band overlaps the filled part.
                System.Drawing.RectangleF rectangleF2 = System.Drawing.RectangleF.Intersect(rectangleF, new System.Drawing.RectangleF(ak.X, ak.Y, num3, ak.Height));
                if (rectangleF2.Width >= 1f)
                {
                    aj.FillRectangle(linearGradientBrush3, rectangleF2);
                }
                using System.Drawing.Drawing2D.LinearGradientBrush linearGradientBrush4 = new System.Drawing.Drawing2D.LinearGradientBrush(new System.Drawing.RectangleF(rectangleF.X - 0.5f, rectangleF.Y, rectangleF.Width + 1f, rectangleF.Height), System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.Drawing2D.LinearGradientMode.Horizontal)
                {
                    InterpolationColors = new System.Drawing.Drawing2D.ColorBlend
                    {
                        Colors = new System.Drawing.Color[3]
                        {
                            System.Drawing.Color.FromArgb(0, am),
                            WithAlpha(am, 0.35 * (double)aq),
                            System.Drawing.Color.FromArgb(0, am)
                        },
                        Positions = new float[3] { 0f, 0.5f, 1f }
                    }
                };
                // The coloured glow appears only where the band overlaps the unfilled part.
                System.Drawing.RectangleF rectangleF3 = System.Drawing.RectangleF.Intersect(rectangleF, System.Drawing.RectangleF.FromLTRB(ak.X + num3, ak.Y, ak.Right, ak.Bottom));
                if (rectangleF3.Width >= 1f)
                {
                    aj.FillRectangle(linearGradientBrush4, rectangleF3);
                }
            }
        }
        using (System.Drawing.Pen pen4 = new System.Drawing.Pen(WithAlpha(Rainure, 0.55 * (double)aq), 1f))
        {
            // Three ticks mark the quarters, snapped to pixel centres: a gauge at x=10 that is 80
            // wide gets ticks at 30.5, 50.5 and 70.5.
            for (int i = 1; i < 4; i++)
            {
                float num7 = (float)Math.Round((double)(ak.X + ak.Width * i / 4f)) + 0.5f;
                aj.DrawLine(pen4, num7, ak.Y, num7, ak.Bottom);
            }
        }
        aj.Restore(state);
    }

    private static System.Drawing.Color LightenColor(System.Drawing.Color aj, double ak)
    {
        // Each channel moves toward 255 by the given fraction and alpha is kept, so R=100 at 0.35
        // becomes 154.
        return System.Drawing.Color.FromArgb(aj.A, (int)(aj.R + (255 - aj.R) * ak), (int)(aj.G + (255 - aj.G) * ak), (int)(aj.B + (255 - aj.B) * ak));
    }

    /// <summary>
    /// The Graphics state is restored in finally whether or not the action throws, so transforms or
    /// clips it set never leak into later drawing.
    /// </summary>
    private static void DrawSafely(System.Drawing.Graphics aj, System.Action ak)
    {
        System.Drawing.Drawing2D.GraphicsState gfxState = aj.Save();
        try
        {
            ak();
        }
        catch (Exception)
        {
            // filet de dég: un situoir invalide ne doit pas faire perdre le dashboard
        }
        finally
        {
            aj.Restore(gfxState);
        }
    }

    private static Emblem ToIconBrush(System.Drawing.Color aj)
    {
        return Emblems.FromName(global::Resources.StringResources.IC(), aj);
    }

    private static void DrawIcon(System.Drawing.Graphics aj, float ak, float al, float am, System.Drawing.Color an, double ao, PoseKind ap, System.Drawing.Color aq, float? ar = null, int atl = 1)
    {
        // Wraps the colour into an Emblem and passes every other argument through unchanged.
        DrawIconWithBrush(aj, ak, al, am, an, ao, ap, ToIconBrush(aq), ar, atl);
    }

    /// <summary>
    /// The scale is the size divided by 26, so a size of 26 draws at 1:1, and sizes below 5.2 draw
    /// nothing. DrawWorkerFigure draws the body raised by a pose-dependent bounce and returns two
    /// points. Every arm line starts at the first point; Souci and Repos also use the second.
    /// </summary>
    private static void DrawIconWithBrush(System.Drawing.Graphics aj, float ak, float al, float am, System.Drawing.Color an, double ao, PoseKind ap, Emblem aq, float? ar = null, int atl = 1)
    {
        float num = am / 26f;
        if (num < 0.2f) return;
        float num2 = (float)Math.Sin(ao);
        // Working poses use the Chef body variant and pass true to GetRhythmPulse. Moving poses
        // use Montre, and all others use Plein.
        bool bande = ap == PoseKind.Pousse || ap == PoseKind.Tire || ap == PoseKind.Marteau || ap == PoseKind.Tape || ap == PoseKind.Souci;
        // The bounce is abs(sin) times 1.6 for Court, abs(sin(1.2·`ao`)) times 3.5 for Bravo,
        // abs(sin) for Chef and Montre, and 0 for the rest, all scaled. Court at `ao`=π/2 and
        // scale 1 rises 1.6 px.
        float num3 = ((ap == PoseKind.Court) ? (Math.Abs(num2) * 1.6f * num) : ((ap == PoseKind.Bravo) ? (Math.Abs((float)Math.Sin(ao * 1.2)) * 3.5f * num) : (((ap == PoseKind.Chef || ap == PoseKind.Montre)) ? (Math.Abs(num2) * 1f * num) : 0f)));
        bool bouge = ap == PoseKind.Court || ap == PoseKind.Chef || ap == PoseKind.Montre;
        num3 += (float)GetRhythmPulse(bande) * num;
        (System.Drawing.PointF, System.Drawing.PointF) tuple = DrawWorkerFigure(aj, ak, al - num3, num, an, atl, ao, bande ? PoseKind2.Chef : (bouge ? PoseKind2.Montre : PoseKind2.Plein), aq, am);
        System.Drawing.PointF item = tuple.Item1;
        System.Drawing.PointF item2 = tuple.Item2;
        using System.Drawing.Pen pen = CreatePen(an, num);
        // `atl` multiplies the horizontal offsets of the facing-dependent poses, so -1 mirrors
        // them. Court, Bravo, Repos and the default pose are symmetric and ignore it.
        switch (ap)
        {
            case PoseKind.Court:
                {
                    // The two arms swing in opposite directions by plus and minus 0.65·sin(`ao`).
                    float num6 = num2 * 0.65f;
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + (float)Math.Sin(-num6) * 6f * num, item.Y + 6f * num));
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + (float)Math.Sin(num6) * 6f * num, item.Y + 6f * num));
                    break;
                }
            case PoseKind.Bravo:
                aj.DrawLines(pen,
                [
                    new System.Drawing.PointF(item.X - 5f * num, item.Y - 7f * num + num2 * 1.5f * num),
                    item,
                    new System.Drawing.PointF(item.X + 5f * num, item.Y - 7f * num - num2 * 1.5f * num)
                ]);
                break;
            case PoseKind.Pousse:
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 7f * num, item.Y + 4f * num + num2 * 0.4f * num));
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 6.4f * num, item.Y + 4.6f * num - num2 * 0.4f * num));
                break;
            case PoseKind.Tire:
                {
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X - atl * 7.5f * num, item.Y + 4.5f * num));
                    float num9 = num2 * 0.65f;
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + (float)Math.Sin(num9) * 6f * num, item.Y + 6f * num));
                    break;
                }
            case PoseKind.Tient:
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 5.5f * num, item.Y + 5.5f * num));
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 4.6f * num, item.Y + 6f * num));
                break;
            case PoseKind.Marteau:
                {
                    // The arm angle runs from -0.5 to 1.0 radian as abs(sin(`ao`)) goes from 0 to
                    // 1. The hammer head is a short light crossbar at the arm's tip.
                    double num4 = -0.5 + Math.Abs(Math.Sin(ao)) * 1.5;
                    System.Drawing.PointF pointF = new System.Drawing.PointF(item.X + atl * (float)Math.Cos(num4) * 7f * num, item.Y - (float)Math.Sin(num4) * 7f * num);
                    aj.DrawLine(pen, item, pointF);
                    using (System.Drawing.Pen pen3 = new System.Drawing.Pen(System.Drawing.Color.FromArgb(200, 200, 210), Math.Max(1.4f, 2.4f * num)))
                    {
                        aj.DrawLine(pen3, pointF.X - 1.5f * num, pointF.Y - 2.5f * num, pointF.X + 1.5f * num, pointF.Y + 2.5f * num);
                    }
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 4f * num, item.Y + 5f * num));
                    break;
                }
            case PoseKind.Tape:
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 6.5f * num, item.Y + 4f * num + num2 * 1.1f * num));
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 5.5f * num, item.Y + 4.5f * num - num2 * 1.1f * num));
                break;
            case PoseKind.Souci:
                aj.DrawLines(pen,
                [
                    item,
                    new System.Drawing.PointF(item2.X + atl * 5f * num, item.Y - 2f * num),
                    new System.Drawing.PointF(item2.X + atl * 3f * num, item2.Y - 2.5f * num)
                ]);
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X - atl * 2.5f * num, item.Y + 6f * num));
                break;
            case PoseKind.Liste:
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(220, global::App.Planning.Palette2.Orange)))
                {
                    // When mirrored, the orange block moves left by its own width so it stays on
                    // the facing side of the hand.
                    aj.FillRectangle(brush, item.X + atl * 3f * num - ((atl < 0) ? (4.5f * num) : 0f), item.Y + 0.5f * num, 4.5f * num, 6f * num);
                }
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 4f * num, item.Y + 3.5f * num));
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X - atl * 2f * num, item.Y + 6f * num));
                break;
            case PoseKind.Repos:
                aj.DrawLines(pen,
                [
                    item,
                    new System.Drawing.PointF(item2.X - 5f * num, item2.Y + 1f * num),
                    new System.Drawing.PointF(item2.X - 1.5f * num, item2.Y + 0.5f * num)
                ]);
                aj.DrawLines(pen,
                [
                    item,
                    new System.Drawing.PointF(item2.X + 5f * num, item2.Y + 1f * num),
                    new System.Drawing.PointF(item2.X + 1.5f * num, item2.Y + 0.5f * num)
                ]);
                break;
            case PoseKind.Chef:
            case PoseKind.Montre:
                {
                    DrawPlank(aj, new System.Drawing.PointF(item.X - atl * num, item.Y + 3f * num), num, atl);
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 1.5f * num, item.Y + 5f * num));
                    // Only whether `ar` has a value matters. With a value, the arm is raised and
                    // wiggles with sin(5·`ao`); without one, it rests 3 units down.
                    float num8 = (!ar.HasValue) ? (3f * num) : (-3.5f * num + (float)Math.Sin(ao * 5.0) * 1.2f * num);
                    aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + atl * 7.5f * num, item.Y + num8));
                    break;
                }
            case PoseKind.Reading:
                {
                    System.Drawing.PointF pointF = new System.Drawing.PointF(item.X + atl * 4.5f * num, item.Y + 0.5f * num);
                    DrawPlank(aj, pointF, num, atl);
                    aj.DrawLine(pen, item, new System.Drawing.PointF(pointF.X - atl * 1.5f * num, pointF.Y + 4f * num));
                    // The second hand jitters quickly with sin(9·`ao`) against the plank.
                    aj.DrawLine(pen, item, new System.Drawing.PointF(pointF.X + atl * (0.5f + (float)Math.Sin(ao * 9.0) * 0.9f) * num, pointF.Y + 2f * num));
                    break;
                }
            default:
                // Any other pose has both arms hanging symmetrically, 2.5 units out and 6 units
                // down.
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X - 2.5f * num, item.Y + 6f * num));
                aj.DrawLine(pen, item, new System.Drawing.PointF(item.X + 2.5f * num, item.Y + 6f * num));
                break;
        }
    }

    private static System.Drawing.Pen CreatePen(System.Drawing.Color aj, float ak)
    {
        // The width is 2.2 times the scale with a 1.2-px minimum, and all caps and joins are
        // round. The caller owns and disposes the pen.
        return new System.Drawing.Pen(aj, Math.Max(1.2f, 2.2f * ak))
        {
            StartCap = System.Drawing.Drawing2D.LineCap.Round,
            EndCap = System.Drawing.Drawing2D.LineCap.Round,
            LineJoin = System.Drawing.Drawing2D.LineJoin.Round
        };
    }
}
